// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// monitoring objects, their criteria and maintenance mode.
using System;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public enum MaintenanceModeReason
    {
        PlannedOther,
        UnplannedOther,
        PlannedHardwareMaintenance,
        UnplannedHardwareMaintenance,
        PlannedHardwareInstallation,
        UnplannedHardwareInstallation,
        PlannedOperatingSystemReconfiguration,
        UnplannedOperatingSystemReconfiguration,
        PlannedApplicationMaintenance,
        UnplannedApplicationMaintenance,
        ApplicationInstallation,
        ApplicationUnresponsive,
        ApplicationUnstable,
        SecurityIssue,
        LossOfNetworkConnectivity
    }

    public class MaintenanceWindow
    {
        internal MaintenanceWindow() { }

        public DateTime StartTime { get; internal set; }
        public DateTime ScheduledEndTime { get; internal set; }
        public MaintenanceModeReason Reason { get; internal set; }
        public string Comments { get; internal set; }
    }

    public class MonitoringObjectCriteria
    {
        public MonitoringObjectCriteria(string criteria, ManagementPackClass managementPackClass)
        {
            Expression = new Criteria(criteria, Criteria.ObjectProperties);
            Class = managementPackClass;
        }

        internal Criteria Expression { get; private set; }
        internal ManagementPackClass Class { get; private set; }
    }

    public class MonitoringObjectGenericCriteria
    {
        public MonitoringObjectGenericCriteria(string criteria)
        {
            Expression = new Criteria(criteria, Criteria.ObjectProperties);
        }

        internal Criteria Expression { get; private set; }
    }

    public class MonitoringObject : EnterpriseManagementObject
    {
        internal MonitoringObject() { }

        internal ManagementPackClass Class { get; set; }
        internal string PrincipalName { get; set; }

        // A window set by ScheduleMaintenanceMode; null when none.
        internal MaintenanceWindow Window { get; set; }

        public bool InMaintenanceMode
        {
            get
            {
                lock (Store.Sync)
                {
                    return CurrentWindow() != null;
                }
            }
        }

        public MaintenanceWindow GetMaintenanceWindow()
        {
            lock (Store.Sync)
            {
                MaintenanceWindow window = CurrentWindow();
                if (window == null)
                {
                    throw new InvalidOperationException(DisplayName + " is not in maintenance mode");
                }
                return window;
            }
        }

        /// <summary>
        /// depth is ignored here, so only this object gets the window; in the SDK a recursive depth
        /// also covers contained objects.
        /// </summary>
        public void ScheduleMaintenanceMode(DateTime startUtc, DateTime endUtc, MaintenanceModeReason reason, string comment, TraversalDepth depth)
        {
            if (endUtc <= startUtc)
            {
                throw new ArgumentException("The end of a maintenance window must come after its start");
            }
            lock (Store.Sync)
            {
                Window = new MaintenanceWindow { StartTime = startUtc, ScheduledEndTime = endUtc, Reason = reason, Comments = comment };
            }
        }

        /// <summary>
        /// Both arguments are ignored: the window ends at once on this object alone, unlike the
        /// SDK, which honours endUtc and depth.
        /// </summary>
        public void StopMaintenanceMode(DateTime endUtc, TraversalDepth depth)
        {
            lock (Store.Sync)
            {
                Window = null;
            }
        }

        internal override string GetProperty(string name)
        {
            return name == "PrincipalName" ? PrincipalName : base.GetProperty(name);
        }

        // Its own window while it lasts, else the window of a running maintenance schedule holding it.
        internal MaintenanceWindow CurrentWindow()
        {
            if (Window != null && DateTime.UtcNow < Window.ScheduledEndTime)
            {
                return Window;
            }
            foreach (MaintenanceSchedule.MaintenanceSchedule s in Store.Schedules)
            {
                if (s.IsRunning() && s.MonitoringObjects.Contains(Id))
                {
                    return new MaintenanceWindow
                    {
                        StartTime = s.ActiveStartTime.ToUniversalTime(),
                        ScheduledEndTime = s.ActiveStartTime.AddMinutes(s.Duration).ToUniversalTime(),
                        Reason = s.ReasonCode,
                        Comments = s.Comments
                    };
                }
            }
            return null;
        }
    }
}
