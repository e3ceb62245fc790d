/*
 * Adds a consecutive-samples performance threshold monitor to an existing management pack named by
 * the Group field and commits it to the management group. CreatePerfMonitor first looks up the
 * pack, its companion class named '<pack>.Class', the unit monitor type and the
 * System.Health.AvailabilityState aggregate monitor. It then builds the alert settings, two health
 * states and the module configuration before calling Verify and AcceptChanges. Only counter,
 * object, instance, threshold and group come from the model; sampling frequency, direction, sample
 * count and the all-instances flag are fixed in code.
 */
using System;
using System.Linq;

using System.Web;
using System.Web.Security;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using Microsoft.EnterpriseManagement.Subscriptions;
using Microsoft.EnterpriseManagement.Configuration.IO;
using System.ComponentModel;


namespace SelfService.Models
{
    public class PerfMonitor
    {
   
        [DisplayName("Counter Name")]
        [Required(ErrorMessage = "Counter Name is required")]
        public String CounterName { get; set; }

        [DisplayName("Object Name")]
        [Required(ErrorMessage = "Object Name is required")]
        public String ObjectName { get; set; }

        [DisplayName("Instance Name")]
        public String InstanceName { get; set; }

        [DisplayName("All Instances")]
        public String AllInstances { get; set; }
        public String Frequency { get; set; }
   
        [Required(ErrorMessage = "Threshold is required")]
        public String Threshold { get; set; }
        public String Direction { get; set; }

        [DisplayName("Number of Samples")]
        public String NumberOfSamples { get; set; }
 
        [DisplayName("Target Class")]
        public String Class { get; set; }

        [DisplayName("Group")]
        [Required(ErrorMessage = "Group is required")]
        public String MpName { get; set; }



       public static ProcessResult CreatePerfMonitor(PerfMonitor perfMonitor)
       {
           string MpName = perfMonitor.MpName;
           string counterName = perfMonitor.CounterName;
           string objectName = perfMonitor.ObjectName;
           string instanceName = perfMonitor.InstanceName;
           string allInstances = "false";
           // Frequency is in seconds for the performance provider, so 900 samples every 15
           // minutes; with two consecutive samples above the threshold, the monitor turns
           // unhealthy after about 30 minutes at the earliest.
           string frequency = "900";
           string threshold = perfMonitor.Threshold;
           string direction = "greater";
           string numberOfSamples = "2";
           string windowsLibrary = "Windows";
           string displayName = SiteGlobal.Prefix + counterName;
           ProcessResult pr = new ProcessResult();
           // The element name is '<pack>.<counter without special characters or spaces>.Monitor',
           // so adding the same counter twice to one pack yields the same name.
           string monitorName = MpName + "." + Core.RemoveSpecialCharacters(counterName).Replace(" ", "").Trim() + ".Monitor";
           using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);

           // String concatenation above accepts a null MpName, so this check is what stops a
           // missing group; the lookups below throw an index exception if the pack or class is not
           // found.
           if (MpName == null)
           {
               throw new System.Exception("  No group selected");
           }



           ManagementPack mp = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + MpName.Replace("'", "''") + "'"))[0];
           ManagementPackClass _class = mg.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = '" + MpName.Replace("'", "''") + ".Class'"))[0];

           // The alias under which the pack references Microsoft.Windows.Library is needed in the
           // $Target/Host/Property path; 'Windows' is used when no such reference exists.
           var windowsReferences = mp.References.Where(s => s.Value.Name == "Microsoft.Windows.Library");
           if (windowsReferences.Any())
           {
               windowsLibrary = windowsReferences.First().Key;
           }

           ManagementPackUnitMonitorType monitorType = mg.Monitoring.GetUnitMonitorTypes(new ManagementPackUnitMonitorTypeCriteria("Name = 'System.Performance.ConsecutiveSamplesThreshold'"))[0];

           ManagementPackUnitMonitor monitor = new ManagementPackUnitMonitor(mp, monitorName, ManagementPackAccessibility.Public);
           monitor.DisplayName = displayName;
           monitor.TypeID = monitorType;
           monitor.Target = _class;
           monitor.AlertSettings = new ManagementPackMonitorAlertSettings();
           monitor.AlertSettings.AlertOnState = Microsoft.EnterpriseManagement.Configuration.HealthState.Error;
           monitor.AlertSettings.AutoResolve = true;
           monitor.AlertSettings.AlertPriority = ManagementPackWorkflowPriority.Normal;
           monitor.AlertSettings.AlertSeverity = ManagementPackAlertSeverity.Error;
           // These context paths fill placeholders {0} to {4} of the alert message description
           // below, in the same order.
           monitor.AlertSettings.AlertParameter1 = "$Data/Context/ObjectName$";
           monitor.AlertSettings.AlertParameter2 = "$Data/Context/CounterName$";
           monitor.AlertSettings.AlertParameter3 = "$Data/Context/InstanceName$";
           monitor.AlertSettings.AlertParameter4 = "$Data/Context/SampleValue$";
           monitor.AlertSettings.AlertParameter5 = "$Data/Context/TimeSampled$";
           ManagementPackStringResource myresource = new ManagementPackStringResource(mp, monitorName + ".AlertMessage");
           myresource.DisplayName = displayName + " has breached a threshold";
           myresource.Description = "Object {0} Counter {1} Instance {2} Has a value {3} At time {4}";
           monitor.AlertSettings.AlertMessage = myresource;


           // Success maps to the monitor type's ConditionFalse state and Error to ConditionTrue,
           // so breaching the threshold sets Error; AlertOnState then raises an alert and
           // AutoResolve clears it on return to Success.
           ManagementPackUnitMonitorOperationalState stateGood = new ManagementPackUnitMonitorOperationalState(monitor, "Success");
           ManagementPackUnitMonitorOperationalState stateBad = new ManagementPackUnitMonitorOperationalState(monitor, "Error");

           stateGood.HealthState = Microsoft.EnterpriseManagement.Configuration.HealthState.Success;
           stateGood.MonitorTypeStateID = "ConditionFalse";

           stateBad.HealthState = Microsoft.EnterpriseManagement.Configuration.HealthState.Error;
           stateBad.MonitorTypeStateID = "ConditionTrue";

           monitor.OperationalStateCollection.Add(stateGood);
           monitor.OperationalStateCollection.Add(stateBad);

           // User text is XML-escaped before insertion, so a counter such as 'Reads & Writes'
           // becomes 'Reads &amp; Writes' and cannot break the configuration fragment.
           monitor.Configuration = string.Format(@"<ComputerName>$Target/Host/Property[Type=""{0}!Microsoft.Windows.Computer""]/NetworkName$</ComputerName>
                    <CounterName>{1}</CounterName>
                    <ObjectName>{2}</ObjectName>
                    <InstanceName>{3}</InstanceName>
                    <AllInstances>{4}</AllInstances>
                    <Frequency>{5}</Frequency>
                    <Threshold>{6}</Threshold>
                    <Direction>{7}</Direction>
                    <NumSamples>{8}</NumSamples>", windowsLibrary, System.Security.SecurityElement.Escape(counterName), System.Security.SecurityElement.Escape(objectName), System.Security.SecurityElement.Escape(instanceName), allInstances, frequency, System.Security.SecurityElement.Escape(threshold), direction, numberOfSamples);

           ManagementPackMonitorCriteria availabilityCriteria = new ManagementPackMonitorCriteria("Name='System.Health.AvailabilityState'");
           ManagementPackAggregateMonitor aggregateMonitor = (ManagementPackAggregateMonitor)mg.Monitoring.GetMonitors(availabilityCriteria)[0];
           // Parenting under the availability aggregate makes this monitor's state roll up into
           // the target's availability health.
           monitor.ParentMonitorID = aggregateMonitor;

           // Verify checks the pack with its new elements before AcceptChanges writes them to the
           // management group; a failure in either call throws, so success is never reported.
           mp.Verify();
           mp.AcceptChanges();

           pr.Message = "<strong>" + displayName + "</strong> performance monitor created successfully";
           pr.Successful = true;
           return pr;
       }
    }
}
