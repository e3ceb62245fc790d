using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using Xunit;

// InProcess.Start and a test of the x86 program folder set this process's environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelfService.Tests
{
    /// <summary>
    /// Readies this process as run.sh readies the site: the SDK stand-in's data file, the Windows
    /// program folder, and a request by a signed-in user. Its settings are App.config's.
    /// </summary>
    public static class InProcess
    {
        /// <summary>The checkout's root folder, which holds SelfService.sln.</summary>
        public static string Repo()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "SelfService.sln")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }
            return repo;
        }

        public static void Start()
        {
            Environment.SetEnvironmentVariable("MANAGEMENT_GROUP_DATA", Path.Combine(Repo(), "stubs", "ManagementGroup.xml"));
            Environment.SetEnvironmentVariable("programfiles", @"C:\Program Files");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity("ann"), new string[0]);
        }
    }
}
