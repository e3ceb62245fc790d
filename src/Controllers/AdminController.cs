/*
 * Edits the web application's appSettings through admin web actions. Each action opens the root
 * web configuration with WebConfigurationManager, gets the appSettings section, overwrites named
 * keys and calls Save. Writes happen only when the section is found. The GET Index does two jobs:
 * when a Users query value is present it stores the licensed-user list and redirects, otherwise it
 * shows the current settings from Admin.GetAdmin. The POST Index and SetKey report back through
 * the shared _InstallLoading partial with a ProcessResult, and SetKey checks the key with
 * Quarovel.InstallKey before storing it.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SelfService.Models;
using System.Web.Configuration;

namespace SelfService.Controllers
{
    public class AdminController : Controller
    {
        // GET: /Admin/
        [HttpGet]
        public ActionResult Index(String Users)
        {
            // Any non-null Users value takes the update path, even an empty string; only a missing
            // parameter shows the settings view.
            if (Users != null)
            {
                // Splitting with RemoveEmptyEntries and rejoining drops blank entries, so "a,,b,"
                // is stored as "a,b" and "," is stored as an empty list.
                String[] userArray = Users.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string listOfUsers = String.Join(",", userArray);

                Configuration manager = WebConfigurationManager.OpenWebConfiguration("~");
                AppSettingsSection section = (AppSettingsSection)manager.GetSection("appSettings");

                if (section != null)
                {
                    // The LicensedUsers key must already exist in appSettings, because the
                    // Settings indexer gives null for a missing key and setting Value on null
                    // throws.
                    section.Settings["LicensedUsers"].Value = listOfUsers;
                    manager.Save();
                }

                // The redirect carries no Users value, so it lands on the view branch and shows
                // the saved settings.
                return RedirectToAction("Index", "Admin");
            }
            else
            {
                Admin myAdmin = Admin.GetAdmin();
                return View(myAdmin);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(Admin Admin)
        {
            // The check comes before any configuration is opened, so a rejected user gets 401 and
            // nothing is written.
            if (!MyAuth.IsMyUserValid(User))
            {
                return new HttpUnauthorizedResult();
            }
            ProcessResult myResult = new ProcessResult();

            Configuration manager = WebConfigurationManager.OpenWebConfiguration("~");
            AppSettingsSection section = (AppSettingsSection)manager.GetSection("appSettings");

            if (section != null)
            {

                // bool.ToString writes "True" or "False", the same form SetKey writes for these
                // two keys.
                section.Settings["EnableAgent"].Value = Admin.EnableAgent.ToString();
                section.Settings["EnableMonitoring"].Value = Admin.EnableMonitoring.ToString();
                section.Settings["EnableMM"].Value = Admin.EnableMM.ToString();
                section.Settings["InstantMin"].Value = Admin.InstantMmMin;
                section.Settings["Prefix"].Value = Admin.Prefix;
                section.Settings["MSServers"].Value = Admin.MsServers;

                manager.Save();
            }

            // This success message is set even when the section is null and nothing was saved.
            myResult.Message = "<b>Sucess:</b> Configuration has been updated sucessfully";
            myResult.Successful = true;
            return PartialView("_InstallLoading", myResult);
        }

        public ActionResult SetKey(String LicenseKey)
        {
            ProcessResult myResult = new ProcessResult();

            string myMessage = "";
            ProcessResult tmpResult = new ProcessResult();
            tmpResult.Successful = true;

            Configuration manager = WebConfigurationManager.OpenWebConfiguration("~");
            AppSettingsSection section = (AppSettingsSection)manager.GetSection("appSettings");

            Quarovel myLicense = Quarovel.InstallKey(LicenseKey);

            // The key must be valid and have more than zero days left, so a valid key with 0 days
            // remaining takes the error branch.
            if (myLicense.LicenseValid == true && myLicense.NumberOfDayRemaining > 0)
            {
                if (section != null)
                {
                    // For the MMOld and MMNew license types, the agent and monitoring features are
                    // switched off in the same save that stores the key.
                    if (myLicense.LicenseType == "MMOld" ||
                        myLicense.LicenseType == "MMNew")
                    {
                        section.Settings["EnableAgent"].Value = "False";
                        section.Settings["EnableMonitoring"].Value = "False";
                    }
                    section.Settings["Splinter"].Value = LicenseKey;
                    myMessage = "<b>Sucess:</b> License Key has been installed sucessfully";
                    manager.Save();
                }

            }
            else
            {
                myMessage = "<b>Error:</b> License Key Invalid or Expired.  Please contact support@vendor.example";
                tmpResult.Successful = false;
            }


            // If the license passes but the section is null, myMessage stays empty while
            // Successful stays true.
            tmpResult.Message = myMessage;
            myResult = tmpResult;
            return PartialView("_InstallLoading", myResult);

        }

    }
}
