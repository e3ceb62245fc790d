/*
 * Reads a license key from site settings and checks it. The key is a set of hyphen-separated
 * segments, and each segment is base64 text encrypted with Triple DES. The first segment decrypts
 * to a number that picks the license type, the second to an expiry date, and an optional third to
 * a licensed user count. CheckLicense and InstallKey work out the type and validity, while other
 * helpers return only the user count, the days remaining or whether a user can be added.
 * SiteGlobal.Splinter and SiteGlobal.LicensedUsers are the shared inputs, and failed checks write
 * error events to the Application log.
 */
using Microsoft.EnterpriseManagement.Monitoring;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.EnterpriseManagement.Common;
using System.Security.Cryptography;
using System.Text;

namespace SelfService.Models
{
    public class Quarovel
    {
        //
        // Properties
        //
        public string LicenseType { get; set; }
        public DateTime DateExpires { get; set; }
        public int NumberOfAgents { get; set; }
        public string LicenseKey { get; set; }
        public int NumberKey { get; set; }
        public bool LicenseValid { get; set; }
        public int NumberOfDayRemaining { get; set; }
        public string LicensedUsers { get; set; }
        public int NuberOfLicensedUsers { get; set; }

        //
        // Functions
        //
        public static string TurtleIn(string Plaintext, string Key)
        {
            // The cipher key is the MD5 hash of the ASCII key text, which gives 16 bytes; the mode
            // is ECB and the output is base64. ASCII encoding turns non-ASCII characters into '?'
            // before encryption. TurtleOut reverses this exactly.
            Byte[] toEncryptArray;
            TripleDESCryptoServiceProvider objtdsCryptoService = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider objHashCrypto = new MD5CryptoServiceProvider();
            objtdsCryptoService.Key = objHashCrypto.ComputeHash(Encoding.ASCII.GetBytes(Key));
            objtdsCryptoService.Mode = CipherMode.ECB;
            ICryptoTransform objtdsEncryptor = objtdsCryptoService.CreateEncryptor();
            toEncryptArray = Encoding.ASCII.GetBytes(Plaintext);
            return Convert.ToBase64String(objtdsEncryptor.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length));
        }
        /// <summary>
        /// Reverses TurtleIn with the same derived key and mode. Input that is not valid base64
        /// throws FormatException.
        /// </summary>
        public static string TurtleOut(string base64Text, string Key)
        {
            Byte[] toDecryptArray;
            TripleDESCryptoServiceProvider objtdsCryptoService = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider objHashCrypto = new MD5CryptoServiceProvider();
            objtdsCryptoService.Key = objHashCrypto.ComputeHash(Encoding.ASCII.GetBytes(Key));
            objtdsCryptoService.Mode = CipherMode.ECB;
            ICryptoTransform objtdsDecryptor = objtdsCryptoService.CreateDecryptor();
            toDecryptArray = Convert.FromBase64String(base64Text);
            return Encoding.ASCII.GetString(objtdsDecryptor.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length));
        }
        /// <summary>
        /// Validates the configured key. It starts as an invalid Trial, so an empty key falls
        /// straight through to the event-log entry and returns invalid.
        /// </summary>
        public static Quarovel CheckLicense()
        {
            Quarovel LocalInfo = new Quarovel();
            LocalInfo.LicenseKey = SiteGlobal.Splinter;
            LocalInfo.LicenseValid = false;
            LocalInfo.LicenseType = "Trial";
            LocalInfo.LicensedUsers = SiteGlobal.LicensedUsers;
            if (LocalInfo.LicenseKey != "")
            {
                // Sets US culture so Convert.ToDateTime reads the decrypted date in US format. The
                // change stays on the current thread after this method returns.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                // Standard base64 never contains '-', so splitting on it cannot break a segment. A
                // key with fewer than two segments throws IndexOutOfRangeException.
                string[] LicensePartsArray = LocalInfo.LicenseKey.Split('-');
                LocalInfo.NumberKey = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[0], "LICENSE_DECRYPTION_KEY"));
                LocalInfo.DateExpires = Convert.ToDateTime(Quarovel.TurtleOut(LicensePartsArray[1], "LICENSE_DECRYPTION_KEY"));
                // Rounds up partial days. For example, 1.2 days left gives 2, and an expiry half a
                // day ago gives Ceiling(-0.5) = 0.
                LocalInfo.NumberOfDayRemaining = (int)Math.Ceiling((LocalInfo.DateExpires - DateTime.Now).TotalDays);

                // Without a third segment, NuberOfLicensedUsers stays 0.
                if (LicensePartsArray.Length > 2)
                {
                    LocalInfo.NuberOfLicensedUsers = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[2], "LICENSE_DECRYPTION_KEY"));
                }

                // Ranges are 1–99 Trial, 100–3000 MMOld, 3001–6000 MMNew and 6001–9000 Full. Any
                // other number keeps the default "Trial" and is judged by the trial rule below.
                if (LocalInfo.NumberKey >= 1 && LocalInfo.NumberKey < 100)
                {
                    LocalInfo.LicenseType = "Trial";
                }

                else if (LocalInfo.NumberKey >= 100 && LocalInfo.NumberKey <= 3000)
                {
                    LocalInfo.LicenseType = "MMOld";
                }

                else if (LocalInfo.NumberKey >= 3001 && LocalInfo.NumberKey <= 6000)
                {
                    LocalInfo.LicenseType = "MMNew";
                }

                else if (LocalInfo.NumberKey >= 6001 && LocalInfo.NumberKey <= 9000)
                {
                    LocalInfo.LicenseType = "Full";
                }


                if (LocalInfo.LicenseType == "Full" || LocalInfo.LicenseType == "MMOld" || LocalInfo.LicenseType == "MMNew")
                {
                    // Paid types stay valid up to 30 days past expiry: -29 passes and -30 fails.
                    if (LocalInfo.NumberOfDayRemaining > -30)
                    {
                        // MMOld licenses skip the user-count check.
                        if (LocalInfo.LicenseType != "MMOld")
                        {
                            // Users are counted only when the list contains a comma. A single name
                            // is accepted even when the licensed count is 0. For example, "a,b,c"
                            // with 2 licensed users gives 3 > 2 and throws.
                            if (LocalInfo.LicensedUsers.Contains(','))
                            {
                                if (LocalInfo.LicensedUsers.Split(',').Length <= LocalInfo.NuberOfLicensedUsers)
                                {
                                    LocalInfo.LicenseValid = true;
                                }
                                else
                                {
                                    // Throws instead of returning invalid, so no event-log entry
                                    // is written and the caller gets the exception.
                                    throw new System.Exception("  Too many user in license than licensed for");
                                }
                            }
                            else
                            {
                                LocalInfo.LicenseValid = true;
                            }
                        }
                        else
                        {
                            LocalInfo.LicenseValid = true;
                        }
                    }
                }
                else if (LocalInfo.LicenseType == "Trial")
                {
                    // A trial needs a positive rounded-up day count. For example, 0.1 days left
                    // rounds to 1 and passes.
                    if (LocalInfo.NumberOfDayRemaining > 0)
                    {
                        LocalInfo.LicenseValid = true;
                    }
                }
                
            }

            // Logs event 999 for any invalid result, then returns the result either way.
            if (!LocalInfo.LicenseValid)
            {
                Quarovel.CreateErrorEventLog("SCOM Self Service Portal License Expired. Go to http://www.portal-vendor.example/shop to purchase or renew license", 999);
            }
            return LocalInfo;
        }

        /// <summary>
        /// Reports whether one more user can be added: the current comma-separated user count must
        /// be strictly below the count in the third segment. For example, "a,b" with 3 licensed
        /// returns true and with 2 returns false. An empty user string still counts as one entry.
        /// With no third segment the limit stays 0, so nobody can be added. Expiry is not checked
        /// here.
        /// </summary>
        public static bool IslicenseAvaialble(string UserName)
        {
            bool Avalialable = false;
            int NumLines = 0;
            string LicenseKey = SiteGlobal.Splinter;
            string LicensedUsers = SiteGlobal.LicensedUsers;

            if (LicenseKey != "")
            {
                string[] LicensePartsArray = LicenseKey.Split('-');
                if (LicensePartsArray.Length > 2)
                {
                    NumLines = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[2], "LICENSE_DECRYPTION_KEY"));
                }
                //  check to see if the number of users is greater than or equal to the licenses purchased.  
                if (LicensedUsers.Split(',').Length < NumLines) // if number of users is equal to number of licenses then don't auto add
                {
                    Avalialable = true;
                }
            }
            if (!Avalialable)
            {
                // Logs event 998 naming the user who was refused.
                Quarovel.CreateErrorEventLog( "SCOM Self Service Portal out of available licenses and user \"" + UserName  + "\" is trying to use the portal" + "\n Go to http://www.portal-vendor.example/shop to purchase additional licenses", 998);
            }
            return Avalialable;
        }

        /// <summary>
        /// Registers the event source under the Application log the first time it is used. Creating
        /// a source typically needs administrative rights.
        /// </summary>
        public static void CreateErrorEventLog(string eventInfo, int eventNumber)
        {
            string sLogName = "Application";

            string eventSource = "SCOMSelfServicePortal";
            if (!EventLog.SourceExists(eventSource))
            {
                EventLog.CreateEventSource(eventSource, sLogName);
            }

            // The event number becomes the event ID: 999 for an invalid license and 998 for no
            // free licenses.
            EventLog.WriteEntry(eventSource, eventInfo, EventLogEntryType.Error, eventNumber);
        }

        /// <summary>
        /// Returns the licensed user count from the third segment, or 0 for an empty key or a
        /// two-segment key. The first two segments are still decrypted and parsed, so a malformed
        /// key throws even though those values are discarded.
        /// </summary>
        public static int GetNumberOfLicenses()
        {
            int NumLines = 0;
            Quarovel QuarovelCheck = new Quarovel();
            QuarovelCheck.LicenseKey = SiteGlobal.Splinter;
            if (QuarovelCheck.LicenseKey != "")
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                string[] LicensePartsArray = QuarovelCheck.LicenseKey.Split('-');
                QuarovelCheck.NumberKey = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[0], "LICENSE_DECRYPTION_KEY"));
                QuarovelCheck.DateExpires = Convert.ToDateTime(Quarovel.TurtleOut(LicensePartsArray[1], "LICENSE_DECRYPTION_KEY"));
                QuarovelCheck.NumberOfDayRemaining = (int)Math.Ceiling((QuarovelCheck.DateExpires - DateTime.Now).TotalDays);
                if (LicensePartsArray.Length > 2)
                {
                    NumLines = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[2], "LICENSE_DECRYPTION_KEY"));
                }
            }
            return NumLines;
        }

        /// <summary>
        /// Returns days remaining by the same rounding-up rule. An empty key leaves the field at
        /// its default of 0.
        /// </summary>
        public static int GetLicenseExpire()
        {
            Quarovel QuarovelCheck = new Quarovel();
            QuarovelCheck.LicenseKey = SiteGlobal.Splinter;
            if (QuarovelCheck.LicenseKey != "")
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                string[] LicensePartsArray = QuarovelCheck.LicenseKey.Split('-');
                QuarovelCheck.NumberKey = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[0], "LICENSE_DECRYPTION_KEY"));
                QuarovelCheck.DateExpires = Convert.ToDateTime(Quarovel.TurtleOut(LicensePartsArray[1], "LICENSE_DECRYPTION_KEY"));
                QuarovelCheck.NumberOfDayRemaining = (int)Math.Ceiling((QuarovelCheck.DateExpires - DateTime.Now).TotalDays);
            }
            return QuarovelCheck.NumberOfDayRemaining;
        }

        /// <summary>
        /// Checks a candidate key passed in by the caller rather than the configured one. It uses
        /// the same parsing, type ranges and expiry rules as CheckLicense, but does no user-count
        /// check and writes no event log. A null or empty key returns an invalid Trial.
        /// </summary>
        public static Quarovel InstallKey(string Key)
        {
            Quarovel LocalInfo = new Quarovel();
            LocalInfo.LicenseKey = Key;
            LocalInfo.LicenseValid = false;
            LocalInfo.LicenseType = "Trial";
            LocalInfo.LicensedUsers = SiteGlobal.LicensedUsers;
            if (!string.IsNullOrEmpty(LocalInfo.LicenseKey))
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                string[] LicensePartsArray = LocalInfo.LicenseKey.Split('-');
                LocalInfo.NumberKey = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[0], "LICENSE_DECRYPTION_KEY"));
                LocalInfo.DateExpires = Convert.ToDateTime(Quarovel.TurtleOut(LicensePartsArray[1], "LICENSE_DECRYPTION_KEY"));
                LocalInfo.NumberOfDayRemaining = (int)Math.Ceiling((LocalInfo.DateExpires - DateTime.Now).TotalDays);
                if (LicensePartsArray.Length > 2)
                {
                    LocalInfo.NuberOfLicensedUsers = Convert.ToInt32(Quarovel.TurtleOut(LicensePartsArray[2], "LICENSE_DECRYPTION_KEY"));
                }

                if (LocalInfo.NumberKey >= 1 && LocalInfo.NumberKey < 100)
                {
                    LocalInfo.LicenseType = "Trial";
                }

                else if (LocalInfo.NumberKey >= 100 && LocalInfo.NumberKey <= 3000)
                {
                    LocalInfo.LicenseType = "MMOld";
                }

                else if (LocalInfo.NumberKey >= 3001 && LocalInfo.NumberKey <= 6000)
                {
                    LocalInfo.LicenseType = "MMNew";
                }

                else if (LocalInfo.NumberKey >= 6001 && LocalInfo.NumberKey <= 9000)
                {
                    LocalInfo.LicenseType = "Full";
                }

                if (LocalInfo.LicenseType == "Full" || LocalInfo.LicenseType == "MMOld" || LocalInfo.LicenseType == "MMNew")
                {
                    // Paid licenses get the same 30-day grace after expiry as in CheckLicense.
                    if (LocalInfo.NumberOfDayRemaining > -30)
                    {
                        LocalInfo.LicenseValid = true;
                    }
                }
                else if (LocalInfo.LicenseType == "Trial")
                {
                    if (LocalInfo.NumberOfDayRemaining > 0)
                    {
                        LocalInfo.LicenseValid = true;
                    }
                }
                else
                {
                    throw new System.Exception("Error! Issue with License.");
                }
            }

            return LocalInfo;
        }
    }
}
