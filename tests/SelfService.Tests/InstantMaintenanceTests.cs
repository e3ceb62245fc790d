/*
 * Puts single computers into and out of maintenance by calling MMSchedule.StartInstantMM in this
 * process, then reads each computer back through ScomObjects.GetComputerObject to check its state
 * and maintenance window. The constructor runs InProcess.Start, which sets the data-file and
 * program-folder variables and a signed-in request, before every test.
 */
using System;
using Microsoft.EnterpriseManagement.Monitoring;
using SelfService.Models;
using Xunit;

namespace SelfService.Tests
{
    /// <summary>
    /// MM/InstantMM sits behind the licence check, so these call MMSchedule.StartInstantMM as that
    /// page does, in this process, with the SDK stand-in's own management group.
    /// </summary>
    public class InstantMaintenanceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the process environment that
        /// another test may have changed.
        /// </summary>
        public InstantMaintenanceTests()
        {
            InProcess.Start();
        }

        [Fact]
        public void AComputerIsPutIntoAndTakenOutOfMaintenanceMode()
        {
            // Passing "3" minutes with "start" yields a message of 6 Minutes and a scheduled end 5
            // to 6 minutes after now.
            ProcessResult started = MMSchedule.StartInstantMM("sql01.contoso.local", "3", "start");
            Assert.Equal("<b>sql01.contoso.local</b> has been placed into Maintenance Mode for 6 Minutes", started.Message);
            MonitoringObject computer = ScomObjects.GetComputerObject("sql01.contoso.local");
            Assert.True(computer.InMaintenanceMode);
            MaintenanceWindow window = computer.GetMaintenanceWindow();
            // ScheduledEndTime is compared with UTC now, and the one-minute range leaves room for
            // the time the call takes.
            Assert.InRange(window.ScheduledEndTime, DateTime.UtcNow.AddMinutes(5), DateTime.UtcNow.AddMinutes(6));
            Assert.Equal(MaintenanceModeReason.PlannedOther, window.Reason);
            // The comment names the user set on HttpContext by InProcess.Start.
            Assert.Equal("Instant Maintenance Mode - Set by User:ann", window.Comments);

            // "Stop" is matched regardless of case; it ends the window and its result carries the
            // alert-danger class.
            Assert.Equal("alert-danger", MMSchedule.StartInstantMM("sql01.contoso.local", null, "Stop").cssClass);
            Assert.False(ScomObjects.GetComputerObject("sql01.contoso.local").InMaintenanceMode);
        }

        [Fact]
        public void WithoutMinutesOrActionTheSettingsMinutesApply()
        {
            // With null minutes and a null action, the minutes come from the settings, which gives
            // a one-hour window.
            Assert.Equal("<b>app01.contoso.local</b> has been placed into Maintenance Mode for 1 Hour", MMSchedule.StartInstantMM("app01.contoso.local", null, null).Message);
            Assert.InRange(ScomObjects.GetComputerObject("app01.contoso.local").GetMaintenanceWindow().ScheduledEndTime, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(60));
        }

        [Fact]
        public void AnUnknownActionOrComputerIsRefused()
        {
            Assert.Contains("Unknown parameter for MMAction", MMSchedule.StartInstantMM("web01.contoso.local", null, "pause").Message);
            Assert.False(ScomObjects.GetComputerObject("web01.contoso.local").InMaintenanceMode);
            // An unknown name and scom01, which the Windows computer list leaves out, both throw
            // rather than return a result.
            Assert.Contains("Computer not Found", Assert.Throws<Exception>(() => MMSchedule.StartInstantMM("nowhere.contoso.local", null, null)).Message);
            Assert.Contains("Computer not Found", Assert.Throws<Exception>(() => MMSchedule.StartInstantMM("scom01.contoso.local", null, null)).Message);
        }
    }
}
