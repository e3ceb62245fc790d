/*
 * Describes a service-monitor request from the portal and turns it into a unit monitor saved in an
 * existing management pack. CreateServiceMonitor first looks up the pack by MpName, its target
 * class by the name MpName + ".Class", and the Windows service-state monitor type. It then builds
 * the monitor with its alert, its two health states and its configuration, and attaches it under
 * the availability aggregate monitor. Each lookup is indexed at [0], so a lookup that finds
 * nothing throws, and nothing is saved unless Verify passes.
 */
using System;
using System.Web;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Security;

namespace SelfService.Models
{
    public class ServiceMonitor
    {
        [System.ComponentModel.DisplayName("Service Name")]
        [Required(ErrorMessage = "Service Name is required")]
        public string ServiceName { get; set; }
        /// <summary>
        /// MpName holds a management pack name. It is used both to find the pack and to build the
        /// target class and monitor names.
        /// </summary>
        [System.ComponentModel.DisplayName("Group")]
        [Required(ErrorMessage = "Group is required")]
        public string MpName { get; set; }
        [System.ComponentModel.DisplayName("Target Class")]
        public string Class { get; set; }
        public static ProcessResult CreateServiceMonitor(ServiceMonitor serviceMonitor)
        {
            string mpName = serviceMonitor.MpName;
            string serviceName = serviceMonitor.ServiceName;
            // Display name shown to users: prefix "P " and service "Spooler" give "P Spooler
            // service". The element ID is built separately as monitorname.
            string MonitorName = SiteGlobal.Prefix +serviceMonitor.ServiceName + " service";
            ProcessResult result = new ProcessResult();
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            // The Required attribute is not evaluated here, so this check covers direct calls; the
            // using block still disposes the connection when it throws.
            if (mpName == null)
            {
                throw new Exception("  No group selected");
            }
            // Doubling single quotes keeps the name inside the criteria literal. The same escaped
            // name is used for both the pack and the class lookup.
            string escapedMpName = mpName.Replace("'", "''");
            ManagementPack mp = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + escapedMpName + "'"))[0];
            ManagementPackClass targetclass = mg.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = '" + escapedMpName + ".Class'"))[0];
            ManagementPackUnitMonitorType monitortype = mg.Monitoring.GetUnitMonitorTypes(new ManagementPackUnitMonitorTypeCriteria("Name = 'Microsoft.Windows.CheckNTServiceStateMonitorType'"))[0];
            // Element ID made of the unescaped MpName, then the service name with special
            // characters removed by Core.RemoveSpecialCharacters and all spaces dropped, then
            // ".Monitor". For "Grp.Web" and "Print Spooler" this is "Grp.Web.PrintSpooler.Monitor"
            // if the helper keeps letters.
            string monitorname = serviceMonitor.MpName + "." + Core.RemoveSpecialCharacters(serviceMonitor.ServiceName).Replace(" ", "").Trim() + ".Monitor";
            ManagementPackUnitMonitor monitor = new ManagementPackUnitMonitor(mp, monitorname, ManagementPackAccessibility.Public);
            monitor.DisplayName = MonitorName;
            monitor.TypeID = monitortype;
            monitor.Target = targetclass;
            monitor.AlertSettings = new ManagementPackMonitorAlertSettings();
            monitor.AlertSettings.AlertOnState = HealthState.Error;
            monitor.AlertSettings.AutoResolve = true;
            monitor.AlertSettings.AlertPriority = ManagementPackWorkflowPriority.Normal;
            monitor.AlertSettings.AlertSeverity = ManagementPackAlertSeverity.Error;
            // AlertParameter1 fills the {0} placeholder of the alert description below with the
            // host computer's network name.
            monitor.AlertSettings.AlertParameter1 = "$Target/Host/Property[Type=\"Windows!Microsoft.Windows.Computer\"]/NetworkName$";
            ManagementPackStringResource alertdisplaystring = new ManagementPackStringResource(mp, monitorname + ".AlertMessage");
            alertdisplaystring.DisplayName = MonitorName + " is stopped";
            alertdisplaystring.Description = serviceName + "  service is stopped on computer {0}.";
            monitor.AlertSettings.AlertMessage = alertdisplaystring;
            // The state IDs "Running" and "NotRunning" must match the states of
            // CheckNTServiceStateMonitorType. They map a running service to Success and a stopped
            // one to Error, which is the state that raises the alert.
            ManagementPackUnitMonitorOperationalState healthy = new ManagementPackUnitMonitorOperationalState(monitor, "Success");
            ManagementPackUnitMonitorOperationalState unHealthy = new ManagementPackUnitMonitorOperationalState(monitor, "Error");
            healthy.HealthState = HealthState.Success;
            healthy.MonitorTypeStateID = "Running";
            unHealthy.HealthState = HealthState.Error;
            unHealthy.MonitorTypeStateID = "NotRunning";
            monitor.OperationalStateCollection.Add(healthy);
            monitor.OperationalStateCollection.Add(unHealthy);
            // SecurityElement.Escape keeps the service name valid inside the XML fragment, so
            // "A&B" becomes "A&amp;B".
            monitor.Configuration = @"<ComputerName>$Target/Host/Property[Type=""Windows!Microsoft.Windows.Computer""]/NetworkName$</ComputerName>
                                             <ServiceName>" + SecurityElement.Escape(serviceName) + "</ServiceName>";
            // Parenting under the availability aggregate makes this monitor's state roll up into
            // the target's availability health.
            ManagementPackMonitorCriteria criteria = new ManagementPackMonitorCriteria("Name='System.Health.AvailabilityState'");
            ManagementPackAggregateMonitor aggregateMonitor = (ManagementPackAggregateMonitor)mg.Monitoring.GetMonitors(criteria)[0];
            monitor.ParentMonitorID = aggregateMonitor;
            // Verify checks the whole pack first; if it throws, AcceptChanges never runs.
            mp.Verify();
            mp.AcceptChanges();
            // The name is HTML-encoded because it comes from user input, while the message itself
            // carries markup.
            result.Message = "<strong>" + HttpUtility.HtmlEncode(MonitorName) + "</strong> monitor created successfully";
            result.Successful = true;

            return result;

        }

    }
}
