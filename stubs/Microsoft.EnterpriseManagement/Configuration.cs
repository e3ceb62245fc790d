// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// management packs, their elements, pending changes and verification.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Configuration.IO;

namespace Microsoft.EnterpriseManagement.Configuration.IO
{
    /// <summary>
    /// Empty here; the SDK's file store holds the directories from which referenced packs are
    /// loaded.
    /// </summary>
    public class ManagementPackFileStore
    {
    }
}

// Named by the portal's using directives; nothing in it is called. A namespace needs a type
// to exist in the compiled assembly.
namespace Microsoft.EnterpriseManagement.Subscriptions
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.EnterpriseManagement.Configuration
{
    public enum ManagementPackAccessibility { Public }
    public enum HealthState { Success, Error }
    public enum ManagementPackWorkflowPriority { Normal }
    public enum ManagementPackAlertSeverity { Error }
    public enum ManagementPackCategoryType { Discovery, Alert, PerformanceCollection }
    public enum SystemMonitoringClass { WindowsComputer, UnixComputer }
    public enum SystemClass { Group }

    public class ManagementPackException : Exception
    {
        public ManagementPackException(string message) : base(message) { }
    }

    public class ManagementPackCriteria
    {
        public ManagementPackCriteria(string criteria)
        {
            Expression = new Criteria(criteria, "Name", "FriendlyName");
        }

        internal Criteria Expression { get; private set; }
    }

    public class ManagementPackClassCriteria
    {
        public ManagementPackClassCriteria(string criteria)
        {
            Expression = new Criteria(criteria, Criteria.ElementProperties);
        }

        internal Criteria Expression { get; private set; }
    }

    public class ManagementPackUnitMonitorTypeCriteria
    {
        public ManagementPackUnitMonitorTypeCriteria(string criteria)
        {
            Expression = new Criteria(criteria, Criteria.ElementProperties);
        }

        internal Criteria Expression { get; private set; }
    }

    public class ManagementPackMonitorCriteria
    {
        public ManagementPackMonitorCriteria(string criteria)
        {
            Expression = new Criteria(criteria, Criteria.ElementProperties);
        }

        internal Criteria Expression { get; private set; }
    }

    public class ManagementPackReference
    {
        public ManagementPackReference(ManagementPack pack)
        {
            if (pack == null)
            {
                throw new ArgumentNullException("pack");
            }
            // Only the name is kept here, whereas the SDK's reference also records the referenced
            // pack's version and key token.
            Name = pack.Name;
        }

        public string Name { get; private set; }
    }

    public class ManagementPack
    {
        private static readonly Regex AliasPattern = new Regex(@"[""\[=]([A-Za-z][\w.]*)!");

        private List<ManagementPackElement> elements = new List<ManagementPackElement>();
        private List<ManagementPackElement> savedElements = new List<ManagementPackElement>();
        private Dictionary<string, ManagementPackReference> savedReferences = new Dictionary<string, ManagementPackReference>();

        /// <summary>
        /// The version and store arguments are ignored and the pack has no Version property, unlike
        /// the SDK's ManagementPack, which keeps its version.
        /// </summary>
        public ManagementPack(string name, string friendlyName, Version version, ManagementPackFileStore store)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A management pack needs a name", "name");
            }
            Name = name;
            FriendlyName = friendlyName;
            DisplayName = friendlyName;
            References = new Dictionary<string, ManagementPackReference>();
        }

        public string Name { get; private set; }
        public string FriendlyName { get; private set; }
        public string DisplayName { get; set; }
        public IDictionary<string, ManagementPackReference> References { get; private set; }
        internal bool Imported { get; set; }
        internal bool Sealed { get; set; }

        internal IEnumerable<ManagementPackElement> Elements => elements;

        public ManagementPackDiscovery GetDiscovery(string name)
        {
            ManagementPackDiscovery found = elements.OfType<ManagementPackDiscovery>().FirstOrDefault(d => Store.SameName(d.Name, name));
            if (found == null)
            {
                throw new ManagementPackException("Management pack '" + Name + "' has no discovery named '" + name + "'");
            }
            return found;
        }

        /// <summary>
        /// Here Verify checks only unique element names, uses of other packs' elements, well-formed
        /// configuration and declared aliases; the SDK also validates each module configuration
        /// against its module type's schema, so a pack that passes here can still fail there.
        /// </summary>
        public void Verify()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementPackElement element in elements)
            {
                if (!names.Add(element.Name))
                {
                    throw Fail("the element name '" + element.Name + "' is used more than once");
                }
                element.Verify(this);
            }
        }

        // Saves the pending changes of an imported pack, after verifying them.
        public void AcceptChanges()
        {
            lock (Store.Sync)
            {
                if (!Imported)
                {
                    throw new ManagementPackException("Management pack '" + Name + "' has not been imported, so it has no changes to accept");
                }
                Verify();
                Commit();
            }
        }

        internal IEnumerable<ManagementPackElement> AcceptedElements()
        {
            return elements.Where(e => e.Accepted);
        }

        internal void Add(ManagementPackElement element)
        {
            if (Sealed)
            {
                throw new ManagementPackException("Management pack '" + Name + "' is sealed; no element can be added to it");
            }
            elements.Add(element);
        }

        // Makes the current elements and references the stored state.
        internal void Commit()
        {
            foreach (ManagementPackElement element in elements)
            {
                element.Accepted = true;
            }
            savedElements = elements.Select(e => e.Copy()).ToList();
            savedReferences = new Dictionary<string, ManagementPackReference>(References);
        }

        // Drops every change made since the last Commit.
        internal void Revert()
        {
            if (!Sealed)
            {
                elements = savedElements.Select(e => e.Copy()).ToList();
                References = new Dictionary<string, ManagementPackReference>(savedReferences);
            }
        }

        internal ManagementPackException Fail(string problem)
        {
            return new ManagementPackException("Verification of management pack '" + Name + "' failed: " + problem + ".");
        }

        // An element this pack uses must be in this pack or in a pack it references.
        internal void CheckUse(ManagementPackElement user, ManagementPackElement used, string role, bool required)
        {
            if (used == null)
            {
                if (required)
                {
                    throw Fail(user.Name + " has no " + role);
                }
                return;
            }
            ManagementPack owner = used.GetManagementPack();
            if (owner == this || Store.SameName(owner.Name, Name))
            {
                return;
            }
            if (!References.Values.Any(r => r != null && Store.SameName(r.Name, owner.Name)))
            {
                throw Fail(user.Name + " uses " + used.Name + " (" + role + ") of management pack '" + owner.Name + "', which this pack does not reference");
            }
        }

        internal void CheckModule(ManagementPackElement user, string moduleName, ManagementPackModuleType type, string configuration)
        {
            CheckUse(user, type, "TypeID of module " + moduleName, true);
            CheckConfiguration(user, configuration);
        }

        internal void CheckConfiguration(ManagementPackElement user, string configuration)
        {
            if (string.IsNullOrEmpty(configuration))
            {
                return;
            }
            try
            {
                XElement.Parse("<Configuration>" + configuration + "</Configuration>");
            }
            catch (XmlException ex)
            {
                throw Fail("the configuration of " + user.Name + " is not well-formed XML (" + ex.Message + ")");
            }
            CheckAliases(user, configuration);
        }

        internal void CheckAliases(ManagementPackElement user, string text)
        {
            if (text == null)
            {
                return;
            }
            foreach (Match m in AliasPattern.Matches(text))
            {
                if (!References.ContainsKey(m.Groups[1].Value))
                {
                    throw Fail(user.Name + " uses the alias '" + m.Groups[1].Value + "', which is not a reference of this pack");
                }
            }
        }
    }

    public abstract class ManagementPackElement
    {
        private readonly ManagementPack pack;

        internal ManagementPackElement(ManagementPack mp, string name)
        {
            if (mp == null)
            {
                throw new ArgumentNullException("mp");
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("An element needs a name", "name");
            }
            pack = mp;
            Name = name;
            Id = Guid.NewGuid();
            mp.Add(this);
        }

        public Guid Id { get; internal set; }
        public string Name { get; private set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        internal bool Accepted { get; set; }

        public ManagementPack GetManagementPack()
        {
            return pack;
        }

        // As in the SDK, an element shows as its Name.
        public override string ToString()
        {
            return Name;
        }

        internal virtual void Verify(ManagementPack mp) { }

        internal virtual ManagementPackElement Copy()
        {
            return (ManagementPackElement)MemberwiseClone();
        }
    }

    public class ManagementPackClass : ManagementPackElement
    {
        /// <summary>
        /// The access argument is ignored and the class has no Accessibility, unlike the SDK's
        /// class.
        /// </summary>
        public ManagementPackClass(ManagementPack mp, string name, ManagementPackAccessibility access) : base(mp, name) { }

        public bool Abstract { get; set; }
        public bool Singleton { get; set; }
        public bool Hosted { get; set; }
        public ManagementPackClass Base { get; set; }

        internal bool DerivesFrom(ManagementPackClass other)
        {
            for (ManagementPackClass c = this; c != null; c = c.Base)
            {
                if (c.Id == other.Id)
                {
                    return true;
                }
            }
            return false;
        }

        internal override void Verify(ManagementPack mp)
        {
            mp.CheckUse(this, Base, "Base", false);
        }
    }

    public class ManagementPackStringResource : ManagementPackElement
    {
        public ManagementPackStringResource(ManagementPack mp, string name) : base(mp, name) { }
    }

    public class ManagementPackModuleType : ManagementPackElement
    {
        internal ManagementPackModuleType(ManagementPack mp, string name) : base(mp, name) { }
    }

    public class ManagementPackDataSourceModuleType : ManagementPackModuleType
    {
        internal ManagementPackDataSourceModuleType(ManagementPack mp, string name) : base(mp, name) { }
    }

    public class ManagementPackWriteActionModuleType : ManagementPackModuleType
    {
        internal ManagementPackWriteActionModuleType(ManagementPack mp, string name) : base(mp, name) { }
    }

    public class ManagementPackUnitMonitorType : ManagementPackElement
    {
        internal ManagementPackUnitMonitorType(ManagementPack mp, string name) : base(mp, name)
        {
            MonitorTypeStates = new List<string>();
        }

        // The state ids that operational states of monitors of this type may name.
        public IList<string> MonitorTypeStates { get; private set; }
    }

    public class ManagementPackDataSourceModule
    {
        public ManagementPackDataSourceModule(ManagementPackElement parent, string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public ManagementPackDataSourceModuleType TypeID { get; set; }
        public string Configuration { get; set; }

        internal ManagementPackDataSourceModule Copy()
        {
            return (ManagementPackDataSourceModule)MemberwiseClone();
        }
    }

    public class ManagementPackWriteActionModule
    {
        public ManagementPackWriteActionModule(ManagementPackElement parent, string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public ManagementPackWriteActionModuleType TypeID { get; set; }
        public string Configuration { get; set; }

        internal ManagementPackWriteActionModule Copy()
        {
            return (ManagementPackWriteActionModule)MemberwiseClone();
        }
    }

    public class ManagementPackDiscoveryClass
    {
        public ManagementPackClass TypeID { get; set; }
    }

    public class ManagementPackDiscovery : ManagementPackElement
    {
        public ManagementPackDiscovery(ManagementPack mp, string name) : base(mp, name)
        {
            DiscoveryClassCollection = new List<ManagementPackDiscoveryClass>();
        }

        public ManagementPackClass Target { get; set; }
        public ManagementPackCategoryType Category { get; set; }
        public ManagementPackDataSourceModule DataSource { get; set; }
        public IList<ManagementPackDiscoveryClass> DiscoveryClassCollection { get; private set; }

        internal override void Verify(ManagementPack mp)
        {
            mp.CheckUse(this, Target, "Target", true);
            if (DataSource == null)
            {
                throw mp.Fail(Name + " has no DataSource");
            }
            mp.CheckModule(this, DataSource.Name, DataSource.TypeID, DataSource.Configuration);
            foreach (ManagementPackDiscoveryClass discovered in DiscoveryClassCollection)
            {
                mp.CheckUse(this, discovered.TypeID, "discovery class", true);
            }
        }

        internal override ManagementPackElement Copy()
        {
            var copy = (ManagementPackDiscovery)base.Copy();
            copy.DataSource = DataSource == null ? null : DataSource.Copy();
            copy.DiscoveryClassCollection = DiscoveryClassCollection.Select(d => new ManagementPackDiscoveryClass { TypeID = d.TypeID }).ToList();
            return copy;
        }
    }

    public class ManagementPackRule : ManagementPackElement
    {
        public ManagementPackRule(ManagementPack mp, string name) : base(mp, name)
        {
            DataSourceCollection = new List<ManagementPackDataSourceModule>();
            WriteActionCollection = new List<ManagementPackWriteActionModule>();
        }

        public ManagementPackClass Target { get; set; }
        public ManagementPackCategoryType Category { get; set; }
        public IList<ManagementPackDataSourceModule> DataSourceCollection { get; private set; }
        public IList<ManagementPackWriteActionModule> WriteActionCollection { get; private set; }

        internal override void Verify(ManagementPack mp)
        {
            mp.CheckUse(this, Target, "Target", true);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementPackDataSourceModule module in DataSourceCollection)
            {
                if (!names.Add(module.Name))
                {
                    throw mp.Fail(Name + " has more than one module named '" + module.Name + "'");
                }
                mp.CheckModule(this, module.Name, module.TypeID, module.Configuration);
            }
            foreach (ManagementPackWriteActionModule module in WriteActionCollection)
            {
                if (!names.Add(module.Name))
                {
                    throw mp.Fail(Name + " has more than one module named '" + module.Name + "'");
                }
                mp.CheckModule(this, module.Name, module.TypeID, module.Configuration);
            }
        }

        internal override ManagementPackElement Copy()
        {
            var copy = (ManagementPackRule)base.Copy();
            copy.DataSourceCollection = DataSourceCollection.Select(m => m.Copy()).ToList();
            copy.WriteActionCollection = WriteActionCollection.Select(m => m.Copy()).ToList();
            return copy;
        }
    }

    public class ManagementPackMonitor : ManagementPackElement
    {
        internal ManagementPackMonitor(ManagementPack mp, string name) : base(mp, name) { }

        public ManagementPackClass Target { get; set; }
    }

    public class ManagementPackAggregateMonitor : ManagementPackMonitor
    {
        internal ManagementPackAggregateMonitor(ManagementPack mp, string name) : base(mp, name) { }
    }

    public class ManagementPackMonitorAlertSettings
    {
        public HealthState AlertOnState { get; set; }
        public bool AutoResolve { get; set; }
        public ManagementPackWorkflowPriority AlertPriority { get; set; }
        public ManagementPackAlertSeverity AlertSeverity { get; set; }
        public string AlertParameter1 { get; set; }
        public string AlertParameter2 { get; set; }
        public string AlertParameter3 { get; set; }
        public string AlertParameter4 { get; set; }
        public string AlertParameter5 { get; set; }
        public ManagementPackStringResource AlertMessage { get; set; }

        internal ManagementPackMonitorAlertSettings Copy()
        {
            return (ManagementPackMonitorAlertSettings)MemberwiseClone();
        }
    }

    public class ManagementPackUnitMonitorOperationalState
    {
        public ManagementPackUnitMonitorOperationalState(ManagementPackUnitMonitor monitor, string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }
        public HealthState HealthState { get; set; }
        public string MonitorTypeStateID { get; set; }

        internal ManagementPackUnitMonitorOperationalState Copy()
        {
            return (ManagementPackUnitMonitorOperationalState)MemberwiseClone();
        }
    }

    public class ManagementPackUnitMonitor : ManagementPackMonitor
    {
        public ManagementPackUnitMonitor(ManagementPack mp, string name, ManagementPackAccessibility access) : base(mp, name)
        {
            OperationalStateCollection = new List<ManagementPackUnitMonitorOperationalState>();
        }

        public ManagementPackUnitMonitorType TypeID { get; set; }
        public ManagementPackMonitorAlertSettings AlertSettings { get; set; }
        public IList<ManagementPackUnitMonitorOperationalState> OperationalStateCollection { get; private set; }
        public string Configuration { get; set; }
        public ManagementPackMonitor ParentMonitorID { get; set; }

        internal override void Verify(ManagementPack mp)
        {
            mp.CheckUse(this, Target, "Target", true);
            mp.CheckUse(this, TypeID, "TypeID", true);
            mp.CheckUse(this, ParentMonitorID, "ParentMonitorID", false);
            if (AlertSettings != null)
            {
                mp.CheckUse(this, AlertSettings.AlertMessage, "AlertMessage", false);
                foreach (string parameter in new[] { AlertSettings.AlertParameter1, AlertSettings.AlertParameter2, AlertSettings.AlertParameter3, AlertSettings.AlertParameter4, AlertSettings.AlertParameter5 })
                {
                    mp.CheckAliases(this, parameter);
                }
            }
            var stateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementPackUnitMonitorOperationalState state in OperationalStateCollection)
            {
                if (!stateNames.Add(state.Name))
                {
                    throw mp.Fail(Name + " has more than one operational state named '" + state.Name + "'");
                }
                if (!TypeID.MonitorTypeStates.Contains(state.MonitorTypeStateID))
                {
                    throw mp.Fail("operational state '" + state.Name + "' of " + Name + " names MonitorTypeStateID '" + state.MonitorTypeStateID + "', which monitor type " + TypeID.Name + " does not define");
                }
            }
            mp.CheckConfiguration(this, Configuration);
        }

        internal override ManagementPackElement Copy()
        {
            var copy = (ManagementPackUnitMonitor)base.Copy();
            copy.AlertSettings = AlertSettings == null ? null : AlertSettings.Copy();
            copy.OperationalStateCollection = OperationalStateCollection.Select(s => s.Copy()).ToList();
            return copy;
        }
    }
}
