/*
 * Builds the target-class drop-down for the portal from classes that have a display name, are
 * neither abstract nor singletons and pass a list of name exclusions; the list uses Name as value
 * and DisplayName as text and preselects "Windows Server Operating System" when present.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace SelfService.Models
{
    public class TargetClasses
    {
        public string TargetClassName { get; set; }
        public string TargetClassId { get; set; }

        public static SelectList GetTargetClasses()
        {

            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            IList<ManagementPackClass> classes = mg.EntityTypes.GetClasses();
            List<ManagementPackClass> classList = new List<ManagementPackClass>();
            foreach (ManagementPackClass c in classes)
            {
                // The null check comes first so the DisplayName tests cannot throw. The Contains
                // tests are case-sensitive and match anywhere, so "CM" also drops a class named
                // "App.CMTool".
                if (c.DisplayName != null
            && !c.Abstract
            && !c.Singleton &&
            !c.Name.Contains("ACS") &&
            !c.Name.Contains("AEM") &&
            !c.Name.Contains("CM") &&
            !c.Name.Contains("Microsoft.SystemCenter") &&
            !c.Name.Contains("LW.Microsoft") &&
            !c.Name.Contains("LW.Base") &&
            !c.Name.Contains("Microsoft.Unix") &&
            !c.DisplayName.Contains("Pool") &&
            !c.DisplayName.Contains("Group") &&

            !c.Name.StartsWith("System")

            )
                    classList.Add(c);
            }
            // sel ends at the index of the first class with the wanted display name, or at Count
            // when none matches, in which case nothing is preselected.
            int sel = 0;
            foreach (ManagementPackClass c in classList)
            {
                if (c.DisplayName == "Windows Server Operating System")
                    break;
                ++sel;
            }
            SelectList list = new SelectList(classList, "Name", "DisplayName", sel < classList.Count ? classList[sel] : null);
            return list;

        }

    }
}
