/*
 * Holds the settings that the Admin page shows. GetAdmin fills a new instance from appSettings
 * through SiteGlobal, which opens the config file again for each value it reads.
 */
using System;
using System.ComponentModel;

namespace SelfService.Models
{
    /// <summary>
    /// The settings that the Admin page shows and saves.
    /// </summary>
    public class Admin
    {
        [DisplayName("Enable Agent Pages")]
        public bool EnableAgent { get; set; }

        [DisplayName("Enable Monitoring Pages")]
        public bool EnableMonitoring { get; set; }

        [DisplayName("Enable Maintenance Mode Pages")]
        public bool EnableMM { get; set; }

        [DisplayName("Instant Maintenance Mode Minutes")]
        public string InstantMmMin { get; set; }

        public string Prefix { get; set; }

        [DisplayName("Management Servers")]
        public string MsServers { get; set; }

        [DisplayName("Licensed Users")]
        public string LicensedUsers { get; set; }

        public static Admin GetAdmin()
        {
            Admin admin = new Admin();
            // Convert.ToBoolean accepts True or False in any letter case; other text, such as yes
            // or 1, throws FormatException, so the page fails to load.
            admin.EnableAgent = Convert.ToBoolean(SiteGlobal.Setting("EnableAgent"));
            admin.EnableMonitoring = Convert.ToBoolean(SiteGlobal.Setting("EnableMonitoring"));
            admin.EnableMM = Convert.ToBoolean(SiteGlobal.Setting("EnableMM"));
            // The minutes stay as the raw setting text; nothing here checks that they are a
            // number.
            admin.InstantMmMin = SiteGlobal.InstantMin;
            admin.Prefix = SiteGlobal.Prefix;
            admin.MsServers = SiteGlobal.MSServers;
            admin.LicensedUsers = SiteGlobal.LicensedUsers;
            return admin;
        }
    }
}
