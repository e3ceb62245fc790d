/*
 * Lets an unlisted user add a name to the LicensedUsers app setting. The GET action pre-fills the
 * name, and the POST action appends it to web.config and returns to the site root.
 */
using SelfService.Models;
using System.Web;
using System.Web.Mvc;
using Microsoft.Win32.TaskScheduler;
using System.Configuration;
using System.Web.Configuration;

namespace SelfService.Controllers
{
    public class UserController : Controller
    {
        public ActionResult AddUser(string UsertoAdd)
        {
            Admin admin = new Admin();
            admin.LicensedUsers = UsertoAdd;
            return View(admin);
        }

        [HttpPost]
        public ActionResult AddUser(Admin Admin)
        {
            Configuration config = WebConfigurationManager.OpenWebConfiguration("~");
            AppSettingsSection section = (AppSettingsSection)config.GetSection("appSettings");
            if (section != null)
            {
                string oldusers = section.Settings["LicensedUsers"].Value;
                // An empty setting takes the new name alone; otherwise it is appended after a
                // comma, so "a,b" plus "c" becomes "a,b,c".
                if (oldusers == "")
                {
                    section.Settings["LicensedUsers"].Value = Admin.LicensedUsers;
                }
                else
                {
                    section.Settings["LicensedUsers"].Value = oldusers + "," + Admin.LicensedUsers;
                }
                config.Save();
            }
            return Redirect(Url.Content("~/"));
        }
    }
}
