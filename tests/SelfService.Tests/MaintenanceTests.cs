/*
 * Exercises the maintenance-mode pages of the shared site. Tests list Windows and Unix computers,
 * groups and class objects, post a weekly schedule for the chosen ids, and then check the answer,
 * the manage-schedules list and the event-log files that the site writes under RunDir. Options, Id
 * and Time are public static so that the other test classes reuse them to scrape select options
 * and to format form times.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// Shares the one SiteFixture, so schedules created here stay listed for later tests.
    /// </summary>
    [Collection("Site")]
    public class MaintenanceTests
    {
        private readonly SiteFixture site;

        public MaintenanceTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>The options of the page's selects: value, text and whether it is selected.</summary>
        public static Tuple<string, string, bool>[] Options(string page)
        {
            // Option text may not contain tags because of [^<]*. Selected is a substring test on
            // the attribute text, so any attribute containing "selected" counts.
            return Regex.Matches(page, "<option([^>]*)>([^<]*)</option>").Cast<Match>()
                .Select(m => Tuple.Create(Regex.Match(m.Groups[1].Value, "value=\"([^\"]*)\"").Groups[1].Value, m.Groups[2].Value.Trim(), m.Groups[1].Value.Contains("selected")))
                .ToArray();
        }

        public static string Id(string page, string text)
        {
            // First throws when no option has exactly that text, so a missing item fails the test
            // at lookup.
            return Options(page).First(o => o.Item2 == text).Item1;
        }

        public static string Time(double hours)
        {
            // Uses local time in the invariant "MM/dd/yyyy HH:mm" form, to the minute; for example
            // Time(24) is this time tomorrow and Time(-1) is an hour ago.
            return DateTime.Now.AddHours(hours).ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>A weekly schedule, every 2 weeks on Monday and Friday, an hour long, starting tomorrow.</summary>
        private string Schedule(string action, string jobName, double startHours, params string[] ids)
        {
            // SelectedWeeklyDaysArr is posted twice, once with 2 and once with 32. The end is one
            // hour after the start, which is where the "60 minutes" in the answers comes from.
            string[] form = { "Schedule.StartTime", Time(startHours), "Schedule.EndTime", Time(startHours + 1), "Schedule.Recurrence", "2",
                "Schedule.WeeklyWeeks", "2", "Schedule.SelectedWeeklyDaysArr", "2", "Schedule.SelectedWeeklyDaysArr", "32",
                "Schedule.Category", "PlannedOther", "Schedule.Comment", "patching", "Schedule.JobName", jobName };
            // Each id adds another ObjectsForMm pair, so several objects go into one schedule.
            return site.Page(action, form.Concat(ids.SelectMany(id => new[] { "ObjectsForMm", id })).ToArray());
        }

        private bool Logged(int eventId, string text)
        {
            // Any file at any depth under eventlog counts if it contains both the id's digits and
            // the text; both are plain substring tests.
            return Directory.GetFiles(Path.Combine(site.RunDir, "eventlog"), "*", SearchOption.AllDirectories)
                .Select(File.ReadAllText).Any(entry => entry.Contains(eventId.ToString()) && entry.Contains(text));
        }

        [Fact]
        public void WindowsComputersAreListedSortedWithoutManagementServersAndScheduled()
        {
            // The query names WEB02 in upper case, and the page must still mark the lower-case
            // web02 option as selected.
            var computers = Options(site.Page("MM/GetWindowsComputers?computers=WEB02.contoso.local"));
            string[] names = computers.Select(o => o.Item2).ToArray();
            // The names must already be in ordinal order.
            Assert.Equal(names.OrderBy(n => n, StringComparer.Ordinal), names);
            Assert.Contains("web01.contoso.local", names);
            Assert.DoesNotContain("scom01.contoso.local", names);
            Assert.Equal(new[] { "web02.contoso.local" }, computers.Where(o => o.Item3).Select(o => o.Item2));

            // With a null job name, the answer names the job after the first computer plus a count
            // of the others: two ids give "(+ 1 Additional)".
            string answer = Schedule("MM/Windows", null, 24, computers.First(o => o.Item2 == "web01.contoso.local").Item1, computers.First(o => o.Item2 == "web02.contoso.local").Item1);
            Assert.Contains("web01.contoso.local (+ 1 Additional) - 60 minutes - Weekly</strong> Maintenance Mode Scheduled Successfully", answer);
            Assert.Contains("web01.contoso.local (+ 1 Additional) - 60 minutes - Weekly", site.Page("MM/GetManageSchedules"));
            // Windows schedules log event 131; the tests below expect 132 for Unix, 133 for groups
            // and 134 for class objects.
            Assert.True(Logged(131, "web01.contoso.local (+ 1 Additional)"));
        }

        [Fact]
        public void UnixComputersAreScheduledButNotWithAStartInThePast()
        {
            string lnx01 = Id(site.Page("MM/GetUnixComputers"), "lnx01.contoso.local");
            // A start an hour in the past is refused, and no schedule is saved under that name.
            Assert.Contains("Start Time has already passed", Schedule("MM/Unix", "Unix past", -1, lnx01));
            Assert.DoesNotContain("Unix past", site.Page("MM/GetManageSchedules"));
            Assert.Contains("Unix job</strong> Maintenance Mode Scheduled Successfully", Schedule("MM/Unix", "Unix job", 24, lnx01));
            Assert.True(Logged(132, "Unix job"));
        }

        [Fact]
        public void GroupsAreScheduled()
        {
            // The lower-case query "web servers" must select the group shown as "Web Servers", and
            // it must be the only selected option.
            var groups = Options(site.Page("MM/GetGroups?groups=web servers"));
            Assert.Equal("Web Servers", groups.Single(o => o.Item3).Item2);
            Assert.Contains("Group job</strong> Maintenance Mode Scheduled Successfully", Schedule("MM/Groups", "Group job", 24, groups.Single(o => o.Item3).Item1));
            Assert.True(Logged(133, "Group job"));
        }

        [Fact]
        public void ObjectsOfAClassAreListedWithTheirPathsAndScheduled()
        {
            string disks = Id(site.Page("MM/GetClasses"), "Logical Disk");
            // The class id from GetClasses selects the objects, whose option texts read "object |
            // host".
            string disk = Id(site.Page("MM/GetObjectofClass?id=" + disks), "C: | web01.contoso.local");
            Assert.Contains("Disk job</strong> Maintenance Mode Scheduled Successfully", Schedule("MM/Class", "Disk job", 24, disk));
            Assert.True(Logged(134, "Disk job"));
        }

        [Fact]
        public void SchedulesAreShownDisabledEnabledStoppedAndDeleted()
        {
            string web01 = Id(site.Page("MM/GetWindowsComputers"), "web01.contoso.local");
            Schedule("MM/Windows", "Manage job", 24, web01);
            // The schedule list is a select too, so Id returns the schedule's id by its job name.
            string id = Id(site.Page("MM/GetManageSchedules"), "Manage job");
            string details = site.Page("MM/GetManageofClass?id=" + id);
            // The days posted as 2 and 32 come back as Monday and Friday, with the one-hour
            // duration as 60.
            Assert.Contains("Weekly: Every 2 Weeks Monday, Friday", details);
            Assert.Contains("(web01.contoso.local)", details);
            Assert.Contains("60", details);

            // The steps run in this order on the same schedule, and Delete comes last because
            // after it the schedule no longer exists.
            foreach (string[] step in new[] { new[] { "Disable", "Disabled" }, new[] { "Enable", "Enabled" }, new[] { "Stop", "Stopped" }, new[] { "Delete", "Deleted" } })
            {
                Assert.Contains("Manage job</strong> " + step[1] + " Successfully", site.Page("MM/Manage", "ObjectID", id, "MMAction", step[0]));
            }
            Assert.DoesNotContain("Manage job", site.Page("MM/GetManageSchedules"));
        }
    }
}
