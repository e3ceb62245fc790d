/*
 * Drives the site's Agent pages through the shared "Site" fixture and asserts on the HTML each
 * page returns. Install posts one ServerName to Agent/Install. Agents() reads the agent list by
 * scraping option texts with MaintenanceTests.Options. Because the fixture's site persists across
 * tests, the install and remove tests each use their own server names, so an agent one test adds
 * or removes is never one another test expects.
 */
using System.Linq;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// Membership in the "Site" collection is what hands the constructor the shared SiteFixture;
    /// agents installed here stay installed for later tests.
    /// </summary>
    [Collection("Site")]
    public class AgentTests
    {
        private readonly SiteFixture site;

        public AgentTests(SiteFixture site)
        {
            this.site = site;
        }

        private string[] Agents()
        {
            // Item2 is the trimmed option text, so the result is the server names that
            // Agent/GetAgents lists.
            return MaintenanceTests.Options(site.Page("Agent/GetAgents")).Select(o => o.Item2).ToArray();
        }

        private string Install(string serverName)
        {
            // The trailing arguments go to Page as a field name followed by its value, here a
            // single ServerName.
            return site.Page("Agent/Install", "ServerName", serverName);
        }

        [Fact]
        public void InstalledAgentsAreListedAsAgentsAndComputers()
        {
            // Only the bolded name followed by "successfully" marks a finished install; the
            // pending-action answer tested below has no such text.
            Assert.Contains("<strong>new01.contoso.local</strong> successfully", Install("new01.contoso.local"));
            Assert.Contains("<strong>new02.contoso.local</strong> successfully", Install("new02.contoso.local"));
            Assert.Contains("new01.contoso.local", Agents());
            Assert.Contains("new02.contoso.local", Agents());
            // An installed agent must also show up in the maintenance page's Windows computer
            // list, not only in the agent list.
            string computers = site.Page("MM/GetWindowsComputers");
            Assert.Contains("new01.contoso.local", computers);
            Assert.Contains("new02.contoso.local", computers);
            // A second install of the same name is refused instead of being repeated.
            Assert.Contains("Agent already installed on new01.contoso.local", Install("new01.contoso.local"));
        }

        [Fact]
        public void AnAgentIsRepairedFromTheListed()
        {
            // The Repair page must first offer web01 in its list before it repairs it.
            Assert.Contains("web01.contoso.local", MaintenanceTests.Options(site.Page("Agent/Repair")).Select(o => o.Item2));
            Assert.Contains("Agent repaired on <strong>web01.contoso.local</strong> successfully", site.Page("Agent/Repair", "ServerName", "web01.contoso.local"));
        }

        [Fact]
        public void UninstallAndDeleteTakeTheAgentOut()
        {
            // These answers are not checked; the two installs only put agents in place for the
            // uninstall and delete below.
            Install("new03.contoso.local");
            Install("new04.contoso.local");
            Assert.Contains("Agent uninstalled from <strong>new03.contoso.local</strong> successfully", site.Page("Agent/Uninstall", "ServerName", "new03.contoso.local"));
            Assert.Contains("Agent deleted from <strong>new04.contoso.local</strong> successfully", site.Page("Agent/Delete", "ServerName", "new04.contoso.local"));
            // Uninstall and delete both remove the name from the agent list.
            Assert.DoesNotContain("new03.contoso.local", Agents());
            Assert.DoesNotContain("new04.contoso.local", Agents());
            // Uninstalling the same name again finds no agent, which shows that the first removal
            // stuck.
            Assert.Contains("No agent found on new03.contoso.local", site.Page("Agent/Uninstall", "ServerName", "new03.contoso.local"));
        }

        [Fact]
        public void AnAgentIsReset()
        {
            Assert.Contains("Agent reset on <strong>app01.contoso.local</strong> successfully", site.Page("Agent/Reset", "ServerName", "app01.contoso.local"));
            Assert.Contains("app01.contoso.local", Agents());
        }

        [Fact]
        public void APendingActionIsRemovedSoTheActionThenRuns()
        {
            // For this name, the first install answers a form that posts the server name to
            // Agent/DeletePending, and it carries no success message.
            string pending = Install("pending01.contoso.local");
            Assert.Contains("action=\"/Agent/DeletePending\"", pending);
            Assert.Contains("value=\"pending01.contoso.local\"", pending);
            Assert.DoesNotContain("successfully", pending);
            // The next install of the same name then succeeds.
            Assert.Contains("<strong>pending01.contoso.local</strong> successfully", Install("pending01.contoso.local"));

            // Posting DeletePending directly answers with the Install agent page, after which
            // pending02 installs at once.
            Assert.Contains("<h2>Install agent</h2>", site.Page("Agent/DeletePending", "ServerName", "pending02.contoso.local"));
            Assert.Contains("<strong>pending02.contoso.local</strong> successfully", Install("pending02.contoso.local"));
        }

        [Fact]
        public void AgentResultShowsTheMessageAsASuccess()
        {
            // The query carries the URL-encoded text "<b>All done</b>", which must appear as
            // markup rather than escaped, inside a success alert.
            string page = site.Page("Agent/AgentResult?message=%3Cb%3EAll%20done%3C%2Fb%3E&success=true");
            Assert.Contains("alert-success", page);
            Assert.Contains("<b>All done</b>", page);
        }

        [Fact]
        public void AnEmptyServerNameAnswersAnError()
        {
            // An empty ServerName gets the same error block from both Install and Repair.
            Assert.Contains("<b>Error:</b>", Install(""));
            Assert.Contains("<b>Error:</b>", site.Page("Agent/Repair", "ServerName", ""));
        }
    }
}
