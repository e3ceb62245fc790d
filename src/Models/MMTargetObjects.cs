using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

using Microsoft.EnterpriseManagement.Common;

using System.Web.UI.HtmlControls;
using System.Web.SessionState;

using Microsoft.EnterpriseManagement.Configuration.IO;

using System.Xml.Serialization;

using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.EnterpriseManagement.Subscriptions;
using System.Net.Mail;
using System.Xml.XPath;

using System.Xml.Xsl;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

using System.Web;
using System.Web.Security;
using System.DirectoryServices.AccountManagement;
using Microsoft.Win32;






namespace SelfService.Models
{
    public class MMTargetObjects
    {
        public List<SelectListItem> TargetObjectsList { get; set; }
        public string TypeOfObjects { get; set; }

        /// <summary>
        /// Builds dropdown items from management objects, keeping display names as shown but
        /// matching them in lower case. Items whose lowered name is in splitObjectNames come back
        /// pre-selected, so callers must lower-case the names they pass.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<EnterpriseManagementObject> omComputers, string[] splitObjectNames)
        {

            List<SelectListItem> TargetObjectsList = new List<SelectListItem>();
            foreach (EnterpriseManagementObject var in omComputers)
            {
                // A null name array is allowed and simply leaves every item unselected.
                if (splitObjectNames != null)
                {
                    if (splitObjectNames.Contains(var.DisplayName.ToLower()))
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = var.DisplayName, Value = var.Id.ToString(), Selected = true });
                    }
                    else
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = var.DisplayName, Value = var.Id.ToString() });

                    }
                }
                else
                {
                    TargetObjectsList.Add(new SelectListItem() { Text = var.DisplayName, Value = var.Id.ToString() });

                }
            }
            return TargetObjectsList;
        }

        /// <summary>
        /// Same selection rule as the object overload, applied to class definitions.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<ManagementPackClass> omComputers, string[] splitObjectNames)
        {

            List<SelectListItem> TargetObjectsList = new List<SelectListItem>();
            foreach (ManagementPackClass var in omComputers)
            {
                if (splitObjectNames != null)
                {
                    if (splitObjectNames.Contains(var.DisplayName.ToLower()))
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = var.DisplayName, Value = var.Id.ToString(), Selected = true });
                    }
                    else
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = var.DisplayName, Value = var.Id.ToString() });

                    }
                }
                else
                {
                    TargetObjectsList.Add(new SelectListItem() { Text = var.DisplayName, Value = var.Id.ToString() });
                }
            }
            return TargetObjectsList;
        }
        /// <summary>
        /// The name array is ignored here; no item is ever pre-selected. The value is objguid as
        /// given, with no parsing.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<ScomObjects> omComputers, string[] splitObjectNames)
        {

            List<SelectListItem> TargetObjectsList = new List<SelectListItem>();
            foreach (ScomObjects var in omComputers)
            {
                TargetObjectsList.Add(new SelectListItem() { Text = var.objname, Value = var.objguid });
            }
            return TargetObjectsList;
        }
    }
}
