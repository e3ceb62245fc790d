// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// the one in-memory management group of the process, its data file loader and the criteria parser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Monitoring.MaintenanceSchedule;

namespace Microsoft.EnterpriseManagement
{
    internal static class Store
    {
        public const string DataVariable = "MANAGEMENT_GROUP_DATA";

        public static readonly object Sync = new object();

        public static List<ManagementPack> Packs;
        public static List<MonitoringObject> Objects;
        public static List<AgentManagedComputer> Agents;
        public static List<AgentPendingAction> PendingActions;
        public static List<MaintenanceSchedule> Schedules;

        public static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (Packs == null)
                {
                    Load();
                }
            }
        }

        // Accepted elements of the library packs and of the imported packs.
        public static IEnumerable<T> Elements<T>() where T : ManagementPackElement
        {
            return Packs.SelectMany(p => p.AcceptedElements()).OfType<T>();
        }

        public static ManagementPackClass FindClass(string name)
        {
            ManagementPackClass found = Elements<ManagementPackClass>().FirstOrDefault(c => SameName(c.Name, name));
            if (found == null)
            {
                throw new ArgumentException("The management group has no class named '" + name + "'");
            }
            return found;
        }

        public static MonitoringObject FindObject(Guid id)
        {
            return Objects.FirstOrDefault(o => o.Id == id);
        }

        public static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static void Load()
        {
            string path = Environment.GetEnvironmentVariable(DataVariable);
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("The environment variable " + DataVariable + " is not set; it must name the management group data file (stubs/ManagementGroup.xml).");
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The management group data file named by " + DataVariable + " does not exist: " + path, path);
            }
            XElement root = XDocument.Load(path).Root;
            Packs = new List<ManagementPack>();
            var bases = new List<KeyValuePair<ManagementPackClass, string>>();
            foreach (XElement p in root.Elements("ManagementPack"))
            {
                string packName = (string)p.Attribute("Name");
                var mp = new ManagementPack(packName, (string)p.Attribute("FriendlyName") ?? packName, null, null);
                foreach (XElement e in p.Elements())
                {
                    ManagementPackElement element = LoadElement(mp, e);
                    if (e.Attribute("Base") != null)
                    {
                        bases.Add(new KeyValuePair<ManagementPackClass, string>((ManagementPackClass)element, (string)e.Attribute("Base")));
                    }
                }
                Packs.Add(mp);
            }
            foreach (KeyValuePair<ManagementPackClass, string> pair in bases)
            {
                pair.Key.Base = Packs.SelectMany(mp => mp.Elements).OfType<ManagementPackClass>().FirstOrDefault(c => SameName(c.Name, pair.Value));
                if (pair.Key.Base == null)
                {
                    throw new InvalidDataException("Class " + pair.Key.Name + " has an unknown base class " + pair.Value);
                }
            }
            foreach (ManagementPack mp in Packs)
            {
                mp.Commit();
                mp.Imported = true;
                mp.Sealed = true;
            }
            Objects = root.Elements("Objects").Elements("Object").Select(o => new MonitoringObject
            {
                Id = new Guid((string)o.Attribute("Id")),
                Class = FindClass((string)o.Attribute("Class")),
                DisplayName = (string)o.Attribute("DisplayName"),
                Name = (string)o.Attribute("Name") ?? (string)o.Attribute("PrincipalName") ?? (string)o.Attribute("DisplayName"),
                Path = (string)o.Attribute("Path"),
                PrincipalName = (string)o.Attribute("PrincipalName")
            }).ToList();
            Agents = new List<AgentManagedComputer>();
            foreach (XElement a in root.Elements("Agents").Elements("Agent"))
            {
                string name = (string)a.Attribute("PrincipalName");
                MonitoringObject computer = Objects.FirstOrDefault(o => SameName(o.PrincipalName, name));
                if (computer == null)
                {
                    throw new InvalidDataException("Agent " + name + " has no computer object in " + path);
                }
                Agents.Add(new AgentManagedComputer(computer.Id, name));
            }
            PendingActions = root.Elements("PendingActions").Elements("PendingAction")
                .Select(a => new AgentPendingAction((string)a.Attribute("AgentName"))).ToList();
            Schedules = new List<MaintenanceSchedule>();
        }

        private static ManagementPackElement LoadElement(ManagementPack mp, XElement e)
        {
            string name = (string)e.Attribute("Name");
            ManagementPackElement element;
            switch (e.Name.LocalName)
            {
                case "Class":
                    element = new ManagementPackClass(mp, name, ManagementPackAccessibility.Public)
                    {
                        Abstract = (bool?)e.Attribute("Abstract") ?? false,
                        Singleton = (bool?)e.Attribute("Singleton") ?? false,
                        Hosted = (bool?)e.Attribute("Hosted") ?? false
                    };
                    break;
                case "UnitMonitorType":
                    var monitorType = new ManagementPackUnitMonitorType(mp, name);
                    foreach (string state in ((string)e.Attribute("States") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        monitorType.MonitorTypeStates.Add(state);
                    }
                    element = monitorType;
                    break;
                case "DataSourceModuleType":
                    element = new ManagementPackDataSourceModuleType(mp, name);
                    break;
                case "WriteActionModuleType":
                    element = new ManagementPackWriteActionModuleType(mp, name);
                    break;
                case "AggregateMonitor":
                    element = new ManagementPackAggregateMonitor(mp, name);
                    break;
                default:
                    throw new InvalidDataException("Unknown element <" + e.Name.LocalName + "> in management pack " + mp.Name);
            }
            if (e.Attribute("Id") != null)
            {
                element.Id = new Guid((string)e.Attribute("Id"));
            }
            element.DisplayName = (string)e.Attribute("DisplayName");
            return element;
        }
    }

    // One comparison "Property = 'literal'" or "Property LIKE 'pattern'" ('' stands for a quote).
    internal sealed class Criteria
    {
        /// <summary>
        /// Only one = or LIKE comparison on these properties parses; the SDK's criteria language
        /// also takes AND, OR and further operators, which throw ArgumentException in this stub.
        /// </summary>
        public static readonly string[] ElementProperties = { "Name" };
        public static readonly string[] ObjectProperties = { "Id", "PrincipalName" };

        private static readonly Regex Form = new Regex(@"^\s*([A-Za-z]\w*)\s*(=|\bLIKE\b)\s*'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);

        private readonly string value;
        private readonly Regex pattern;

        public Criteria(string text, params string[] properties)
        {
            if (text == null)
            {
                throw new ArgumentNullException("criteria");
            }
            Match m = Form.Match(text);
            if (!m.Success)
            {
                throw new ArgumentException("Malformed criteria: " + text);
            }
            Property = properties.FirstOrDefault(p => Store.SameName(p, m.Groups[1].Value));
            if (Property == null)
            {
                throw new ArgumentException("Unknown property '" + m.Groups[1].Value + "' in criteria: " + text);
            }
            value = m.Groups[3].Value.Replace("''", "'");
            Guid id;
            if (Property == "Id" && !Guid.TryParse(value, out id))
            {
                throw new ArgumentException("Id criteria needs a GUID: " + text);
            }
            if (m.Groups[2].Value != "=")
            {
                string regex = string.Concat(value.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString())));
                pattern = new Regex("^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
        }

        public string Property { get; private set; }

        public bool Matches(Func<string, string> getProperty)
        {
            string actual = getProperty(Property);
            if (actual == null)
            {
                return false;
            }
            if (pattern != null)
            {
                return pattern.IsMatch(actual);
            }
            if (Property == "Id")
            {
                Guid id;
                return Guid.TryParse(actual, out id) && id == new Guid(value);
            }
            return Store.SameName(actual, value);
        }
    }
}
