/*
 * Adds a performance collection rule to an existing management pack named by the Group field and
 * commits it. CreatePerfRule targets the class '<pack>.Class' and reads the counter with the
 * System.Performance.OptimizedDataProvider data source. It stores the samples through the
 * Microsoft.SystemCenter.CollectPerformanceData write action. Counter, object, instance and group
 * come from the model; frequency, tolerance and sample separation are fixed in code.
 */
using System;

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
    public class PerfRule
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

        public String Tolerance { get; set; }
        public String ToleranceType { get; set; }

        [DisplayName("Maximum Sample Separation")]
        public String MaximumSampleSeparation { get; set; }

        [DisplayName("Target Class")]
        public String Class { get; set; }

        [DisplayName("Group")]
        [Required(ErrorMessage = "Group is required")]
        public String MpName { get; set; }

        public static ProcessResult CreatePerfRule(PerfRule perfRule)
        {
            string MpName = perfRule.MpName;
            string counterName = perfRule.CounterName;
            string objectName = perfRule.ObjectName;
            string instanceName = perfRule.InstanceName;
            string allInstances = "false";
            string frequency = "900";
            // With a tolerance of 0 of type Absolute, any change in value counts, and a
            // MaximumSampleSeparation of 1 lets no sample be skipped, so with frequency 900 a
            // value is collected every 900 seconds.
            string tolerance = "0";
            string toleranceType = "Absolute";
            string MaximumSampleSeparation = "1"; 

            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            string displayName = SiteGlobal.Prefix + "collect " + counterName;
            ProcessResult pr = new ProcessResult();
            // The rule name follows '<pack>.<cleaned counter>.Rule', distinct from the '.Monitor'
            // name used for the same counter, so both can coexist in one pack.
            string ruleName = MpName + "." + Core.RemoveSpecialCharacters(counterName).Replace(" ", "").Trim() + ".Rule";

            if (MpName == null)
            {
                throw new System.Exception("  No group selected");
            }
            
            // The [0] lookups throw an index exception when no pack or '<pack>.Class' class
            // matches.
            ManagementPack mp = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + MpName.Replace("'", "''") + "'"))[0];
            ManagementPackRule pRule = new ManagementPackRule(mp, ruleName);
            pRule.Target = mg.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = '" + MpName.Replace("'", "''") + ".Class'"))[0];
            // The PerformanceCollection category marks this as a collection rule rather than an
            // alerting one.
            pRule.Category = ManagementPackCategoryType.PerformanceCollection;
            pRule.DisplayName = displayName;


            // 'DS' and 'WriteToDB' are module IDs local to this rule, so every rule can reuse
            // them.
            ManagementPackDataSourceModule DS = new ManagementPackDataSourceModule(pRule, "DS");
            DS.TypeID = (ManagementPackDataSourceModuleType)mg.GetMonitoringModuleTypes("System.Performance.OptimizedDataProvider")[0];
            // The alias 'Windows' is written literally here, so the pack must reference
            // Microsoft.Windows.Library under that alias for Verify to pass; user fields are
            // XML-escaped.
            DS.Configuration = "<ComputerName>$Target/Host/Property[Type=\"Windows!Microsoft.Windows.Computer\"]/NetworkName$</ComputerName>" +
                                "<CounterName>" + System.Security.SecurityElement.Escape(counterName) + "</CounterName>" +
                                "<ObjectName>" + System.Security.SecurityElement.Escape(objectName) + "</ObjectName>" +
                                "<InstanceName>" + System.Security.SecurityElement.Escape(instanceName) + "</InstanceName>" +
                                "<AllInstances>" + allInstances + "</AllInstances>" +
                                "<Frequency>" + frequency + "</Frequency>" +
                                "<Tolerance>" + tolerance + "</Tolerance>" +
                                "<ToleranceType>" + toleranceType + "</ToleranceType>" +
                                "<MaximumSampleSeparation>" + MaximumSampleSeparation + "</MaximumSampleSeparation>";
            pRule.DataSourceCollection.Add(DS);


            ManagementPackWriteActionModule CollectToDatabase = new ManagementPackWriteActionModule(pRule, "WriteToDB");
            CollectToDatabase.TypeID = (ManagementPackWriteActionModuleType)mg.GetMonitoringModuleTypes("Microsoft.SystemCenter.CollectPerformanceData")[0];

            pRule.WriteActionCollection.Add(CollectToDatabase);
            // Verify runs before AcceptChanges, so an invalid rule throws before anything is
            // committed to the management group.
            mp.Verify();
            mp.AcceptChanges();
            

            pr.Message = "<strong>" + displayName + "</strong> event monitor created successfully";
            pr.Successful = true;
            return pr;
        }
    }
}
