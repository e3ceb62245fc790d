/*
 * Reads, creates and changes maintenance windows for monitored objects in two parallel ways. One
 * way uses maintenance schedules stored in the management group at SiteGlobal.MSServer. The other
 * uses Windows Task Scheduler tasks in the root folder whose names contain "Maintenance Mode" and
 * which run mm2012R2.exe with the object ids, minutes, comment and reason as arguments. Methods
 * without the MM suffix work on management group schedules; the MM-suffixed methods and
 * ScheduleMM2012 work on those tasks, which are found again by name. Both kinds are turned into
 * MMSchedule rows or SelectListItem lists for MVC views, and changes report back through
 * ProcessResult messages containing HTML. The task arguments written by ScheduleMM2012 are read
 * back by token position in GetMMSchedulesMM and StopMM, so these three must change together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Monitoring.MaintenanceSchedule;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using System.Security.Principal;
using System.Web.Mvc;


namespace SelfService.Models
{
    /// <summary>
    /// View row for one maintenance window. The static loaders below fill every property as display
    /// text, so the date and schedule fields hold formatted strings, not values meant to be parsed
    /// back.
    /// </summary>
    public class MMSchedule
    {
        /// <summary>
        /// Set only for management group schedules; rows built from scheduled tasks keep Guid.Empty
        /// and are identified by ScheduleName instead.
        /// </summary>
        public Guid ScheduleId { get; set; }
        [DisplayName("Schedules")]
        public string ScheduleName { get; set; }
        [DisplayName("Enabled")]
        public Boolean IsEnabled { get; set; }
        [DisplayName("Next Runtime")]
        public string NextRunTime { get; set; }
        [DisplayName("Last Runtime")]
        public string LastRunTime { get; set; }
        /// <summary>
        /// Readable recurrence such as "Daily: Every 3 Days". For tasks it is the first trigger's
        /// own ToString text.
        /// </summary>
        [DisplayName("Schedule")]
        public string Schedule { get; set; }
        /// <summary>
        /// Length of the maintenance window in minutes, taken from the schedule's Duration or from
        /// the minutes argument on the task's command line.
        /// </summary>
        public Int32 Duration { get; set; }
        [DataType(DataType.MultilineText)]
        public string Objects { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Run state text. For management group schedules "NotRunning" is rewritten to "Not
        /// Running"; for tasks it is the task state enum name.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Builds one fully populated row for a management group schedule id. The list pass fills
        /// the name, enabled flag and run-time text. The detail pass looks the schedule up by Guid
        /// and fills objects, status, duration, comments and recurrence. A string that is not a
        /// Guid throws FormatException before any connection is opened.
        /// </summary>
        public static MMSchedule GetOneMMSchedule(string myScheduleID)
        {
            Guid scheduleId = new Guid(myScheduleID);
            MMSchedule ms = new MMSchedule();

            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            var maintenanceSchedules = MaintenanceScheduleList.GetMaintenanceScheduleInfoList(mg);
            string strNextRun = "";
            string strLastRun = "";
            foreach (MaintenanceScheduleList mSchedule in maintenanceSchedules)
            {
                // The match is exact text equality with the Guid's ToString form, while the detail
                // lookup below uses the parsed Guid.
                if (mSchedule.ScheduleId.ToString() == myScheduleID)
                {
                    // DateTime.MinValue marks a schedule with no next run (below, one that has
                    // never run), and is shown as "Never" instead of a year-1 date.
                    if (mSchedule.NextScheduledRunTime == DateTime.MinValue)
                    {
                        strNextRun = "Never";
                    }
                    else
                    {
                        strNextRun = mSchedule.NextScheduledRunTime.ToString(SiteGlobal.DateFormat);
                    }

                    if (mSchedule.LastRunStartTime == DateTime.MinValue)
                    {
                        strLastRun = "Never";
                    }
                    else
                    {
                        strLastRun = mSchedule.LastRunStartTime.ToString(SiteGlobal.DateFormat);
                    }

                    ms.ScheduleId = mSchedule.ScheduleId;
                    ms.ScheduleName = mSchedule.ScheduleName;
                    ms.IsEnabled = mSchedule.IsEnabled;
                }
            }
            // The run-time strings are only copied to the row inside this try. If any step throws,
            // the header fields set above remain, NextRunTime carries the error text, and
            // LastRunTime, Objects, Status and Schedule stay null.
            try
            {
                MaintenanceSchedule ObjSchedule = MaintenanceSchedule.GetMaintenanceScheduleById(scheduleId, mg);

                string strComputers = "";
                // Each stored object Guid is resolved with its own query; an id whose query
                // returns no object adds nothing to the text.
                foreach (Guid mm in ObjSchedule.MonitoringObjects)
                {
                    MonitoringObjectGenericCriteria MOGC = new MonitoringObjectGenericCriteria("Id = '" + mm + "'");
                    foreach (MonitoringObject MO in mg.EntityObjects.GetObjectReader<MonitoringObject>(MOGC, ObjectQueryOptions.Default))
                    {
                        if (MO.Path != null)
                        {
                            // Example: two objects, the second without a path, give " (web01 |
                            // groupA), (db01)" once the trailing comma is trimmed.
                            strComputers = strComputers + " (" + MO.DisplayName + " | " + MO.Path + "),";
                        }
                        else
                        {
                            strComputers = strComputers + " (" + MO.DisplayName + "),";
                        }
                        
                    }
                }
                strComputers = strComputers.TrimEnd(',');

                string strStatus = ObjSchedule.Status.ToString();
                if (strStatus == "NotRunning")
                {
                    strStatus = "Not Running";
                }

                // FreqType picks both the base word from GetFrequencyType and the branch below
                // that appends detail. Type 1 ("Once") and unrecognised types get no detail.
                int freqType = ObjSchedule.ScheduleRecurrence.FreqType;
                string strFrequency = GetFrequencyType(freqType);

                // Daily example: FreqInterval 3 gives "Daily: Every 3 Days"; an interval of 1 or
                // less keeps "Daily: Every Day".
                if (freqType == 4)
                {
                    string strDays = ": Every Day";
                    if (ObjSchedule.ScheduleRecurrence.FreqInterval > 1)
                    {
                        strDays = ": Every " + ObjSchedule.ScheduleRecurrence.FreqInterval.ToString() + " Days";
                    }
                    strFrequency = strFrequency + strDays;
                }
                else if (freqType == 8)
                {
                    // Weekly example: Monday and Friday with FreqRecurrenceFactor 1 give "Weekly:
                    // Every Monday, Friday". With a factor of 2 they give "Weekly: Every 2 Weeks
                    // Monday, Friday".
                    string strWeeks = ": Every";
                    if (ObjSchedule.ScheduleRecurrence.FreqRecurrenceFactor > 1)
                    {
                        strWeeks = ": Every " + ObjSchedule.ScheduleRecurrence.FreqRecurrenceFactor.ToString() + " Weeks";
                    }
                    string strDOW = "";
                    List<string> listDays = new List<string>();
                    // FreqType 8 is relied on to mean the recurrence is a WeeklyRecurrence. Its
                    // day flags are read in Monday-to-Sunday order.
                    WeeklyRecurrence weeklyRecurrence = ObjSchedule.ScheduleRecurrence as WeeklyRecurrence;
                    if (weeklyRecurrence.DaysOfWeek.Monday == true)
                    {
                        listDays.Add("Monday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Tuesday == true)
                    {
                        listDays.Add("Tuesday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Wednesday == true)
                    {
                        listDays.Add("Wednesday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Thursday == true)
                    {
                        listDays.Add("Thursday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Friday == true)
                    {
                        listDays.Add("Friday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Saturday == true)
                    {
                        listDays.Add("Saturday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Sunday == true)
                    {
                        listDays.Add("Sunday");
                    }
                    // Each day is added as " Day," and only the last comma is trimmed, so the list
                    // begins with the space that separates it from ": Every".
                    foreach (string DOW in listDays)
                    {
                        strDOW = strDOW + " "+ DOW + ",";
                    }
                    strDOW = strDOW.TrimEnd(',');
                    strFrequency = strFrequency + strWeeks + strDOW;
                }
                else if (freqType == 16)
                {
                    string strMonthly = "";
                    MonthlyRecurrence monthlyRecurrence = ObjSchedule.ScheduleRecurrence as MonthlyRecurrence;
                    // Monthly example: Day 15 with MonthFreq 2 gives "Monthly: On day 15 every 2
                    // months". A MonthFreq below 1 adds no repeat phrase.
                    strMonthly = ": On day " + monthlyRecurrence.Day;

                    if (monthlyRecurrence.MonthFreq == 1)
                    {
                        strMonthly = strMonthly + " every month";
                    }
                    else if (monthlyRecurrence.MonthFreq > 1)
                    {
                        strMonthly = strMonthly + " every " + monthlyRecurrence.MonthFreq + " months";
                    }
                    strFrequency = strFrequency + strMonthly;
                }
                else if (freqType == 32)
                {
                    string strMonthly = "";
                    MonthlyDOWRecurrence monthlyDOWRecurrence = ObjSchedule.ScheduleRecurrence as MonthlyDOWRecurrence;
                    // GetFrequencyType has no case for 32 and returns "None", so this branch
                    // builds its own "Monthly: " prefix. The week name loses any "Week" text
                    // before the weekday is appended.
                    strMonthly = monthlyDOWRecurrence.WhichWeek.ToString().Replace("Week","") + " " + monthlyDOWRecurrence.DayOfWeek;

                    if (monthlyDOWRecurrence.MonthFreq == 1)
                    {
                        strMonthly = strMonthly + " every month";
                    }
                    else if (monthlyDOWRecurrence.MonthFreq > 1)
                    {
                        strMonthly = strMonthly + " every " + monthlyDOWRecurrence.MonthFreq + " months";
                    }
                    strFrequency = "Monthly: " + strMonthly;
                }

                ms.NextRunTime = strNextRun;
                ms.LastRunTime = strLastRun;
                ms.Duration = ObjSchedule.Duration;
                ms.Comments = ObjSchedule.Comments;
                ms.Objects = strComputers;
                ms.Status = strStatus;
                ms.Schedule = strFrequency;
            }
            catch (Exception)
            {
                ms.NextRunTime = "Error: Maintenance schedule contains deleted objects.  (Please delete and recreate to fix maintenance schedule)";
            }

            return ms;
        }

        /// <summary>
        /// Builds a row for every management group schedule, using the same object, status and
        /// recurrence formatting as GetOneMMSchedule. There is no try/catch here, so an exception
        /// while reading any one schedule ends the whole call.
        /// </summary>
        public static List<MMSchedule> GetMMSchedules()
        {
            List<MMSchedule> ms = new List<MMSchedule>();
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            var maintenanceSchedules = MaintenanceScheduleList.GetMaintenanceScheduleInfoList(mg);
            foreach (MaintenanceScheduleList mSchedule in maintenanceSchedules)
            {
                // The summary entry lacks objects, status, duration, comments and recurrence, so
                // each schedule is loaded again in full by its id.
                MaintenanceSchedule ObjSchedule = MaintenanceSchedule.GetMaintenanceScheduleById(mSchedule.ScheduleId, mg);

                string strComputers = "";
                foreach (Guid mm in ObjSchedule.MonitoringObjects)
                {
                    MonitoringObjectGenericCriteria MOGC = new MonitoringObjectGenericCriteria("Id = '" + mm + "'");
                    foreach (MonitoringObject MO in mg.EntityObjects.GetObjectReader<MonitoringObject>(MOGC, ObjectQueryOptions.Default))
                    {
                        if (MO.Path != null)
                        {
                            strComputers = strComputers + " (" + MO.DisplayName + " | " + MO.Path + "),";
                        }
                        else
                        {
                            strComputers = strComputers + " (" + MO.DisplayName + "),";
                        }
                    }
                }
                strComputers = strComputers.TrimEnd(',');
                
                string strStatus = ObjSchedule.Status.ToString();
                if (strStatus == "NotRunning")
                {
                    strStatus = "Not Running";
                }

                // Same FreqType rules and text as GetOneMMSchedule; the worked examples there
                // apply unchanged.
                int freqType = ObjSchedule.ScheduleRecurrence.FreqType;
                string strFrequency = GetFrequencyType(freqType);

                if (freqType == 4)
                {
                    string strDays = ": Every Day";
                    if (ObjSchedule.ScheduleRecurrence.FreqInterval > 1)
                    {
                        strDays = ": Every " + ObjSchedule.ScheduleRecurrence.FreqInterval.ToString() + " Days";
                    }
                    strFrequency = strFrequency + strDays;
                }
                else if (freqType == 8)
                {
                    string strWeeks = ": Every";
                    if (ObjSchedule.ScheduleRecurrence.FreqRecurrenceFactor > 1)
                    {
                        strWeeks = ": Every " + ObjSchedule.ScheduleRecurrence.FreqRecurrenceFactor.ToString() + " Weeks";
                    }
                    string strDOW = "";
                    List<string> listDays = new List<string>();
                    WeeklyRecurrence weeklyRecurrence = ObjSchedule.ScheduleRecurrence as WeeklyRecurrence;
                    if (weeklyRecurrence.DaysOfWeek.Monday == true)
                    {
                        listDays.Add("Monday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Tuesday == true)
                    {
                        listDays.Add("Tuesday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Wednesday == true)
                    {
                        listDays.Add("Wednesday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Thursday == true)
                    {
                        listDays.Add("Thursday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Friday == true)
                    {
                        listDays.Add("Friday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Saturday == true)
                    {
                        listDays.Add("Saturday");
                    }
                    if (weeklyRecurrence.DaysOfWeek.Sunday == true)
                    {
                        listDays.Add("Sunday");
                    }
                    foreach (string DOW in listDays)
                    {
                        strDOW = strDOW + " " + DOW + ",";
                    }
                    strDOW = strDOW.TrimEnd(',');
                    strFrequency = strFrequency + strWeeks + strDOW;
                }
                else if (freqType == 16)
                {
                    string strMonthly = "";
                    MonthlyRecurrence monthlyRecurrence = ObjSchedule.ScheduleRecurrence as MonthlyRecurrence;
                    strMonthly = ": On day " + monthlyRecurrence.Day;

                    if (monthlyRecurrence.MonthFreq == 1)
                    {
                        strMonthly = strMonthly + " every month";
                    }
                    else if (monthlyRecurrence.MonthFreq > 1)
                    {
                        strMonthly = strMonthly + " every " + monthlyRecurrence.MonthFreq + " months";
                    }
                    strFrequency = strFrequency + strMonthly;
                }
                else if (freqType == 32)
                {
                    string strMonthly = "";
                    MonthlyDOWRecurrence monthlyDOWRecurrence = ObjSchedule.ScheduleRecurrence as MonthlyDOWRecurrence;
                    strMonthly = monthlyDOWRecurrence.WhichWeek.ToString().Replace("Week", "") + " " + monthlyDOWRecurrence.DayOfWeek;

                    if (monthlyDOWRecurrence.MonthFreq == 1)
                    {
                        strMonthly = strMonthly + " every month";
                    }
                    else if (monthlyDOWRecurrence.MonthFreq > 1)
                    {
                        strMonthly = strMonthly + " every " + monthlyDOWRecurrence.MonthFreq + " months";
                    }
                    strFrequency = "Monthly: " + strMonthly;
                }

                // Run times come from the summary list entry, not from the full schedule;
                // DateTime.MinValue again becomes "Never".
                string strNextRun;
                if (mSchedule.NextScheduledRunTime == DateTime.MinValue)
                {
                    strNextRun = "Never";
                }
                else
                {
                    strNextRun = mSchedule.NextScheduledRunTime.ToString(SiteGlobal.DateFormat);
                }

                string strLastRun;
                if (mSchedule.LastRunStartTime == DateTime.MinValue)
                {
                    strLastRun = "Never";
                }
                else
                {
                    strLastRun = mSchedule.LastRunStartTime.ToString(SiteGlobal.DateFormat);
                }

                ms.Add(new MMSchedule
                {
                    ScheduleId = mSchedule.ScheduleId,
                    ScheduleName = mSchedule.ScheduleName,
                    IsEnabled = mSchedule.IsEnabled,
                    NextRunTime = strNextRun,
                    LastRunTime = strLastRun,
                    Duration = ObjSchedule.Duration,
                    Comments = ObjSchedule.Comments,
                    Objects = strComputers,
                    Status = strStatus,
                    Schedule = strFrequency
                });
            }
            return ms;

        }

        /// <summary>
        /// Builds rows from root-folder tasks whose names contain "Maintenance Mode", the text
        /// ScheduleMM2012 adds to the names it generates. Object ids and minutes are recovered by
        /// splitting the first action's text into tokens. Each id is then resolved against the
        /// management group for its display name.
        /// </summary>
        public static List<MMSchedule> GetMMSchedulesMM()
        {
            using TaskService scheduler = new TaskService();
            TaskFolder taskFolder = scheduler.RootFolder;
            
            List<MMSchedule> ms = new List<MMSchedule>();
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            
            foreach (Microsoft.Win32.TaskScheduler.Task maintenanceSchedule in taskFolder.Tasks)
            {
                if (maintenanceSchedule.Name.Contains("Maintenance Mode"))
                {
                    
                    // An unset task time formats as a year-1 date. The three literals are
                    // renderings of that date, and a time matching any of them is shown as
                    // "Never".
                    string strNxtRun = maintenanceSchedule.NextRunTime.ToString(SiteGlobal.DateFormat);
                    string strLstRun = maintenanceSchedule.LastRunTime.ToString(SiteGlobal.DateFormat);
                    if (strNxtRun == "1/1/0001 12:00:00 AM" || strNxtRun == "01/01/0001 00:00" || strNxtRun == "01/01/0001 12:00 AM")
                    {
                        strNxtRun = "Never";
                    }
                    if (strLstRun == "1/1/0001 12:00:00 AM" || strLstRun == "01/01/0001 00:00" || strLstRun == "01/01/0001 12:00 AM")
                    {
                        strLstRun = "Never";
                    }
                    // Only the first action is read. The regex splits it so that a double-quoted
                    // run is one token (quotes included) and all other text splits on spaces.
                    string strAction = maintenanceSchedule.Definition.Actions[0].ToString();
                    
                    string strComputers ="";
                    string strArgs ="";
                    List<string> lstArgs = Regex.Matches(strAction, "[\\\"].+?[\\\"]|[^ ]+")
                .Cast<Match>()
                .Select(m => m.Value)
                .ToList();
                    // The executable path from ScheduleMM2012 lies in a folder name containing
                    // spaces, so the path spans several tokens. When the third token is "Self",
                    // the quoted id list is token 6 and the minutes token 7; otherwise both shift
                    // by one. A minutes token that is not numeric makes Convert.ToInt32 throw.
                    int intMinutes = 0;
                    if (lstArgs[2] == "Self")
                    {
                        strArgs = lstArgs[6].Replace("\"", "").TrimEnd(',');
                        intMinutes = Convert.ToInt32(lstArgs[7]);
                    }
                    else
                    {
                        strArgs = lstArgs[7].Replace("\"", "").TrimEnd(',');
                        intMinutes = Convert.ToInt32(lstArgs[8]);
                    }
                    // The stored id list ends with a comma. After the quotes and that comma are
                    // trimmed, any empty entries left by Split are skipped.
                    var scheduleObjects = strArgs.Split(',').ToList();
                    foreach (var obj in scheduleObjects)
                    {
                        if (!string.IsNullOrEmpty(obj))
                        {
                            MonitoringObjectGenericCriteria MOGC = new MonitoringObjectGenericCriteria("Id = '" + obj + "'");
                            foreach (MonitoringObject MO in mg.EntityObjects.GetObjectReader<MonitoringObject>(MOGC, ObjectQueryOptions.Default))
                            {
                                if (MO.Path != null)
                                {
                                    strComputers = strComputers + " (" + MO.DisplayName + " | " + MO.Path + "),";
                                }
                                else
                                {
                                    strComputers = strComputers + " (" + MO.DisplayName + "),";
                                }
                            }
                        }
                        
                    }
                    strComputers = strComputers.TrimEnd(',');
                    // Status is the task state name and Schedule is the first trigger's
                    // description; ScheduleId is left unset for task rows.
                    ms.Add(new MMSchedule
                    {
                        ScheduleName = maintenanceSchedule.Name,
                        IsEnabled = maintenanceSchedule.Enabled,
                        NextRunTime = strNxtRun,
                        LastRunTime = strLstRun,
                        Duration = intMinutes,
                        Comments = maintenanceSchedule.Definition.RegistrationInfo.Description,
                        Objects = strComputers,
                        Status = maintenanceSchedule.State.ToString(),
                        Schedule = maintenanceSchedule.Definition.Triggers[0].ToString()
                    });
                }
            }
            return ms;

        }
        /// <summary>
        /// Maps a management group frequency type to a word: 1 "Once", 4 "Daily", 8 "Weekly", 16
        /// "Monthly". Any other value, including 32, returns "None". These are the same codes
        /// ScheduleMM passes as the first recurrence constructor argument.
        /// </summary>
        public static string GetFrequencyType(int freqType)
        {
            string strFreq = "None";
            switch (freqType)
            {
                case 1:
                    strFreq = "Once";
                    break;
                case 4:
                    strFreq = "Daily";
                    break;
                case 8:
                    strFreq = "Weekly";
                    break;
                case 16:
                    strFreq = "Monthly";
                    break;
            }
            return strFreq;
        }

        /// <summary>
        /// Dropdown items for management group schedules, with the schedule id text as value, the
        /// form ModifySchedule matches on. A blank first item allows an empty selection.
        /// </summary>
        public static List<SelectListItem> GetMMSchedulesList()
        {
            List<SelectListItem> items = new List<SelectListItem>();
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            var maintenanceSchedules = MaintenanceScheduleList.GetMaintenanceScheduleInfoList(mg);
            items.Add(new SelectListItem { Text = "", Value = "" });
            foreach (MaintenanceScheduleList mSchedule in maintenanceSchedules)
            {
                items.Add(new SelectListItem { Text = mSchedule.ScheduleName, Value = mSchedule.ScheduleId.ToString() });
            }
            return items;

        }

        /// <summary>
        /// Dropdown items for maintenance tasks, with the task name as value, because
        /// ModifyScheduleMM and StopMM find tasks by exact name. A blank first item comes first.
        /// </summary>
        public static List<SelectListItem> GetMMSchedulesListMM()
        {
            List<SelectListItem> items = new List<SelectListItem>();
            using TaskService scheduler = new TaskService();
            TaskFolder taskFolder = scheduler.RootFolder;
            items.Add(new SelectListItem { Text = "", Value = "" });
            foreach (Microsoft.Win32.TaskScheduler.Task maintenanceSchedule in taskFolder.Tasks)
            {
                if (maintenanceSchedule.Name.Contains("Maintenance Mode"))
                {
                    items.Add(new SelectListItem { Text = maintenanceSchedule.Name, Value = maintenanceSchedule.Name });
                }
            }
            return items;

        }
        /// <summary>
        /// Applies "Stop", "Delete", "Disable" or "Enable" (case-sensitive) to the schedule whose
        /// id text equals ObjectID. strSuccess starts as the marker "Test". If no schedule matches,
        /// or the action is none of the four, it stays "Test" and a generic "Error" exception is
        /// thrown. On success the message wraps the schedule name in strong tags.
        /// </summary>
        public static ProcessResult ModifySchedule(string ObjectID, string MMAction)
        {
            ProcessResult result = new ProcessResult();
            string strSuccess = "Test";
            string strScheduleName = "";
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            var maintenanceSchedules = MaintenanceScheduleList.GetMaintenanceScheduleInfoList(mg);
            foreach (MaintenanceScheduleList mSchedule in maintenanceSchedules)
            {
                MaintenanceSchedule ObjSchedule = MaintenanceSchedule.GetMaintenanceScheduleById(mSchedule.ScheduleId, mg);
                if (mSchedule.ScheduleId.ToString() == ObjectID)
                {
                    strScheduleName = ObjSchedule.ScheduleName;
                    IList<Guid> scheduleIds = new List<Guid>();
                    scheduleIds.Add(mSchedule.ScheduleId);
                    // Stop is accepted in any state: a schedule that is not running is left alone
                    // and still reported as "Stopped".
                    if (MMAction == "Stop")
                    {
                        if (ObjSchedule.Status == MaintenanceScheduleStatus.Running)
                        {
                            MaintenanceSchedule.StopMaintenanceSchedule(scheduleIds, mg);
                        }
                        strSuccess = "Stopped";
                    }
                    else
                    {
                        // Delete, Disable and Enable need a schedule that is not running. A
                        // running one raises an exception whose HTML message asks the user to stop
                        // it first.
                        if (ObjSchedule.Status.ToString() != "Running")
                        {
                            if (MMAction == "Delete")
                            {
                                MaintenanceSchedule.DeleteMaintenanceSchedule(scheduleIds, mg);
                                strSuccess = "Deleted";
                            }
                            if (MMAction == "Disable")
                            {
                                MaintenanceSchedule.DisableMaintenanceSchedule(scheduleIds, mg);
                                strSuccess = "Disabled";
                            }
                            if (MMAction == "Enable")
                            {

                                MaintenanceSchedule.EnableMaintenanceSchedule(scheduleIds, mg);
                                strSuccess = "Enabled";
                            }
                        }
                        else
                        {
                            throw new Exception( " Maintenance schedule is running.  Please <strong>Stop</strong> maintenance schedule first " );
                        }

                    }
                }
            }
            if (strSuccess == "Test")
            {
                throw new Exception("Error");
            }
            result.Message = "<strong>" + strScheduleName + "</strong> " + strSuccess + " Successfully";
            result.Successful = true;
            return result;
        }

        /// <summary>
        /// Task Scheduler counterpart of ModifySchedule, matching the task by exact name. Delete
        /// removes the task. Stop calls StopMM, which ends maintenance mode on the task's objects
        /// without changing the task. Disable and Enable set the task's Enabled flag. An unmatched
        /// name or unknown action leaves the "Test" marker and throws "Error".
        /// </summary>
        public static ProcessResult ModifyScheduleMM(string ObjectID, string MMAction)
        {
            ProcessResult result = new ProcessResult();
            using TaskService scheduler = new TaskService();
            TaskFolder taskFolder = scheduler.RootFolder;
            string strSuccess = "Test";
            foreach (Microsoft.Win32.TaskScheduler.Task maintenanceSchedule in taskFolder.Tasks)
            {
                if (maintenanceSchedule.Name == ObjectID)
                {
                    if (MMAction == "Delete")
                    {
                        scheduler.RootFolder.DeleteTask(maintenanceSchedule.Name, true);
                        strSuccess = "Deleted";
                    }
                    else if (MMAction == "Stop")
                    {
                        StopMM(ObjectID);
                        strSuccess = "Stopped";
                    }
                    else 
                    {
                        if (MMAction == "Disable")
                        {
                            maintenanceSchedule.Enabled = false;
                            strSuccess = "Disabled";
                        }
                        else if (MMAction == "Enable")
                        {

                            maintenanceSchedule.Enabled = true;
                            strSuccess = "Enabled";
                        }
                    }

                }
            }
            if (strSuccess == "Test")
            {
                throw new Exception("Error");
            }
            result.Message = "<strong>" + ObjectID + "</strong> " + strSuccess + " Successfully";
            result.Successful = true;
            return result;
        }

        /// <summary>
        /// Ends maintenance mode now for each object listed in the named task's first action. The
        /// ids are read at the same token positions as in GetMMSchedulesMM: token 6, or 7 when the
        /// third token is not "Self". It opens its own TaskService and management group connection
        /// even when called from ModifyScheduleMM.
        /// </summary>
        public static void StopMM(string ObjectID)
        {
            using TaskService scheduler = new TaskService();
            TaskFolder taskFolder = scheduler.RootFolder;
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);

            foreach (Microsoft.Win32.TaskScheduler.Task maintenanceSchedule in taskFolder.Tasks)
            {
                if (maintenanceSchedule.Name == ObjectID)
                {
                    string strAction = maintenanceSchedule.Definition.Actions[0].ToString();
                    List<string> lstArgs = Regex.Matches(strAction, "[\\\"].+?[\\\"]|[^ ]+")
                .Cast<Match>()
                .Select(m => m.Value)
                .ToList();
                    string strArgs = lstArgs[lstArgs[2] == "Self" ? 6 : 7].Replace("\"", "").TrimEnd(',');
                    var scheduleObjects = strArgs.Split(',').ToList();
                    foreach (var obj in scheduleObjects)
                    {
                        if (!string.IsNullOrEmpty(obj))
                        {
                            MonitoringObjectGenericCriteria MOGC = new MonitoringObjectGenericCriteria("Id = '" + obj + "'");
                            foreach (MonitoringObject MO in mg.EntityObjects.GetObjectReader<MonitoringObject>(MOGC, ObjectQueryOptions.Default))
                            {
                                // The stop time is given in UTC, like the start and end times
                                // passed in StartInstantMM.
                                MO.StopMaintenanceMode(DateTime.UtcNow, TraversalDepth.OneLevel);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a management group maintenance schedule from form input and returns its name.
        /// Checks run in this order: objects selected, recurrence end not before end time, start
        /// not in the past, duration at least one minute. Each failure throws an exception whose
        /// message is meant for the user. Dates are parsed from their ToString text with
        /// SiteGlobal.DateFormat, so the model values must render in exactly that format.
        /// </summary>
        public static string ScheduleMM(MMObjects computers)
        {
            if (computers.ObjectsForMm == null)
            {
                throw new Exception("  Please Select Some Computers");
            }

            DateTime tStart = DateTime.ParseExact(computers.Schedule.StartTime.ToString(), SiteGlobal.DateFormat, null);
            DateTime tEnd = DateTime.ParseExact(computers.Schedule.EndTime.ToString(), SiteGlobal.DateFormat, null);
            DateTime tRecurrEnd;
            if (computers.Schedule.EndRecurrence != null)
            {
                tRecurrEnd = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                if (tRecurrEnd < tEnd)
                {
                    throw new Exception("  End Recurrence must be greater than End Time");
                }
            }
            else
            {
                // Without an end of recurrence the schedule stays active indefinitely, marked by
                // DateTime.MaxValue.
                tRecurrEnd = DateTime.MaxValue;
            }

            if (tStart < DateTime.Now)
            {
                throw new Exception("  Start Time has already passed");
            }

            // Whole minutes, rounded by Convert.ToInt32: 10:00 to 11:30 gives 90. An end 30
            // seconds or less after the start rounds to 0 and is rejected, as is any end before
            // the start.
            int intDuration = Convert.ToInt32((tEnd - tStart).TotalMinutes);
            if (intDuration < 1)
            {
                throw new Exception("  End Time: must be after Start Time:");
            }
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            string strFrequency = "";
            MaintenanceSchedule newSchedule = new MaintenanceSchedule(mg);
            // Guid.Parse throws on any entry that is not a Guid. The first object's display name
            // seeds the default name, so at least one id must be present.
            List<Guid> sInstanceIds = computers.ObjectsForMm.Select(Guid.Parse).ToList();

            string strComputerName = mg.GetMonitoringObject(sInstanceIds[0]).DisplayName;
            // Weekly days arrive as bit values (Sunday 1, Monday 2, Tuesday 4 … Saturday 64, as
            // GetWeeklyDayEnum decodes them), and their sum forms the mask. For example, Monday
            // and Wednesday give 10.
            int intSelectedDaysOfWeek = 0;
            if (computers.Schedule.SelectedWeeklyDaysArr != null)
            {
                intSelectedDaysOfWeek = computers.Schedule.SelectedWeeklyDaysArr.Sum();
            }
            // The form sends Recurrence 3 for both monthly styles. The "OnMonth" choice is
            // renumbered 4 here, so the switch builds a day-of-week recurrence instead of a
            // day-of-month one.
            if (computers.Schedule.Recurrence == 3 && computers.Schedule.RadioMonth == "OnMonth")
            {
                computers.Schedule.Recurrence = 4;
            }

            if (sInstanceIds.Count > 1)
            {
                // Example: three objects, the first named web01, give "web01 (+ 2 Additional)".
                strComputerName = strComputerName + " (+ " + (sInstanceIds.Count - 1) + " Additional)";
            }
            
            // Recurrence 0–4 map to frequency type codes 1, 4, 8, 16 and 32, the values the
            // display code reads back. Any other value leaves ScheduleRecurrence unset.
            switch (computers.Schedule.Recurrence)
            {
                case 0:
                    newSchedule.ScheduleRecurrence = new OnceRecurrence(1, 0, 0, 0, 0, 0);
                    break;
                case 1:
                    strFrequency = " - Daily";
                    newSchedule.ScheduleRecurrence = new DailyRecurrence(4, computers.Schedule.DailyDays, 1, 0, 0, 0);
                    break;
                case 2:
                    strFrequency = " - Weekly";
                    newSchedule.ScheduleRecurrence = new WeeklyRecurrence(8, intSelectedDaysOfWeek, 1, 1, 0, computers.Schedule.WeeklyWeeks);
                    break;
                case 3:
                    strFrequency = " - Monthly";
                    newSchedule.ScheduleRecurrence = new MonthlyRecurrence(16, computers.Schedule.MonthlyDay, 1, 0, 0, computers.Schedule.MonthlyMonth);
                    break;
                case 4:
                    strFrequency = " - Monthly";
                    newSchedule.ScheduleRecurrence = new MonthlyDOWRecurrence(32, computers.Schedule.OnMonthlyWeekDay, 1, 0, computers.Schedule.OnMonthlyWeekOfMonth, computers.Schedule.MonthlyEveryMonths);
                    break;
            }

            string strScheduleName;
            // Default name example: "web01 (+ 2 Additional) - 90 minutes - Weekly"; a one-time
            // schedule gets no frequency suffix. A non-null JobName replaces the whole generated
            // name.
            strScheduleName = strComputerName + " - " + intDuration + " minutes" + strFrequency;
            if (computers.Schedule.JobName != null)
            {
                strScheduleName = computers.Schedule.JobName;
            }
            newSchedule.ActiveStartTime = tStart;
            newSchedule.ActiveEndDate = tRecurrEnd;
            newSchedule.Comments = computers.Schedule.Comment;
            
            newSchedule.ScheduleName = strScheduleName;
            newSchedule.ScheduleId = System.Guid.NewGuid();
            newSchedule.Duration = intDuration;
            // Category is parsed case-insensitively into MaintenanceModeReason; text naming no
            // member throws ArgumentException before anything is created.
            newSchedule.ReasonCode = (Microsoft.EnterpriseManagement.Monitoring.MaintenanceModeReason)
                Enum.Parse(typeof(Microsoft.EnterpriseManagement.Monitoring.MaintenanceModeReason), computers.Schedule.Category, true);
            
            newSchedule.MonitoringObjects = sInstanceIds;
            newSchedule.IsEnabled = true;
            newSchedule.Recursive = true;
            // Nothing reaches the management group before this call, so every validation above
            // fails without side effects.
            MaintenanceSchedule.CreateMaintenanceSchedule(newSchedule, mg);
            return strScheduleName;
        }

        /// <summary>
        /// Registers a Task Scheduler task that runs mm2012R2.exe at the chosen times, instead of a
        /// management group schedule, and returns the task name. The task runs at highest privilege
        /// under SiteGlobal.User. Its command line carries the server, the comma-terminated id
        /// list, the minutes, the comment and the reason, which GetMMSchedulesMM and StopMM later
        /// read back by token position.
        /// </summary>
        public static string ScheduleMM2012(MMObjects computers)
        {
            if (computers.ObjectsForMm == null)
            {
                throw new Exception("  Please Select Some Computers");
            }
            var username = SiteGlobal.User;
            var password = Quarovel.TurtleOut(SiteGlobal.Sonic, "DECRYPTION_KEY_PLACEHOLDER");
            string strComputers = string.Join(",", computers.ObjectsForMm);
            // The trailing comma is part of the stored format; readers trim it and skip empty ids.
            strComputers = strComputers + ",";
            DateTime tStart = DateTime.ParseExact(computers.Schedule.StartTime.ToString(), SiteGlobal.DateFormat, null);
            DateTime tEnd = DateTime.ParseExact(computers.Schedule.EndTime.ToString(), SiteGlobal.DateFormat, null);
            // Unlike ScheduleMM, the recurrence end is checked later, inside each recurring
            // trigger case, so a one-time task ignores it.
            if (tStart < DateTime.Now)
            {
                throw new Exception("  Start Time has already passed");
            }

            // Same rounding and one-minute minimum as in ScheduleMM.
            var intDuration = Convert.ToInt32((tEnd - tStart).TotalMinutes);
            if (intDuration < 1)
            {
                throw new Exception("  End Time: must be after Start Time:");
            }
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            string strFrequency = "";
            
            List<Guid> sInstanceIds = computers.ObjectsForMm.Select(Guid.Parse).ToList();
            string strComputerName = mg.GetMonitoringObject(sInstanceIds[0]).DisplayName;
            if (computers.Schedule.Recurrence == 3 && computers.Schedule.RadioMonth == "OnMonth")
            {
                computers.Schedule.Recurrence = 4;
            }

            if (sInstanceIds.Count > 1)
            {
                strComputerName = strComputerName + " (+ " + (sInstanceIds.Count - 1) + " Additional)";
            }
            using TaskService taskService = new TaskService();
            TaskDefinition td = taskService.NewTask();
            td.Principal.RunLevel = TaskRunLevel.Highest;
            switch (computers.Schedule.Recurrence)
            {
                case 0:
                    // The trigger only sets when the program starts; the length of the window
                    // travels as the minutes argument on the command line.
                    TimeTrigger trOnce = new TimeTrigger();
                    trOnce.StartBoundary = tStart;
                    td.Triggers.Add(trOnce);
                    trOnce.Enabled = true;
                    break;
                case 1:
                    strFrequency = " - Daily";
                    DailyTrigger trDaily = new DailyTrigger(1);
                    trDaily.StartBoundary = tStart;
                    // The form's day count becomes the interval; for example, 2 runs every other
                    // day from the start time.
                    trDaily.DaysInterval = (short)computers.Schedule.DailyDays;
                    if (computers.Schedule.EndRecurrence != null)
                    {
                        trDaily.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                        if (trDaily.EndBoundary < tEnd)
                        {
                            throw new Exception("  End Recurrence must be greater than End Time");
                        }
                    }
                    td.Triggers.Add(trDaily);
                    trDaily.Enabled = true;
                    break;
                case 2:
                    strFrequency = " - Weekly";
                    // A weekly task needs at least one selected day, or the Aggregate below would
                    // have nothing to combine.
                    if (computers.Schedule.SelectedWeeklyDaysArr == null || computers.Schedule.SelectedWeeklyDaysArr.Length == 0)
                    {
                        throw new Exception("  Please Select Some Days");
                    }
                    var daysOfTheWeek = new List<DaysOfTheWeek>();
                    foreach (var selectedWeeklyDate in computers.Schedule.SelectedWeeklyDaysArr)
                    {
                        daysOfTheWeek.Add(GetWeeklyDayEnum(selectedWeeklyDate));
                    }
                    WeeklyTrigger trWeekly = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1);
                    // Day flags are OR-ed into one mask; for example, inputs 2 and 32 give Monday
                    // | Friday. The Sunday passed to the constructor is overwritten.
                    trWeekly.DaysOfWeek = daysOfTheWeek.Aggregate((i, t) => i | t);
                    trWeekly.StartBoundary = tStart;
                    trWeekly.WeeksInterval = (short)computers.Schedule.WeeklyWeeks;
                    if (computers.Schedule.EndRecurrence != null)
                    {
                        trWeekly.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                        if (trWeekly.EndBoundary < tEnd)
                        {
                            throw new Exception("  End Recurrence must be greater than End Time");
                        }
                    }
                    td.Triggers.Add(trWeekly);
                    trWeekly.Enabled = true;
                    break;
                case 3:
                    // Runs on MonthlyDay in every month of the year; the constructor's values are
                    // replaced by DaysOfMonth and MonthsOfYear below.
                    MonthlyTrigger trMonthly = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths);
                    trMonthly.StartBoundary = tStart;
                    if (computers.Schedule.EndRecurrence != null)
                    {
                        trMonthly.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                        if (trMonthly.EndBoundary < tEnd)
                        {
                            throw new Exception("  End Recurrence must be greater than End Time");
                        }
                    }
                    trMonthly.DaysOfMonth = new[] { computers.Schedule.MonthlyDay };
                    trMonthly.MonthsOfYear = MonthsOfTheYear.AllMonths;
                    td.Triggers.Add(trMonthly);
                    trMonthly.Enabled = true;
                    strFrequency = " - Monthly";
                    break;
                case 4:
                    // Day-of-week monthly trigger, with the Sunday and first-week constructor
                    // values replaced. OnMonthlyWeekOfMonth is decoded as a bit value by
                    // GetWeekEnum, and OnMonthlyWeekDay as 1–7 by GetMonthlyDayEnum.
                    MonthlyDOWTrigger trMonthlyDOW = new MonthlyDOWTrigger(DaysOfTheWeek.Sunday, MonthsOfTheYear.AllMonths, WhichWeek.FirstWeek);
                    trMonthlyDOW.StartBoundary = tStart;
                    if (computers.Schedule.EndRecurrence != null)
                    {
                        trMonthlyDOW.EndBoundary = DateTime.ParseExact(computers.Schedule.EndRecurrence.ToString(), SiteGlobal.DateFormat, null);
                        if (trMonthlyDOW.EndBoundary < tEnd)
                        {
                            throw new Exception("  End Recurrence must be greater than End Time");
                        }
                    }
                    trMonthlyDOW.MonthsOfYear = MonthsOfTheYear.AllMonths;
                    trMonthlyDOW.WeeksOfMonth = GetWeekEnum(computers.Schedule.OnMonthlyWeekOfMonth);
                    trMonthlyDOW.DaysOfWeek = GetMonthlyDayEnum(computers.Schedule.OnMonthlyWeekDay);
                    td.Triggers.Add(trMonthlyDOW);
                    trMonthlyDOW.Enabled = true;
                    strFrequency = " - Monthly";
                    break;
            }

            if (string.IsNullOrEmpty(computers.Schedule.Comment))
            {
                // An empty comment becomes a random 8-digit number, which also ends the default
                // name. Two otherwise identical requests therefore usually get different names,
                // instead of the second replacing the first through CreateOrUpdate.
                computers.Schedule.Comment = new Random().Next(10000000, 99999999).ToString();
            }
            string strScheduleName;
            // Default name example: "web01 - 90 minutes Maintenance Mode - Weekly - 12345678".
            // With a JobName the name is "JobName - Maintenance Mode".
            strScheduleName = strComputerName + " - " + intDuration + " minutes Maintenance Mode" + strFrequency + " - " + computers.Schedule.Comment;
            if (computers.Schedule.JobName != null)
            {
                strScheduleName = computers.Schedule.JobName + " - Maintenance Mode";
            }


            // Each of ? / : * " < > | is replaced with a space, so a comment "a/b" becomes "a b".
            // Trim then removes any leading or trailing spaces this leaves.
            strScheduleName = Regex.Replace(strScheduleName, @"[?\/:*""<>|]", " ");
            strScheduleName = strScheduleName.Trim();

            // Names longer than 229 characters are cut to their first 229.
            if (strScheduleName.Length > 229)
            {
                strScheduleName = strScheduleName.Substring(0, 229);
            } 
            // The executable lives under the programfiles folder. The spaces in this path are why
            // readers of the action text check for the "Self" token to find the arguments.
            string strPath = Environment.GetEnvironmentVariable("programfiles") + "\\SCOM Self Service Portal" + "\\mm2012R2.exe";
            MaintenanceModeReason category = (MaintenanceModeReason)
                Enum.Parse(typeof(Microsoft.EnterpriseManagement.Monitoring.MaintenanceModeReason), computers.Schedule.Category, true);
            string strCommentArg = computers.Schedule.Comment.Replace("\"", "");
            // Double quotes are removed from the comment, then its trailing backslashes are
            // doubled. For example, note\ becomes note\\, so the closing quote added next is not
            // read as escaped when the program's arguments are split.
            strCommentArg = strCommentArg + new string('\\', strCommentArg.Length - strCommentArg.TrimEnd('\\').Length);
            // Example argument line: MS01 "id1,id2," 90 "note" PlannedOther. The reason is written
            // as the enum name, so its casing is normalised whatever casing the form used.
            string argPath = SiteGlobal.MSServer + " \"" + strComputers + "\" " + intDuration + " \"" + strCommentArg + "\" " + category.ToString();
            td.RegistrationInfo.Description = computers.Schedule.Comment;
            td.Actions.Add(new ExecAction(strPath, argPath, null));
            // A run is stopped after 2 hours 30 minutes, battery and idle state neither block nor
            // stop it, and a new run stops a still-running instance.
            td.Settings.ExecutionTimeLimit = new TimeSpan(2, 30, 0);
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.MultipleInstances = TaskInstancesPolicy.StopExisting;
            // CreateOrUpdate replaces any existing task of the same name. Password logon with
            // SiteGlobal.User's credentials lets the task run without that user signed in.
            taskService.RootFolder.RegisterTaskDefinition(strScheduleName, td, TaskCreation.CreateOrUpdate, username, password, TaskLogonType.Password, null);
            return strScheduleName;
        }
        /// <summary>
        /// Decodes the form's week-of-month bit value: 1, 2, 4 and 8 are the first to fourth weeks
        /// and 16 the last week. 3 and any unlisted value give AllWeeks.
        /// </summary>
        public static WhichWeek GetWeekEnum(int weekOfMonth)
        {
            WhichWeek whichWeek = WhichWeek.AllWeeks;
            switch (weekOfMonth)
            {
                case 1:
                    whichWeek = WhichWeek.FirstWeek;
                    break;
                case 2:
                    whichWeek = WhichWeek.SecondWeek;
                    break;
                case 4:
                    whichWeek = WhichWeek.ThirdWeek;
                    break;
                case 8:
                    whichWeek = WhichWeek.FourthWeek;
                    break;
                case 16:
                    whichWeek = WhichWeek.LastWeek;
                    break;
                case 3:
                    whichWeek = WhichWeek.AllWeeks;
                    break;
            }
            return whichWeek ;
        }
        /// <summary>
        /// Decodes the weekly form's bit-valued weekday (1 Sunday, 2 Monday, 4 Tuesday … 64
        /// Saturday). Unknown values fall back to Sunday.
        /// </summary>
        public static DaysOfTheWeek GetWeeklyDayEnum(int dayOfWeek)
        {
            DaysOfTheWeek dow = DaysOfTheWeek.Sunday;
            switch (dayOfWeek)
            {
                case 1:
                    dow = DaysOfTheWeek.Sunday;
                    break;
                case 2:
                    dow = DaysOfTheWeek.Monday;
                    break;
                case 4:
                    dow = DaysOfTheWeek.Tuesday;
                    break;
                case 8:
                    dow = DaysOfTheWeek.Wednesday;
                    break;
                case 16:
                    dow = DaysOfTheWeek.Thursday;
                    break;
                case 32:
                    dow = DaysOfTheWeek.Friday;
                    break;
                case 64:
                    dow = DaysOfTheWeek.Saturday;
                    break;

            }
            return dow;
        }
        /// <summary>
        /// Decodes the monthly form's 1–7 weekday number (1 Sunday … 7 Saturday), with unknown
        /// values falling back to Sunday. The weekly form uses bit values instead, so the two
        /// decoders are not interchangeable.
        /// </summary>
        public static DaysOfTheWeek GetMonthlyDayEnum(int dayOfWeek)
        {
            DaysOfTheWeek dow = DaysOfTheWeek.Sunday;
            switch (dayOfWeek)
            {
                case 1:
                    dow = DaysOfTheWeek.Sunday;
                    break;
                case 2:
                    dow = DaysOfTheWeek.Monday;
                    break;
                case 3:
                    dow = DaysOfTheWeek.Tuesday;
                    break;
                case 4:
                    dow = DaysOfTheWeek.Wednesday;
                    break;
                case 5:
                    dow = DaysOfTheWeek.Thursday;
                    break;
                case 6:
                    dow = DaysOfTheWeek.Friday;
                    break;
                case 7:
                    dow = DaysOfTheWeek.Saturday;
                    break;

            }
            return dow;
        }

        /// <summary>
        /// Starts or stops maintenance mode immediately for one computer, found through
        /// ScomObjects.GetComputerObject. Minutes default to SiteGlobal.InstantMin when Min is null
        /// and are raised to at least 6; a non-numeric value throws FormatException. A null
        /// MMAction or "start" (any case) starts maintenance now, "stop" ends it now, and anything
        /// else only returns a warning. Successful is set true on every path that does not throw.
        /// </summary>
        public static ProcessResult StartInstantMM(string ComputerName, string Min, string MMAction)
        {
            ProcessResult result = new ProcessResult();

            string strMin = SiteGlobal.InstantMin;
            if (Min != null)
            {
                strMin = Min;
            }

            if (Convert.ToInt64(strMin) < 6)
            {
                strMin = "6";
            }
            string strHrs = "Hour";
            // Hours are rounded to two decimals for the message: 90 minutes gives 1.5 "Hours", 60
            // gives 1 "Hour", and the 6-minute floor gives 0.1 "Hour".
            double intHr = Math.Round(Convert.ToDouble(strMin) / 60, 2);
            if (intHr > 1)
            {
                strHrs = "Hours";
            }
            // The comment records the signed-in web user's name from the current HTTP context, so
            // this method needs a live request.
            string strComment = "Instant Maintenance Mode - Set by User:" + System.Web.HttpContext.Current.User.Identity.Name;
            MonitoringObject monitoringObject = ScomObjects.GetComputerObject(ComputerName);
            MaintenanceModeReason category = MaintenanceModeReason.PlannedOther;
            if (MMAction == null)
            {
                // The window runs from now to now plus the minutes, converted to UTC, with reason
                // PlannedOther and OneLevel depth. Only this null-action path reports the length
                // in hours; "start" reports minutes.
                monitoringObject.ScheduleMaintenanceMode(DateTime.Now.ToUniversalTime(), DateTime.Now.AddMinutes(Convert.ToDouble(strMin)).ToUniversalTime(), category, strComment, TraversalDepth.OneLevel);
                result.Message = "<b>" + ComputerName + "</b> has been placed into Maintenance Mode for " + intHr + " " + strHrs;
                result.cssClass = "alert-success";
            }
            else
            {
                MMAction = MMAction.ToLower();
                if (MMAction == "start")
                {
                    monitoringObject.ScheduleMaintenanceMode(DateTime.Now.ToUniversalTime(), DateTime.Now.AddMinutes(Convert.ToDouble(strMin)).ToUniversalTime(), category, strComment, TraversalDepth.OneLevel);
                    result.Message = "<b>" + ComputerName + "</b> has been placed into Maintenance Mode for " + strMin + " Minutes";
                    result.cssClass = "alert-success";
                }
                else if (MMAction == "stop")
                {
                    monitoringObject.StopMaintenanceMode(DateTime.UtcNow, TraversalDepth.OneLevel);
                    result.Message = "<b>" + ComputerName + "</b> has been removed from Maintenance Mode";
                    result.cssClass = "alert-danger";
                }
                else
                {
                    // The unknown action is HTML-encoded because the message is rendered as HTML;
                    // no maintenance change is made.
                    result.Message = "Unknown parameter for MMAction<b>" + System.Web.HttpUtility.HtmlEncode(MMAction) + "</b>";
                    result.cssClass = "alert-danger";
                }
            }
            result.Successful = true;
            return result;
        }
    }
}
