/*
 * Reads computers, groups, classes and class instances from the management server for the portal's
 * lists, and resolves one computer by principal name. Each query names a class, asks through
 * ObjectQueryOptions for all properties, and copies the reader into a List before the method
 * returns. The comma-separated SiteGlobal.MSServers names are left out of the Windows computer
 * list and out of the lookup result. The methods share no state beyond the two SiteGlobal
 * settings.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web;

namespace SelfService.Models
{
    /// <summary>
    /// Builds lists of monitored objects for the portal; every method opens its own ManagementGroup
    /// connection to SiteGlobal.MSServer and disposes it on return, but for GetComputerObject,
    /// whose callers set the maintenance mode of the computer it returns through that connection.
    /// </summary>
    public class ScomObjects
    {
        /// <summary>
        /// Display text for one class instance, built by GetClassObjects either as the display name
        /// alone or as "DisplayName | Path"; objguid holds the instance Id as a Guid string.
        /// </summary>
        public string objname { get; set; }
        public string objguid { get; set; }
        public static List<EnterpriseManagementObject> GetWindowsComputers()
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            ManagementPackClass Windowsclass = mg.EntityTypes.GetClass(SystemMonitoringClass.WindowsComputer);
            List<EnterpriseManagementObject> objects = new List<EnterpriseManagementObject>();
            ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
            EnterpriseManagementObjectGenericProperty generic = new EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName.DisplayName);
            // The server sorts the results through the query options, and the later RemoveAll
            // keeps the order of what is left, so the list stays in display-name order.
            options.AddSortProperty(generic, SortingOrder.Ascending);
            IObjectReader<EnterpriseManagementObject> reader = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(Windowsclass, options);
            objects.AddRange(reader);
            // Each entry is compared as it stands after the split, case-insensitively through
            // ToLower. With MSServers "MS01,MS02", a computer named "ms01" is dropped, while
            // "ms01.local" stays because only whole names match.
            string[] servers = SiteGlobal.MSServers.Split(',');
            foreach (string oneServer in servers)
            {
                objects.RemoveAll(x => x.DisplayName.ToLower() == oneServer.ToLower());
            }
            return objects;
        }
        /// <summary>
        /// Runs the same sorted query as GetWindowsComputers against the Unix computer class, but
        /// does not remove the management-server names.
        /// </summary>
        public static List<EnterpriseManagementObject> GetUnixComputers()
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            ManagementPackClass Unixclass = mg.EntityTypes.GetClass(SystemMonitoringClass.UnixComputer);
            List<EnterpriseManagementObject> objects = new List<EnterpriseManagementObject>();
            ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
            EnterpriseManagementObjectGenericProperty generic = new EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName.DisplayName);
            options.AddSortProperty(generic, SortingOrder.Ascending);
            IObjectReader<EnterpriseManagementObject> reader = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(Unixclass, options);
            objects.AddRange(reader);
            return objects;
        }
        /// <summary>
        /// Groups are sorted in memory with OrderBy after reading rather than through a sort
        /// property, so the order follows the default string comparer.
        /// </summary>
        public static List<EnterpriseManagementObject> GetGroups()
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            ManagementPackClass GroupClass = mg.EntityTypes.GetClass(SystemClass.Group);
            List<EnterpriseManagementObject> objects = new List<EnterpriseManagementObject>();
            ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
            IObjectReader<EnterpriseManagementObject> reader = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(GroupClass, options);
            objects.AddRange(reader);
            return objects.OrderBy(o => o.DisplayName).ToList();
        }
        /// <summary>
        /// Returns every class definition known to the management group, sorted by display name,
        /// with none of the filtering that TargetClasses.GetTargetClasses applies.
        /// </summary>
        public static List<ManagementPackClass> GetClasses()
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            var classes = mg.EntityTypes.GetClasses();
            return classes.OrderBy(o => o.DisplayName).ToList();
        }
        public static List<ScomObjects> GetClassObjects(string currentClassId)
        {
            List<ScomObjects> classObjects = new List<ScomObjects>();
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            // currentClassId must be Guid text. new Guid throws FormatException on other text and
            // ArgumentNullException on null, before any object query runs.
            ManagementPackClass currentClass = mg.EntityTypes.GetClass(new Guid(currentClassId));


            List<EnterpriseManagementObject> objects = new List<EnterpriseManagementObject>();
            ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
            EnterpriseManagementObjectGenericProperty generic = new EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName.DisplayName);
            options.AddSortProperty(generic, SortingOrder.Ascending);
            IObjectReader<EnterpriseManagementObject> reader = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(currentClass, options);
            objects.AddRange(reader);
            foreach (EnterpriseManagementObject ob in objects)
            {
                string displayname;
                // Path tells instances with the same display name apart. An instance "C:" hosted
                // on "srv01" becomes "C: | srv01", and one with no path keeps just "C:".
                if (ob.Path != null)
                {
                    displayname = ob.DisplayName + " | " + ob.Path;
                }
                else
                {
                    displayname = ob.DisplayName;
                }
                classObjects.Add(new ScomObjects()
                {

                    objname = displayname,
                    objguid = ob.Id.ToString()
                });
            }

            return classObjects;
        }
        /// <summary>
        /// Looks the name up as PrincipalName in both the Windows and the Unix computer classes,
        /// then returns the first match left after management servers are dropped. Windows matches
        /// are added first, so they win when both classes match.
        /// </summary>
        public static MonitoringObject GetComputerObject(string serverName)
        {
            ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            ManagementPackClass Windowsclass = mg.EntityTypes.GetClass(SystemMonitoringClass.WindowsComputer);
            ManagementPackClass Unixclass = mg.EntityTypes.GetClass(SystemMonitoringClass.UnixComputer);
            // Single quotes are doubled so the name stays a single literal: "a'b" gives
            // PrincipalName = 'a''b'. A null name is sent as ''.
            string criteriaXml = "PrincipalName = '" + (serverName ?? string.Empty).Replace("'", "''") + "'";
            ReadOnlyCollection<MonitoringObject> objects = mg.GetMonitoringObjects(new MonitoringObjectCriteria(criteriaXml, Windowsclass));
            ReadOnlyCollection<MonitoringObject> Unixobjects = mg.GetMonitoringObjects(new MonitoringObjectCriteria(criteriaXml, Unixclass));
            List<MonitoringObject> monitoringObjects = new List<MonitoringObject>();
            foreach(MonitoringObject ob in objects)
            {
                monitoringObjects.Add(ob);
            }

            foreach (MonitoringObject ob in Unixobjects)
            {
                monitoringObjects.Add(ob);
            }
            // Because management servers are removed here, asking for one of them ends in the
            // not-found exception below, as if it were not monitored.
            string[] servers = SiteGlobal.MSServers.Split(',');
            foreach (string oneServer in servers)
            {
                monitoringObjects.RemoveAll(x => x.DisplayName.ToLower() == oneServer.ToLower());
            }
            // Disposing before the throw releases a connection the caller will never receive.
            if (monitoringObjects.Count< 1)
            {
                mg.Dispose();
                throw new Exception(" Computer not Found");

            }
            else
            {
                return monitoringObjects[0];
            }

        }


    }
}
