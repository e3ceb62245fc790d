/*
 * Creates in-memory management packs whose internal name is derived from a prefixed, user-supplied
 * name, and lists existing packs with the '.SS' name suffix for a dropdown. CreateMyMp rewrites
 * the passed model's name fields as a side effect and refuses a friendly name already in use. It
 * does not import the pack, so the caller must do that with the returned object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using System.Web.Security;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration.IO;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Text.RegularExpressions;



namespace SelfService.Models
{
    public class MP
    {
        public string ManagementServer { get; set; }
        public string ManagementPackId { get; set; }



        [DisplayName("Management Pack Name")]
        [Required(ErrorMessage = "Required")]
        public string ManagementPackName { get; set; }



        public static ManagementPack CreateMyMp(MP myMp)

        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);

            Version version = new Version("1.0.0.1");
            ManagementPackFileStore fileStore = new ManagementPackFileStore();

            string mpNamePrefix = SiteGlobal.Prefix + myMp.ManagementPackName;
            // For a combined name 'Web  Servers', the whitespace collapse and space-to-period
            // steps give 'Web.Servers.-.SS'; after special characters are stripped, runs of
            // periods collapse to one and trailing periods are trimmed.
            string mpName = Regex.Replace((mpNamePrefix + " - SS"), @"\s+", " ");
            mpName = mpName.Replace(" ", ".");
            mpName = Core.RemoveSpecialCharactersAndSpacesExceptPeriod(mpName); 
            mpName = Regex.Replace(mpName, @"\.+", ".");
            mpName = mpName.TrimEnd(new char[] { '.' }); 
            myMp.ManagementPackId = mpName;
            myMp.ManagementPackName = mpNamePrefix;

            // Single quotes are doubled so the name can sit inside the quoted criteria literal; a
            // match on the prefixed friendly name throws before any pack is built.
            ManagementPackCriteria mpCriteriaDN = new ManagementPackCriteria("FriendlyName = '" + (myMp.ManagementPackName ?? string.Empty).Replace("'", "''") + "'");
            IList<ManagementPack> sameNamePacks = mg.ManagementPacks.GetManagementPacks(mpCriteriaDN);
            if (sameNamePacks.Count > 0)
            {
                throw new System.Exception("  Group Already Exists");
            }
            ManagementPack mp = new ManagementPack(mpName, mpNamePrefix, version, fileStore);

            mp.DisplayName = mpNamePrefix;
            return mp;

        }

        public static SelectList GetManagementPacks()
        {

            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            IList<ManagementPack> lstMP = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name LIKE '%.SS'"));
            SelectList noSL = new SelectList(new List<SelectListItem>
                {
                    new SelectListItem { Text = "No Groups Created.  Create a Group First", Value = "No Groups Created.  Create a Group First", Selected = true },

                }, "Text", "Value");


            SelectList hasSL = new SelectList(lstMP, "Name", "DisplayName");
            // An empty query result falls back to a one-item list whose text and value are the
            // same message, so the dropdown is never empty.
            if (hasSL.Any())
            {
                return hasSL;
            }
            else
            {
                return noSL;
            }
        }
    }
}
