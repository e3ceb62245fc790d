/*
 * Creates or edits a group: a management pack holding a class that is discovered on chosen
 * computers and that the group's monitors and rules target. The caller supplies the
 * ManagementPack. When creating, CreateGroup adds library references, the class and a discovery,
 * then imports the pack. When editing, it rewrites only the configuration of the existing
 * discovery and accepts the change. DiscoveryConfiguration turns the computer names into a
 * display-name regular expression, and GetComputersFromDiscovery parses that same pattern back to
 * preselect members, so the naming of the class and discovery and the pattern format must stay in
 * step across these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace SelfService.Models
{
    /// <summary>
    /// A self-service group: a pack holding a class "&lt;pack&gt;.Class" hosted on the chosen
    /// Windows computers, which the monitors and rules of the group target.
    /// </summary>
    public class Group
    {
        public string GroupName { get; set; }

        /// <summary>
        /// Display names of the chosen computers; each becomes one alternative of the discovery
        /// pattern.
        /// </summary>
        public string[] ComputersForGroup { get; set; }
        public ManagementPack ManagementPack { get; set; }
        public string MpIdName { get; set; }

        public string MpName { get; set; }

        /// <summary>
        /// For a new group, fills the unsaved pack with its references, class and discovery and
        /// imports it; for an edit, puts the chosen computers into the pack's discovery.
        /// </summary>
        public static ProcessResult CreateGroup(Group group, bool edit)
        {
            // An empty selection is refused because it would give the pattern ^()$, which matches
            // only an empty display name.
            if (group.ComputersForGroup == null || group.ComputersForGroup.Length < 1)
            {
                throw new Exception("  Please Select Some Computers");
            }
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            ManagementPack mp = group.ManagementPack;
            string className = mp.Name + ".Class";
            if (edit)
            {
                // The discovery has to exist under the name <pack>.Discovery, as the create branch
                // names it; the class, references and discovery target stay as they were created.
                mp.GetDiscovery(mp.Name + ".Discovery").DataSource.Configuration = DiscoveryConfiguration(className, group.ComputersForGroup);
                mp.Verify();
                mp.AcceptChanges();
            }
            else
            {
                // Aliases as the monitors and rules of the group use them ("Windows" literally).
                string[,] references = {
                    { "System", "System.Library" }, { "Windows", "Microsoft.Windows.Library" },
                    { "Health", "System.Health.Library" }, { "Performance", "System.Performance.Library" },
                    { "SC", "Microsoft.SystemCenter.Library" } };
                // Each library pack is looked up by name and referenced under its alias; a library
                // missing from the management group makes the [0] index throw.
                for (int i = 0; i < references.GetLength(0); i++)
                {
                    ManagementPack library = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + references[i, 1] + "'"))[0];
                    mp.References.Add(references[i, 0], new ManagementPackReference(library));
                }

                ManagementPackClass groupClass = new ManagementPackClass(mp, className, ManagementPackAccessibility.Public);
                // Deriving from Microsoft.Windows.LocalApplication with Hosted set makes each
                // instance hosted by a Windows computer, which the $Target/Host$ paths in the
                // group's rules rely on.
                groupClass.Base = mg.EntityTypes.GetClasses(new ManagementPackClassCriteria("Name = 'Microsoft.Windows.LocalApplication'"))[0];
                groupClass.Hosted = true;
                groupClass.DisplayName = mp.DisplayName;

                ManagementPackDiscovery discovery = new ManagementPackDiscovery(mp, mp.Name + ".Discovery");
                discovery.DisplayName = mp.DisplayName + " Discovery";
                discovery.Category = ManagementPackCategoryType.Discovery;
                // The discovery runs against every Windows computer; the regular expression in its
                // configuration decides which of them get an instance.
                discovery.Target = mg.EntityTypes.GetClass(SystemMonitoringClass.WindowsComputer);
                ManagementPackDiscoveryClass discoveredClass = new ManagementPackDiscoveryClass();
                discoveredClass.TypeID = groupClass;
                discovery.DiscoveryClassCollection.Add(discoveredClass);

                ManagementPackDataSourceModule dataSource = new ManagementPackDataSourceModule(discovery, "DS");
                // This data mapper creates an instance only where its Expression holds, here the
                // display-name pattern.
                dataSource.TypeID = (ManagementPackDataSourceModuleType)mg.GetMonitoringModuleTypes("System.Discovery.FilteredClassSnapshotDataMapper")[0];
                dataSource.Configuration = DiscoveryConfiguration(className, group.ComputersForGroup);
                discovery.DataSource = dataSource;

                // Verifying before import reports missing references or malformed XML before the
                // pack reaches the management group.
                mp.Verify();
                mg.ManagementPacks.ImportManagementPack(mp);
            }

            ProcessResult result = new ProcessResult();
            result.Message = "<strong>" + System.Web.HttpUtility.HtmlEncode(group.MpName) + "</strong> group " + (edit ? "updated" : "created") + " successfully";
            result.Successful = true;
            return result;
        }

        /// <summary>
        /// Every computer as an item, selected where the group's discovery names it.
        /// </summary>
        public static List<SelectListItem> GetComputersFromDiscovery(string mpName, List<EnterpriseManagementObject> computers)
        {
            List<string> members = new List<string>();
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            // A null mpName is searched as an empty name and quotes are doubled; when no pack
            // matches, members stays empty and no item is selected.
            ManagementPack mp = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + (mpName ?? string.Empty).Replace("'", "''") + "'")).FirstOrDefault();
            if (mp != null)
            {
                string configuration = mp.GetDiscovery(mp.Name + ".Discovery").DataSource.Configuration;
                // Wrapping the fragment in a Configuration element gives it a single root for
                // XElement; First throws when there is no Pattern element, and Value returns the
                // pattern with XML escapes already undone.
                string pattern = XElement.Parse("<Configuration>" + configuration + "</Configuration>").Descendants("Pattern").First().Value;
                // Substring(2, Length - 4) drops the leading ^( and the trailing )$:
                // ^(web01|db\.x)$ gives web01|db\.x, then Regex.Unescape turns db\.x back into
                // db.x, and both names are lowercased.
                members = pattern.Substring(2, pattern.Length - 4).Split('|').Select(n => Regex.Unescape(n).ToLower()).ToList();
            }

            List<SelectListItem> items = new List<SelectListItem>();
            foreach (EnterpriseManagementObject computer in computers)
            {
                // Both sides are lowercased, so a member is found whatever its letter case.
                items.Add(new SelectListItem { Text = computer.DisplayName, Value = computer.DisplayName, Selected = members.Contains(computer.DisplayName.ToLower()) });
            }
            return items;
        }

        /// <summary>
        /// Discovers the group's class on each Windows computer whose display name is one of the
        /// chosen ones, matched by the pattern ^(name1|name2)$.
        /// </summary>
        private static string DiscoveryConfiguration(string className, string[] computers)
        {
            // Each name is regex-escaped so that dots and other metacharacters match literally:
            // web01 and db.x give ^(web01|db\.x)$.
            string pattern = "^(" + string.Join("|", computers.Select(c => Regex.Escape(c))) + ")$";
            // The pattern is XML-escaped as well because it sits in element text; IntervalSeconds
            // 3600 runs the discovery hourly, and the PrincipalName setting ties each instance to
            // its hosting computer.
            return "<IntervalSeconds>3600</IntervalSeconds><SyncTime></SyncTime>" +
                "<Expression><RegExExpression><ValueExpression><Value>$Target/Property[Type=\"System!System.Entity\"]/DisplayName$</Value></ValueExpression>" +
                "<Operator>MatchesRegularExpression</Operator><Pattern>" + System.Security.SecurityElement.Escape(pattern) + "</Pattern></RegExExpression></Expression>" +
                "<ClassId>$MPElement[Name=\"" + className + "\"]$</ClassId>" +
                "<InstanceSettings><Settings><Setting><Name>$MPElement[Name=\"Windows!Microsoft.Windows.Computer\"]/PrincipalName$</Name>" +
                "<Value>$Target/Property[Type=\"Windows!Microsoft.Windows.Computer\"]/PrincipalName$</Value></Setting></Settings></InstanceSettings>";
        }
    }
}
