using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml.Linq;
using SelfService.Controllers;
using SelfService.Models;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need since they change the
    /// shared site's Web.config.
    /// </summary>
    [Collection("Site")]
    public class AdminTests
    {
        private readonly SiteFixture site;

        public AdminTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Reads Web.config from disk after each request: null means the key is absent, while a key
        /// without a value attribute gives an empty string.
        /// </summary>
        private string Setting(string key)
        {
            foreach (XElement add in XDocument.Load(Path.Combine(site.AppDir, "Web.config")).Descendants("add"))
            {
                if ((string)add.Attribute("key") == key)
                {
                    return (string)add.Attribute("value") ?? "";
                }
            }
            return null;
        }

        /// <summary>The settings form's anti-forgery token, from a fresh Admin page.</summary>
        private string Token()
        {
            return Regex.Match(site.Page("Admin/Index"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void DefaultPageShowsTheMenu()
        {
            string page = site.Page("");
            Assert.Contains("/MM/Windows", page);
            Assert.Contains("/Monitoring/CreateGroup", page);
            Assert.Contains("/Agent/Install", page);
        }

        [Fact]
        public void SettingsAreSavedAndShownAndHideTheirMenuSections()
        {
            Assert.Contains("value=\"60\"", site.Page("Admin/Index"));
            string saved = site.Page("Admin/Index", "__RequestVerificationToken", Token(), "EnableAgent", "false", "EnableMonitoring", "false", "EnableMM", "true",
                "InstantMmMin", "45", "Prefix", "SS ", "MsServers", "scom01.contoso.local,other01");
            Assert.Contains("Configuration has been updated sucessfully", saved);
            // The finally puts back the defaults other tests assert, such as 60 minutes and agent
            // features on, even when an assert above fails.
            try
            {
                string page = site.Page("Admin/Index");
                Assert.Contains("value=\"45\"", page);
                Assert.Contains("scom01.contoso.local,other01", page);
                Assert.DoesNotContain("/Agent/Install", page);
                Assert.DoesNotContain("/Monitoring/CreateGroup", page);
                Assert.Contains("/MM/Windows", page);
                Assert.Equal("False", Setting("EnableAgent"));
            }
            finally
            {
                site.Page("Admin/Index", "__RequestVerificationToken", Token(), "EnableAgent", "true", "EnableMonitoring", "true", "EnableMM", "true",
                    "InstantMmMin", "60", "Prefix", "SS ", "MsServers", "scom01.contoso.local");
            }
        }

        [Fact]
        public void SettingsAreRefusedWithoutTheFormsTokenOrToAUserOutsideTheAdminGroup()
        {
            Assert.Equal(HttpStatusCode.InternalServerError, site.Send("Admin/Index", "InstantMmMin", "45", "Prefix", "SS ", "MsServers", "other01").StatusCode);
            Assert.Equal("60", Setting("InstantMin"));

            // Calling the action directly skips MVC filters such as the anti-forgery check, so the
            // refusal here comes from the admin check on the current user.
            InProcess.Start();
            AdminController admin = new AdminController();
            admin.ControllerContext = new ControllerContext(new HttpContextWrapper(HttpContext.Current), new RouteData(), admin);
            Assert.IsType<HttpUnauthorizedResult>(admin.Index(new Admin { InstantMmMin = "45", Prefix = "SS ", MsServers = "other01" }));
        }

        [Fact]
        public void LicensedUsersAreSavedWithoutEmptyNamesThenAddUserAppends()
        {
            // The empty name between the commas is dropped, so "a,,b" is stored as "a,b".
            var response = site.Send("Admin/Index?Users=a,,b");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("/", response.Headers.Location.OriginalString);
            Assert.Equal("a,b", Setting("LicensedUsers"));

            // Clearing the list first means AddUser starts from nothing: carol gives "carol", then
            // dave is appended as "carol,dave".
            site.Send("Admin/Index?Users=");
            Assert.Contains("value=\"carol\"", site.Page("User/AddUser?UsertoAdd=carol"));
            response = site.Send("User/AddUser", "LicensedUsers", "carol");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("/", response.Headers.Location.OriginalString);
            Assert.Equal("carol", Setting("LicensedUsers"));
            site.Send("User/AddUser", "LicensedUsers", "dave");
            Assert.Equal("carol,dave", Setting("LicensedUsers"));
        }

        [Fact]
        public void AnEmptyLicenceKeyIsRefusedAndNothingChanges()
        {
            Assert.Contains("License Key Invalid or Expired", site.Page("Admin/SetKey", "LicenseKey", ""));
            Assert.Equal("", Setting("Splinter"));
            Assert.Equal("True", Setting("EnableAgent"));
        }

        [Fact]
        public void WithoutALicenceKeyEveryGuardedPageShowsTheLicencePage()
        {
            // Each route is expected to show the licence page while no key is stored.
            foreach (string path in new[] { "MM/Windows", "MM/Unix", "MM/Groups", "MM/Class", "MM/InstantMM?computerName=web01.contoso.local",
                "MM/Manage", "Monitoring/CreateGroup", "Monitoring/EditGroup", "Monitoring/CreateServiceMonitor", "Monitoring/CreatePerfMonitor",
                "Monitoring/CreatePerfRule", "Monitoring/CreateEventRule", "Agent/Install", "Agent/Uninstall", "Agent/Delete", "Agent/Reset" })
            {
                Assert.Contains("Licence required", site.Page(path));
            }
        }

        [Fact]
        public void OnlyMembersOfTheAdminGroupAreValid()
        {
            Assert.True(MyAuth.IsMyUserValid(new GenericPrincipal(new GenericIdentity("ann"), new[] { SiteGlobal.AdminGroup })));
            Assert.False(MyAuth.IsMyUserValid(new GenericPrincipal(new GenericIdentity("bob"), new[] { "Users" })));
        }
    }
}
