/*
 * Covers the monitoring pages through the shared site. Group creates a group of two computers,
 * each group in its own management pack, and finds the pack's id in Monitoring/GetMPs under "SS "
 * plus the group name; monitors and rules are then attached to that pack by MpName. Other tests
 * check group editing, duplicate and missing-input refusals, and the target class list. One test
 * instead calls the Models classes in this process so that it can read the created monitor back
 * through a ManagementGroup and check its alert text.
 */
using System;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using SelfService.Models;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// Shares the SiteFixture, so each test gives its group a distinct name; a repeated name would
    /// be refused as already existing.
    /// </summary>
    [Collection("Site")]
    public class MonitoringTests
    {
        private readonly SiteFixture site;

        public MonitoringTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>Creates a group of web01 and web02 and returns its pack's id.</summary>
        private string Group(string name)
        {
            // Two ComputersForGroup pairs, so the group holds web01 and web02.
            Assert.Contains("group created successfully", site.Page("Monitoring/CreateGroup", "GroupName", name,
                "ComputersForGroup", "web01.contoso.local", "ComputersForGroup", "web02.contoso.local"));
            // Id returns the option's value, which is the pack name used as MpName below.
            return MaintenanceTests.Id(site.Page("Monitoring/GetMPs"), "SS " + name);
        }

        [Fact]
        public void AGroupIsCreatedOnceAndListed()
        {
            // The name "Web  Farm", with two spaces, becomes "SS.Web.Farm.SS": the spaces give a
            // single dot, with SS added at both ends.
            Assert.Equal("SS.Web.Farm.SS", Group("Web  Farm"));
            // The same name is refused again even with other members.
            Assert.Contains("Group Already Exists", site.Page("Monitoring/CreateGroup", "GroupName", "Web  Farm", "ComputersForGroup", "web01.contoso.local"));
            // Posting no ComputersForGroup at all is refused.
            Assert.Contains("Please Select Some Computers", site.Page("Monitoring/CreateGroup", "GroupName", "Empty"));
        }

        [Fact]
        public void AGroupsComputersAreShownAndEdited()
        {
            string group = Group("Edited");
            // Members are the selected options of the pack's computer page. The lambda re-reads
            // the page on every call, so it sees the edit.
            Func<string[]> members = () => MaintenanceTests.Options(site.Page("Monitoring/GetSelectedWindowsComputers?myMP=" + group)).Where(o => o.Item3).Select(o => o.Item2).ToArray();
            Assert.Equal(new[] { "web01.contoso.local", "web02.contoso.local" }, members());
            Assert.Contains("successfully", site.Page("Monitoring/EditGroup", "MpName", group, "ComputersForGroup", "web01.contoso.local",
                "ComputersForGroup", "web02.contoso.local", "ComputersForGroup", "sql01.contoso.local"));
            // After the edit, the three members come back sorted, with sql01 first.
            Assert.Equal(new[] { "sql01.contoso.local", "web01.contoso.local", "web02.contoso.local" }, members());
            // Editing without an MpName is refused.
            Assert.Contains("No group selected", site.Page("Monitoring/EditGroup", "ComputersForGroup", "web01.contoso.local"));
        }

        [Fact]
        public void AServiceMonitorNeedsAGroup()
        {
            string group = Group("Services");
            // The monitor's display name is "SS " plus the service name.
            Assert.Contains("SS Spooler service</strong> monitor created successfully", site.Page("Monitoring/CreateServiceMonitor", "ServiceName", "Spooler", "MpName", group));
            Assert.Contains("No group selected", site.Page("Monitoring/CreateServiceMonitor", "ServiceName", "Spooler"));
        }

        [Fact]
        public void APerformanceMonitorIsAddedOncePerCounter()
        {
            string group = Group("Performance");
            // The same fields are posted twice, so the second post hits a monitor that already
            // exists.
            string[] monitor = { "CounterName", "% Processor Time", "ObjectName", "Processor", "InstanceName", "_Total", "Threshold", "90", "MpName", group };
            Assert.Contains("SS % Processor Time</strong> performance monitor created successfully", site.Page("Monitoring/CreatePerfMonitor", monitor));
            string again = site.Page("Monitoring/CreatePerfMonitor", monitor);
            // The error for a repeat names the existing monitor: the pack name plus
            // ".ProcessorTime.Monitor", built from "% Processor Time".
            Assert.Contains("<b>Error:</b>", again);
            Assert.Contains(group + ".ProcessorTime.Monitor", again);
        }

        [Fact]
        public void APerformanceMonitorsAlertNamesEachValueRightly()
        {
            // Runs in process rather than through the site, so the monitor can be fetched from the
            // management group below.
            InProcess.Start();
            Models.Group group = new Models.Group { GroupName = "Alerts", ComputersForGroup = new[] { "web01.contoso.local" } };
            // The pack has to exist before CreateGroup and the monitor, both of which refer to it.
            group.ManagementPack = MP.CreateMyMp(new MP { ManagementPackName = group.GroupName });
            Models.Group.CreateGroup(group, false);
            PerfMonitor.CreatePerfMonitor(new PerfMonitor { CounterName = "% Processor Time", ObjectName = "Processor", InstanceName = "_Total", Threshold = "90", MpName = group.ManagementPack.Name });

            // The monitor is looked up by its exact name, and [0] throws if it is absent.
            ManagementPackMonitorAlertSettings alert = ((ManagementPackUnitMonitor)new ManagementGroup("localhost").Monitoring
                .GetMonitors(new ManagementPackMonitorCriteria("Name = '" + group.ManagementPack.Name + ".ProcessorTime.Monitor'"))[0]).AlertSettings;
            // Fills the description's placeholders {0} to {4} with AlertParameter1 to 5 in order,
            // so the assertion shows that object, counter and instance each landed in the right
            // place.
            string text = string.Format(alert.AlertMessage.Description, alert.AlertParameter1, alert.AlertParameter2, alert.AlertParameter3, alert.AlertParameter4, alert.AlertParameter5);
            Assert.Contains("Object $Data/Context/ObjectName$ Counter $Data/Context/CounterName$ Instance $Data/Context/InstanceName$", text);
        }

        [Fact]
        public void APerformanceCollectionRuleIsAdded()
        {
            string group = Group("Collection");
            // The Memory counter is posted with an empty instance name, and its success text reads
            // "event monitor".
            Assert.Contains("SS collect Available MBytes</strong> event monitor created successfully", site.Page("Monitoring/CreatePerfRule",
                "CounterName", "Available MBytes", "ObjectName", "Memory", "InstanceName", "", "MpName", group));
        }

        [Fact]
        public void AnEventRuleIsAdded()
        {
            string group = Group("Events");
            Assert.Contains("event rule created successfully", site.Page("Monitoring/CreateEventRule",
                "ApplicationName", "MyApp", "LogName", "Application", "EventId", "1000", "MpName", group));
            // Without an MpName the rule is refused.
            Assert.Contains("No group selected", site.Page("Monitoring/CreateEventRule", "ApplicationName", "MyApp", "EventId", "1000"));
        }

        [Fact]
        public void TargetClassesOfferConcreteClassesWithTheServerOperatingSystemChosen()
        {
            var classes = MaintenanceTests.Options(site.Page("Monitoring/GetTargetClasses"));
            // Exactly one option is preselected, and it is the server operating system.
            Assert.Equal("Windows Server Operating System", classes.Single(o => o.Item3).Item2);
            Assert.Contains("Logical Disk", classes.Select(o => o.Item2));
            // Option values are class names; system, SystemCenter, Unix computer and group classes
            // must all be filtered out.
            Assert.DoesNotContain(classes, o => o.Item1.StartsWith("System") || o.Item1.StartsWith("Microsoft.SystemCenter") || o.Item1 == "Microsoft.Unix.Computer" || o.Item2.Contains("Group"));
        }
    }
}
