/*
 * Uses the task path to schedule maintenance, list it, read back its details and disable, stop and
 * delete it, with every call made directly on MMObjects and MMSchedule in this process. The
 * constructor runs InProcess.Start before each test. A job named in ScheduleInfo.JobName becomes a
 * task called JobName plus " - Maintenance Mode", and ModifyScheduleMM and the list lookups
 * address it by that full name. Refused inputs throw a plain Exception and leave no task behind.
 */
using System;
using System.Globalization;
using System.Linq;
using SelfService.Models;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// App.config's MaintenanceMode is not "2016", so here maintenance is scheduled as Windows
    /// scheduled tasks, through the calls that the MM pages make on that path.
    /// </summary>
    public class TaskSchedulerTests
    {
        /// <summary>
        /// A new instance per test means the program-folder variable changed by the x86 test is
        /// reset before the next test.
        /// </summary>
        public TaskSchedulerTests()
        {
            InProcess.Start();
        }

        [Fact]
        public void MaintenanceIsScheduledListedShownAndManagedAsTasks()
        {
            // Starts a day ahead in local time, in the form the pages post.
            DateTime start = DateTime.Now.AddDays(1);
            // Objects are identified by the computer's Id as a string, as the form posts them.
            string web02 = ScomObjects.GetComputerObject("web02.contoso.local").Id.ToString();
            MMObjects objects = new MMObjects { ObjectsForMm = new[] { web02 }, Schedule = new ScheduleInfo {
                StartTime = start.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture), EndTime = start.AddHours(1).ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture),
                Recurrence = 2, WeeklyWeeks = 2, SelectedWeeklyDaysArr = new[] { 2, 32 }, Category = "PlannedOther", Comment = "patching", JobName = "Task job" } };
            Assert.Equal("<strong>Task job - Maintenance Mode</strong> Maintenance Mode Scheduled Successfully", MMObjects.DoMaintenance(objects).Message);
            Assert.Contains("Task job - Maintenance Mode", MMSchedule.GetMMSchedulesListMM().Select(i => i.Value));

            MMSchedule task = MMSchedule.GetMMSchedulesMM().Single(s => s.ScheduleName == "Task job - Maintenance Mode");
            // Objects starts with a space and wraps each name in parentheses.
            Assert.Equal(" (web02.contoso.local)", task.Objects);
            // The one-hour window gives a duration of 60.
            Assert.Equal(60, task.Duration);
            Assert.Equal("patching", task.Comments);
            // The task has never run, because it starts a day from now.
            Assert.Equal("Never", task.LastRunTime);
            Assert.Contains("Monday, Friday", task.Schedule);

            Assert.Contains("Disabled Successfully", MMSchedule.ModifyScheduleMM("Task job - Maintenance Mode", "Disable").Message);
            Assert.False(MMSchedule.GetMMSchedulesMM().Single(s => s.ScheduleName == "Task job - Maintenance Mode").IsEnabled);

            // Puts web02 into maintenance first, so that Stop has a window to end.
            MMSchedule.StartInstantMM("web02.contoso.local", "30", "start");
            Assert.Contains("Stopped Successfully", MMSchedule.ModifyScheduleMM("Task job - Maintenance Mode", "Stop").Message);
            Assert.False(ScomObjects.GetComputerObject("web02.contoso.local").InMaintenanceMode);

            Assert.Contains("Deleted Successfully", MMSchedule.ModifyScheduleMM("Task job - Maintenance Mode", "Delete").Message);
            Assert.DoesNotContain("Task job - Maintenance Mode", MMSchedule.GetMMSchedulesListMM().Select(i => i.Value));
        }

        [Fact]
        public void StoppingATaskUnderTheX86ProgramFolderTakesItsObjectsOutOfMaintenanceMode()
        {
            // The variable is process-wide, so the finally block restores it with InProcess.Start
            // even when an assertion fails.
            Environment.SetEnvironmentVariable("programfiles", @"C:\Program Files (x86)");
            try
            {
                string lnx02 = ScomObjects.GetComputerObject("lnx02.contoso.local").Id.ToString();
                MMObjects.DoMaintenance(new MMObjects { ObjectsForMm = new[] { lnx02 }, Schedule = new ScheduleInfo {
                    StartTime = MaintenanceTests.Time(24), EndTime = MaintenanceTests.Time(25), Category = "PlannedOther", JobName = "x86 job" } });
                MMSchedule.StartInstantMM("lnx02.contoso.local", "30", "start");
                Assert.Contains("Stopped Successfully", MMSchedule.ModifyScheduleMM("x86 job - Maintenance Mode", "Stop").Message);
                Assert.False(ScomObjects.GetComputerObject("lnx02.contoso.local").InMaintenanceMode);
            }
            finally
            {
                InProcess.Start();
            }
        }

        [Fact]
        public void AStartInThePastCreatesNoTask()
        {
            string lnx01 = ScomObjects.GetComputerObject("lnx01.contoso.local").Id.ToString();
            MMObjects objects = new MMObjects { ObjectsForMm = new[] { lnx01 }, Schedule = new ScheduleInfo {
                StartTime = MaintenanceTests.Time(-1), EndTime = MaintenanceTests.Time(1),
                Category = "PlannedOther", JobName = "Past job" } };
            // The past start throws before any task exists, so the list below has no such name.
            Assert.Contains("Start Time has already passed", Assert.Throws<Exception>(() => MMObjects.DoMaintenance(objects)).Message);
            Assert.DoesNotContain("Past job - Maintenance Mode", MMSchedule.GetMMSchedulesListMM().Select(i => i.Value));
        }

        [Fact]
        public void AnEndBeforeTheStartOrARecurrenceEndingBeforeTheEndIsRefused()
        {
            string web01 = ScomObjects.GetComputerObject("web01.contoso.local").Id.ToString();
            // Builds a daily schedule (Recurrence 1, DailyDays 1) from start and end offsets in
            // hours and an optional recurrence end, and returns the exception it throws.
            Func<double, double, string, Exception> refusal = (startHours, endHours, recurrenceEnd) => Assert.Throws<Exception>(() => MMObjects.DoMaintenance(new MMObjects { ObjectsForMm = new[] { web01 }, Schedule = new ScheduleInfo {
                StartTime = MaintenanceTests.Time(startHours), EndTime = MaintenanceTests.Time(endHours),
                EndRecurrence = recurrenceEnd, Recurrence = 1, DailyDays = 1, Category = "PlannedOther", JobName = "Refused job" } }));
            // The end comes at 1 hour, before the start at 2 hours.
            Assert.Contains("End Time: must be after Start Time:", refusal(2, 1, null).Message);
            // The start is at 1 hour and the end at 3 hours, but the recurrence ends at 2 hours,
            // before the end.
            Assert.Contains("End Recurrence must be greater than End Time", refusal(1, 3, MaintenanceTests.Time(2)).Message);
            // Neither refused call leaves a task behind.
            Assert.DoesNotContain("Refused job - Maintenance Mode", MMSchedule.GetMMSchedulesListMM().Select(i => i.Value));
        }
    }
}
