// Stand-in for the Windows authentication that IIS gives the portal and this host lacks: every
// request is signed in as the account that serves the site, in the role that the AdminGroup
// setting names. A WindowsIdentity, as under IIS, for the pages that impersonate it.
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;

[assembly: PreApplicationStartMethod(typeof(WindowsAuthentication.SignedInAdmin), "Start")]

namespace WindowsAuthentication
{
    public class SignedInAdmin : IHttpModule
    {
        public static void Start()
        {
            HttpApplication.RegisterModule(typeof(SignedInAdmin));
        }

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
                application.Context.User = new GenericPrincipal(WindowsIdentity.GetCurrent(),
                    new[] { WebConfigurationManager.OpenWebConfiguration("~").AppSettings.Settings["AdminGroup"].Value });
        }

        public void Dispose()
        {
        }
    }
}
