using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using SelfService.Models;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// Serves a copy of the built portal with the README's start script (nginx + fastcgi-mono-server4)
    /// on free loopback ports, so that saves to its Web.config leave src/ untouched. Its requests
    /// come in as a member of the AdminGroup (see SignedInAdmin).
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly string AppDir;
        public readonly string RunDir;
        private readonly string root;
        private readonly Process server;
        private readonly HttpClient client;

        public SiteFixture()
        {
            string repo = InProcess.Repo();
            // A fresh folder named by a Guid for each fixture, so runs never share a copy.
            root = Path.Combine(Path.GetTempPath(), "selfservice-tests-" + Guid.NewGuid().ToString("N"));
            AppDir = Path.Combine(root, "app");
            RunDir = Path.Combine(root, "run");
            string src = Path.Combine(repo, "src");
            foreach (string file in Directory.GetFiles(Path.Combine(src, "bin"), "*", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(Path.Combine(src, "Views"), "*", SearchOption.AllDirectories))
                .Concat(new[] { Path.Combine(src, "Global.asax"), Path.Combine(src, "Web.config") }))
            {
                // Skips the separator after src, so the relative layout is kept under AppDir.
                string target = Path.Combine(AppDir, file.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The site loads SignedInAdmin by its assembly-qualified name, so the test assembly
            // must sit in the copy's bin.
            File.Copy(typeof(SignedInAdmin).Assembly.Location, Path.Combine(AppDir, "bin", "SelfService.Tests.dll"));
            XDocument config = XDocument.Load(Path.Combine(AppDir, "Web.config"));
            // Throws if the copied Web.config has no system.web element. Only the copy is changed.
            config.Root.Element("system.web").Add(new XElement("httpModules", new XElement("add",
                new XAttribute("name", "SignedInAdmin"), new XAttribute("type", typeof(SignedInAdmin).AssemblyQualifiedName))));
            config.Save(Path.Combine(AppDir, "Web.config"));

            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(repo, "run.sh"));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["APP_DIR"] = AppDir;
            start.EnvironmentVariables["RUN_DIR"] = RunDir;
            // Two separate free loopback ports. PORT is read back below to build the base address.
            start.EnvironmentVariables["PORT"] = FreePort().ToString();
            start.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["NO_BUILD"] = "1";
            server = Process.Start(start);
            // Redirects are not followed, so Page reports one as a non-OK status.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.BaseAddress = new Uri("http://127.0.0.1:" + start.EnvironmentVariables["PORT"] + "/");
            client.Timeout = TimeSpan.FromSeconds(120);
            // Polls once a second until the portal answers OK. The filter lets the failure at i ==
            // 120 escape, so startup gives up after about 120 tries.
            for (int i = 0; ; i++)
            {
                try
                {
                    client.GetAsync("Admin/Index").Result.EnsureSuccessStatusCode();
                    break;
                }
                catch (Exception) when (i < 120)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        public HttpResponseMessage Send(string path, params string[] form)
        {
            // With no pairs the path is fetched with GET; otherwise the pairs are POSTed as a
            // form.
            if (form.Length == 0)
            {
                return client.GetAsync(path).Result;
            }
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            // Pairs are name, value. An odd count throws on the last name.
            for (int i = 0; i < form.Length; i += 2)
            {
                fields.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            }
            return client.PostAsync(path, new FormUrlEncodedContent(fields)).Result;
        }

        /// <summary>GETs the path, or POSTs the name/value pairs to it, and returns the page.</summary>
        public string Page(string path, params string[] form)
        {
            HttpResponseMessage response = Send(path, form);
            string body = response.Content.ReadAsStringAsync().Result;
            // The body is put in the failure message so a server error page shows in the test
            // output.
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + " answered " + response.StatusCode + ": " + body);
            // The body is HTML-decoded so assertions can use literal characters.
            return WebUtility.HtmlDecode(body);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Sends SIGTERM to the start script's process, waits up to 10 seconds, then removes
            // the whole temp tree.
            Process.Start(new ProcessStartInfo("kill", "-TERM " + server.Id) { UseShellExecute = false }).WaitForExit();
            server.WaitForExit(10000);
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Stands in, in the test site, for the Windows authentication that IIS gives the portal and
    /// Mono lacks: every request is "ann", a member of the AdminGroup setting's group.
    /// </summary>
    public class SignedInAdmin : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            // Every request gets the same identity, with SiteGlobal.AdminGroup as its only role.
            application.AuthenticateRequest += (sender, e) =>
                application.Context.User = new GenericPrincipal(new GenericIdentity("ann"), new[] { SiteGlobal.AdminGroup });
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One SiteFixture is shared by every class marked [Collection("Site")], and xUnit does not run
    /// those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
