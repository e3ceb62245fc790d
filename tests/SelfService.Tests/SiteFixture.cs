/*
 * Copies the built site (bin, Views, Global.asax and Web.config) from src into a fresh temp
 * directory. It then starts run.sh under bash against that copy, with two free loopback ports and
 * NO_BUILD set, and polls Admin/Index until it succeeds. Tests use Send to get the raw response,
 * or Page to assert a 200 and get the decoded body. Dispose sends SIGTERM to the script, waits,
 * and deletes the whole temp tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// Serves a copy of the built portal with the README's start script (nginx + fastcgi-mono-server4)
    /// on free loopback ports, so that saves to its Web.config leave src/ untouched. Its requests
    /// come in signed in by the script's Windows authentication stand-in.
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
            // The GUID suffix keeps parallel runs apart, and placing both app and run under root
            // lets Dispose remove everything with one delete.
            root = Path.Combine(Path.GetTempPath(), "selfservice-tests-" + Guid.NewGuid().ToString("N"));
            AppDir = Path.Combine(root, "app");
            RunDir = Path.Combine(root, "run");
            string src = Path.Combine(repo, "src");
            foreach (string file in Directory.GetFiles(Path.Combine(src, "bin"), "*", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(Path.Combine(src, "Views"), "*", SearchOption.AllDirectories))
                .Concat(new[] { Path.Combine(src, "Global.asax"), Path.Combine(src, "Web.config") }))
            {
                // Drops the src prefix and its separator, so src/Views/x.cshtml lands at
                // AppDir/Views/x.cshtml.
                string target = Path.Combine(AppDir, file.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(repo, "run.sh"));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["APP_DIR"] = AppDir;
            start.EnvironmentVariables["RUN_DIR"] = RunDir;
            start.EnvironmentVariables["PORT"] = FreePort().ToString();
            start.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["NO_BUILD"] = "1";
            server = Process.Start(start);
            // Redirects are not followed, so Send hands 3xx responses back to tests, and Page
            // fails on them.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // Reads PORT back so the client targets the same port that was handed to the script.
            client.BaseAddress = new Uri("http://127.0.0.1:" + start.EnvironmentVariables["PORT"] + "/");
            client.Timeout = TimeSpan.FromSeconds(120);
            // Retries once a second; the filter swallows failures only while i < 120, so the 121st
            // failure escapes and aborts the fixture.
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
            if (form.Length == 0)
            {
                return client.GetAsync(path).Result;
            }
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            // The form is read as alternating name/value entries, so ("Name", "x") becomes Name=x;
            // an odd count throws at form[i + 1].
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
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + " answered " + response.StatusCode + ": " + body);
            // Decoding lets assertions match text such as & rather than its entity.
            return WebUtility.HtmlDecode(body);
        }

        private static int FreePort()
        {
            // Port 0 makes the OS choose an unused port, and stopping the listener frees it for
            // the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waits for kill itself to finish, then gives the script up to ten seconds to exit
            // before the files are deleted.
            Process.Start(new ProcessStartInfo("kill", "-TERM " + server.Id) { UseShellExecute = false }).WaitForExit();
            server.WaitForExit(10000);
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Tests marked [Collection("Site")] share one fixture, built before the first of them runs and
    /// disposed after the last.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
