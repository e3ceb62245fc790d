/*
 * Builds an alert rule for a Windows event and saves it into an existing group pack. CreateRule
 * looks up the pack and its class by name and builds the rule name from the pack name plus the
 * source and event id, stripped to letters and digits. It attaches an event-log data source that
 * matches the event number and publisher, and a write action that raises an alert from a string
 * resource. It then verifies the pack and accepts its changes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security;
using System.Web;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

namespace SelfService.Models
{
    public class EventRule
    {
        [Required(ErrorMessage = "Event Source is required")]
        public string ApplicationName { get; set; }

        public string LogName { get; set; }

        [Required(ErrorMessage = "Event ID is required")]
        public string EventId { get; set; }

        public string Class { get; set; }

        [Required(ErrorMessage = "Group is required")]
        public string MpName { get; set; }

        /// <summary>
        /// Adds to the group pack a rule that raises an alert when the Windows event with this id
        /// and source is written to the log. Like its siblings, it targets "&lt;pack&gt;.Class".
        /// </summary>
        public static ProcessResult CreateRule(EventRule eventRule)
        {
            string mpName = eventRule.MpName;
            // Only null is refused here; an empty or unknown pack name instead fails at the lookup
            // below, where indexing the empty result with [0] throws.
            if (mpName == null)
            {
                throw new Exception("  No group selected");
            }
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            // Doubling single quotes keeps a name like O'Brien from ending the quoted string in
            // the criteria text.
            string escapedMpName = mpName.Replace("'", "''");
            string displayName = SiteGlobal.Prefix + eventRule.ApplicationName + " event " + eventRule.EventId;
            // Example: pack Grp, source "My App!" and id 1000 give "My App 1000", then
            // "MyApp1000", so the rule is named Grp.MyApp1000.Rule; the same source and id always
            // give the same name.
            string ruleName = mpName + "." + Core.RemoveSpecialCharacters(eventRule.ApplicationName + " " + eventRule.EventId).Replace(" ", "").Trim() + ".Rule";

            ManagementPack mp = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + escapedMpName + "'"))[0];
            ManagementPackRule rule = new ManagementPackRule(mp, ruleName);
            // The target is the group's own class, named as the pack name plus .Class, as
            // Group.CreateGroup creates it.
            rule.Target = mg.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = '" + escapedMpName + ".Class'"))[0];
            rule.Category = ManagementPackCategoryType.Alert;
            rule.DisplayName = displayName;

            ManagementPackDataSourceModule ds = new ManagementPackDataSourceModule(rule, "DS");
            // The ComputerName path points the provider at the computer that hosts the class
            // instance; its Windows alias has to be a reference of the pack, and CreateGroup adds
            // that reference.
            ds.TypeID = (ManagementPackDataSourceModuleType)mg.GetMonitoringModuleTypes("Microsoft.Windows.EventProvider")[0];
            // SecurityElement.Escape turns <, >, & and quotes into entities, so the user's values
            // stay text inside the XML; a null LogName falls back to Application.
            ds.Configuration = "<ComputerName>$Target/Host/Property[Type=\"Windows!Microsoft.Windows.Computer\"]/NetworkName$</ComputerName>" +
                "<LogName>" + SecurityElement.Escape(eventRule.LogName ?? "Application") + "</LogName>" +
                "<Expression><And>" +
                "<Expression><SimpleExpression><ValueExpression><XPathQuery Type=\"UnsignedInteger\">EventDisplayNumber</XPathQuery></ValueExpression>" +
                "<Operator>Equal</Operator><ValueExpression><Value Type=\"UnsignedInteger\">" + SecurityElement.Escape(eventRule.EventId) + "</Value></ValueExpression></SimpleExpression></Expression>" +
                "<Expression><SimpleExpression><ValueExpression><XPathQuery Type=\"String\">PublisherName</XPathQuery></ValueExpression>" +
                "<Operator>Equal</Operator><ValueExpression><Value Type=\"String\">" + SecurityElement.Escape(eventRule.ApplicationName) + "</Value></ValueExpression></SimpleExpression></Expression>" +
                "</And></Expression>";
            rule.DataSourceCollection.Add(ds);

            // This resource name must equal the one in the $MPElement reference of the alert
            // configuration below.
            ManagementPackStringResource alertMessage = new ManagementPackStringResource(mp, ruleName + ".AlertMessage");
            alertMessage.DisplayName = displayName;
            // {0}, {1} and {2} are filled from AlertParameter1 to AlertParameter3 below: the event
            // number, the logging computer and the event description.
            alertMessage.Description = "Event {0} from " + eventRule.ApplicationName + " on computer {1}: {2}";

            ManagementPackWriteActionModule alert = new ManagementPackWriteActionModule(rule, "Alert");
            alert.TypeID = (ManagementPackWriteActionModuleType)mg.GetMonitoringModuleTypes("System.Health.GenerateAlert")[0];
            alert.Configuration = "<Priority>1</Priority><Severity>2</Severity>" +
                "<AlertMessageId>$MPElement[Name=\"" + ruleName + ".AlertMessage\"]$</AlertMessageId>" +
                "<AlertParameters><AlertParameter1>$Data/EventDisplayNumber$</AlertParameter1>" +
                "<AlertParameter2>$Data/LoggingComputer$</AlertParameter2><AlertParameter3>$Data/EventDescription$</AlertParameter3></AlertParameters>";
            rule.WriteActionCollection.Add(alert);

            // Verify runs first, so an inconsistent rule is reported before AcceptChanges saves
            // the new rule and resource into the imported pack.
            mp.Verify();
            mp.AcceptChanges();

            ProcessResult result = new ProcessResult();
            // The display name is HTML-encoded because the message is rendered as markup.
            result.Message = "<strong>" + HttpUtility.HtmlEncode(displayName) + "</strong> event rule created successfully";
            result.Successful = true;
            return result;
        }
    }
}
