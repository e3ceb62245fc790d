using System;
using System.Configuration;
using System.Web.Configuration;
using System.Web.Hosting;

namespace SelfService.Models
{
    /// <summary>
    /// The portal's settings, read from appSettings on every use, so a value that the Admin or
    /// User page saved to Web.config is in force on the next request.
    /// </summary>
    public class SiteGlobal
    {
        public static string MSServer { get { return Setting("MSServer"); } }
        public static string MSServers { get { return Setting("MSServers"); } }
        public static string Prefix { get { return Setting("Prefix"); } }
        public static string LicensedUsers { get { return Setting("LicensedUsers"); } }
        public static string Splinter { get { return Setting("Splinter"); } }
        public static string Sonic { get { return Setting("Sonic"); } }
        public static string User { get { return Setting("User"); } }
        public static bool SCOMAuth { get { return Convert.ToBoolean(Setting("SCOMAuth")); } }
        public static string MaintenanceMode { get { return Setting("MaintenanceMode"); } }
        public static string DateFormat { get { return Setting("DateFormat"); } }
        public static string InstantMin { get { return Setting("InstantMin"); } }
        public static string AdminGroup { get { return Setting("AdminGroup"); } }

        /// <summary>
        /// Reads the config file afresh: a hosted site's Web.config, because Mono keeps serving the
        /// AppSettings it read at start after a save; outside a host, the process's own config.
        /// </summary>
        public static string Setting(string key)
        {
            Configuration config = HostingEnvironment.IsHosted
                ? WebConfigurationManager.OpenWebConfiguration("~")
                : ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
            return config.AppSettings.Settings[key].Value;
        }
    }
}
