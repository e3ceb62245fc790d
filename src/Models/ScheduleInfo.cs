/*
 * Holds schedule form input bound by MVC: the start and end times and the recurrence end date as
 * strings, a recurrence selector, and separate daily, weekly and monthly fields. It contains no
 * logic or validation.
 */
using System;

using System.Web;
using System.Web.Security;
using System.ComponentModel.DataAnnotations;


using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using System.ComponentModel;

namespace SelfService.Models
{
    public class ScheduleInfo
    {
        [DisplayName("Start Time")]
        public string StartTime { get; set; }

        [DisplayName("End Time")]
        public string EndTime { get; set; }
        public Int32 Recurrence { get; set; }
        [DisplayName("Every")]
        public Int32 DailyDays { get; set; }

        [DisplayName("End Recurrence Date")]
        public string EndRecurrence { get; set; }
        [DisplayName("Every")]
        public Int32 WeeklyWeeks { get; set; }

        [DisplayName("Day")]
        public string WeeklyDays { get; set; }
        /// <summary>
        /// Selected days arrive here as integers, alongside the WeeklyDays string; nothing in this
        /// class keeps the two in step.
        /// </summary>
        public Int32[] SelectedWeeklyDaysArr { get; set; }

        [DisplayName("Day")]
        public Int32 MonthlyDay { get; set; }

        [DisplayName("Of Every:")]
        public Int32 MonthlyMonth { get; set; }

        [DisplayName("On:")]
        public Int32 OnMonthlyWeekOfMonth { get; set; }

        [DisplayName("Days")]
        public Int32 OnMonthlyWeekDay { get; set; }

        /// <summary>
        /// Shares its 'Of Every:' label with MonthlyMonth, as DailyDays and WeeklyWeeks share
        /// 'Every'.
        /// </summary>
        [DisplayName("Of Every:")]
        public Int32 MonthlyEveryMonths { get; set; }
        public string Category { get; set; }
        public string Comment { get; set; }
        public string RadioMonth { get; set; }

        [DisplayName("Job Name")]
        public string JobName { get; set; }
    }
}
