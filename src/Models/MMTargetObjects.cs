/*
 * Turns three kinds of source lists into SelectListItem lists for MVC dropdowns. Each input
 * element gives one item, in input order, with its display name as the text and its identifier as
 * a string value. The two overloads over management objects and management pack classes also
 * pre-select items whose lowered display name appears in the given name array. The overload over
 * ScomObjects copies its name and guid fields as they are. The static methods share no state, and
 * the instance properties only carry a finished list and its label to a view.
 */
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
        /// <summary>
        /// Holds a list such as the ones GetTargetObjects returns; nothing in this class fills it.
        /// </summary>
        public List<SelectListItem> TargetObjectsList { get; set; }
        public string TypeOfObjects { get; set; }

        /// <summary>
        /// Builds dropdown items from management objects, keeping display names as shown but
        /// matching them in lower case. Items whose lowered name is in splitObjectNames come back
        /// pre-selected, so callers must lower-case the names they pass.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<EnterpriseManagementObject> omObjects, string[] splitObjectNames)
        {

            List<SelectListItem> TargetObjectsList = new List<SelectListItem>();
            foreach (EnterpriseManagementObject omObject in omObjects)
            {
                // A null name array means no item is pre-selected; an empty array has the same
                // effect through Contains.
                if (splitObjectNames != null)
                {
                    // Contains compares whole strings exactly, so 'web' selects 'Web' but not 'Web
                    // Server'; a null DisplayName throws here, though not in the null-array
                    // branch.
                    if (splitObjectNames.Contains(omObject.DisplayName.ToLower()))
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = omObject.DisplayName, Value = omObject.Id.ToString(), Selected = true });
                    }
                    else
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = omObject.DisplayName, Value = omObject.Id.ToString() });

                    }
                }
                else
                {
                    TargetObjectsList.Add(new SelectListItem() { Text = omObject.DisplayName, Value = omObject.Id.ToString() });

                }
            }
            return TargetObjectsList;
        }

        /// <summary>
        /// Same selection rule as the overload above, applied to class display names and class ids.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<ManagementPackClass> omClasses, string[] splitObjectNames)
        {

            List<SelectListItem> TargetObjectsList = new List<SelectListItem>();
            foreach (ManagementPackClass omClass in omClasses)
            {
                if (splitObjectNames != null)
                {
                    if (splitObjectNames.Contains(omClass.DisplayName.ToLower()))
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = omClass.DisplayName, Value = omClass.Id.ToString(), Selected = true });
                    }
                    else
                    {
                        TargetObjectsList.Add(new SelectListItem() { Text = omClass.DisplayName, Value = omClass.Id.ToString() });

                    }
                }
                else
                {
                    TargetObjectsList.Add(new SelectListItem() { Text = omClass.DisplayName, Value = omClass.Id.ToString() });
                }
            }
            return TargetObjectsList;
        }
        /// <summary>
        /// Items are never pre-selected here and names are not lower-cased; objguid is used as the
        /// value without parsing.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<ScomObjects> scomObjects, string[] splitObjectNames)
        {

            List<SelectListItem> TargetObjectsList = new List<SelectListItem>();
            foreach (ScomObjects scomObject in scomObjects)
            {
                TargetObjectsList.Add(new SelectListItem() { Text = scomObject.objname, Value = scomObject.objguid });
            }
            return TargetObjectsList;
        }
    }
}
