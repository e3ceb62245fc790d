// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// the management group and its type, object, pack and monitoring lookups.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    // Every instance, whatever its server name, works on the one in-memory group of the process.
    public class ManagementGroup : IDisposable
    {
        public ManagementGroup(string serverName)
        {
            Store.EnsureLoaded();
            EntityTypes = new EntityTypeManagement();
            EntityObjects = new EntityObjectManagement();
            ManagementPacks = new ManagementPackManagement();
            Monitoring = new MonitoringManagement();
            Administration = new AgentAdministration();
        }

        public EntityTypeManagement EntityTypes { get; private set; }
        public EntityObjectManagement EntityObjects { get; private set; }
        public ManagementPackManagement ManagementPacks { get; private set; }
        public MonitoringManagement Monitoring { get; private set; }
        public AgentAdministration Administration { get; private set; }

        /// <summary>
        /// Empty in this stub because there is no connection; in the SDK, Dispose closes the
        /// connection to the management server.
        /// </summary>
        public void Dispose()
        {
        }

        public IList<ManagementPackModuleType> GetMonitoringModuleTypes(string name)
        {
            lock (Store.Sync)
            {
                return Store.Elements<ManagementPackModuleType>().Where(t => Store.SameName(t.Name, name)).ToList();
            }
        }

        public ReadOnlyCollection<MonitoringObject> GetMonitoringObjects(MonitoringObjectCriteria criteria)
        {
            lock (Store.Sync)
            {
                return Store.Objects.Where(o => o.Class.DerivesFrom(criteria.Class) && criteria.Expression.Matches(o.GetProperty)).ToList().AsReadOnly();
            }
        }

        public MonitoringObject GetMonitoringObject(Guid id)
        {
            lock (Store.Sync)
            {
                MonitoringObject found = Store.FindObject(id);
                if (found == null)
                {
                    throw new ArgumentException("There is no monitoring object with id " + id);
                }
                return found;
            }
        }
    }

    public class EntityTypeManagement
    {
        public ManagementPackClass GetClass(Guid id)
        {
            lock (Store.Sync)
            {
                ManagementPackClass found = Store.Elements<ManagementPackClass>().FirstOrDefault(c => c.Id == id);
                if (found == null)
                {
                    throw new ArgumentException("There is no class with id " + id);
                }
                return found;
            }
        }

        public ManagementPackClass GetClass(SystemMonitoringClass systemClass)
        {
            lock (Store.Sync)
            {
                // Any value other than WindowsComputer gives the Unix computer class in this stub,
                // unlike the SDK, which returns the class that each value names.
                return Store.FindClass(systemClass == SystemMonitoringClass.WindowsComputer ? "Microsoft.Windows.Computer" : "Microsoft.Unix.Computer");
            }
        }

        public ManagementPackClass GetClass(SystemClass systemClass)
        {
            lock (Store.Sync)
            {
                // The argument is ignored: every value gives System.Group in this stub, unlike the
                // SDK, which returns the class that the given value names.
                return Store.FindClass("System.Group");
            }
        }

        public IList<ManagementPackClass> GetClasses()
        {
            lock (Store.Sync)
            {
                return Store.Elements<ManagementPackClass>().ToList();
            }
        }

        public IList<ManagementPackClass> GetClasses(ManagementPackClassCriteria criteria)
        {
            lock (Store.Sync)
            {
                // Whatever property the criteria names is compared with the class name here, so
                // criteria on other class properties do not filter as they do in the SDK.
                return Store.Elements<ManagementPackClass>().Where(c => criteria.Expression.Matches(_ => c.Name)).ToList();
            }
        }
    }

    public class EntityObjectManagement
    {
        // Objects of the class or of a class derived from it.
        public IObjectReader<T> GetObjectReader<T>(ManagementPackClass managementPackClass, ObjectQueryOptions options) where T : EnterpriseManagementObject
        {
            lock (Store.Sync)
            {
                IEnumerable<MonitoringObject> found = Store.Objects.Where(o => o.Class.DerivesFrom(managementPackClass));
                return new ObjectReader<T>((options ?? ObjectQueryOptions.Default).Apply(found).OfType<T>().ToList());
            }
        }

        public IObjectReader<T> GetObjectReader<T>(MonitoringObjectGenericCriteria criteria, ObjectQueryOptions options) where T : EnterpriseManagementObject
        {
            lock (Store.Sync)
            {
                IEnumerable<MonitoringObject> found = Store.Objects.Where(o => criteria.Expression.Matches(o.GetProperty));
                return new ObjectReader<T>((options ?? ObjectQueryOptions.Default).Apply(found).OfType<T>().ToList());
            }
        }
    }

    public class ManagementPackManagement
    {
        // Returns the stored state of each pack found: changes not yet accepted are dropped.
        public IList<ManagementPack> GetManagementPacks(ManagementPackCriteria criteria)
        {
            lock (Store.Sync)
            {
                List<ManagementPack> found = Store.Packs.Where(p => criteria.Expression.Matches(name => name == "Name" ? p.Name : p.FriendlyName)).ToList();
                found.ForEach(p => p.Revert());
                return found;
            }
        }

        public void ImportManagementPack(ManagementPack mp)
        {
            lock (Store.Sync)
            {
                if (mp.Imported || Store.Packs.Any(p => Store.SameName(p.Name, mp.Name)))
                {
                    throw new ManagementPackException("A management pack named '" + mp.Name + "' is already imported");
                }
                mp.Verify();
                mp.Imported = true;
                mp.Commit();
                Store.Packs.Add(mp);
            }
        }
    }

    public class MonitoringManagement
    {
        public IList<ManagementPackUnitMonitorType> GetUnitMonitorTypes(ManagementPackUnitMonitorTypeCriteria criteria)
        {
            lock (Store.Sync)
            {
                return Store.Elements<ManagementPackUnitMonitorType>().Where(t => criteria.Expression.Matches(_ => t.Name)).ToList();
            }
        }

        public IList<ManagementPackMonitor> GetMonitors(ManagementPackMonitorCriteria criteria)
        {
            lock (Store.Sync)
            {
                return Store.Elements<ManagementPackMonitor>().Where(m => criteria.Expression.Matches(_ => m.Name)).ToList();
            }
        }
    }
}
