// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// maintenance schedules and their recurrences, kept in the in-memory management group.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.EnterpriseManagement.Monitoring.MaintenanceSchedule
{
    public enum MaintenanceScheduleStatus { NotRunning, Running }
    public enum RecurrenceWeek { FirstWeek = 1, SecondWeek = 2, ThirdWeek = 4, FourthWeek = 8, LastWeek = 16 }
    public enum RecurrenceDay { Sunday = 1, Monday = 2, Tuesday = 3, Wednesday = 4, Thursday = 5, Friday = 6, Saturday = 7 }

    public class RecurrenceDays
    {
        internal RecurrenceDays(int mask)
        {
            Sunday = (mask & 1) != 0;
            Monday = (mask & 2) != 0;
            Tuesday = (mask & 4) != 0;
            Wednesday = (mask & 8) != 0;
            Thursday = (mask & 16) != 0;
            Friday = (mask & 32) != 0;
            Saturday = (mask & 64) != 0;
        }

        public bool Sunday { get; private set; }
        public bool Monday { get; private set; }
        public bool Tuesday { get; private set; }
        public bool Wednesday { get; private set; }
        public bool Thursday { get; private set; }
        public bool Friday { get; private set; }
        public bool Saturday { get; private set; }
    }

    public abstract class Recurrence
    {
        protected readonly int RelativeInterval;

        protected Recurrence(int freqType, int freqInterval, int subdayType, int subdayInterval, int relativeInterval, int recurrenceFactor)
        {
            FreqType = freqType;
            FreqInterval = freqInterval;
            RelativeInterval = relativeInterval;
            FreqRecurrenceFactor = recurrenceFactor;
        }

        public int FreqType { get; private set; }
        public int FreqInterval { get; private set; }
        public int FreqRecurrenceFactor { get; private set; }
    }

    public class OnceRecurrence : Recurrence
    {
        public OnceRecurrence(int freqType, int freqInterval, int subdayType, int subdayInterval, int relativeInterval, int recurrenceFactor)
            : base(freqType, freqInterval, subdayType, subdayInterval, relativeInterval, recurrenceFactor) { }
    }

    public class DailyRecurrence : Recurrence
    {
        public DailyRecurrence(int freqType, int freqInterval, int subdayType, int subdayInterval, int relativeInterval, int recurrenceFactor)
            : base(freqType, freqInterval, subdayType, subdayInterval, relativeInterval, recurrenceFactor) { }
    }

    public class WeeklyRecurrence : Recurrence
    {
        public WeeklyRecurrence(int freqType, int freqInterval, int subdayType, int subdayInterval, int relativeInterval, int recurrenceFactor)
            : base(freqType, freqInterval, subdayType, subdayInterval, relativeInterval, recurrenceFactor) { }

        public RecurrenceDays DaysOfWeek => new RecurrenceDays(FreqInterval);
    }

    public class MonthlyRecurrence : Recurrence
    {
        public MonthlyRecurrence(int freqType, int freqInterval, int subdayType, int subdayInterval, int relativeInterval, int recurrenceFactor)
            : base(freqType, freqInterval, subdayType, subdayInterval, relativeInterval, recurrenceFactor) { }

        public int Day => FreqInterval;

        public int MonthFreq => FreqRecurrenceFactor;
    }

    public class MonthlyDOWRecurrence : Recurrence
    {
        public MonthlyDOWRecurrence(int freqType, int freqInterval, int subdayType, int subdayInterval, int relativeInterval, int recurrenceFactor)
            : base(freqType, freqInterval, subdayType, subdayInterval, relativeInterval, recurrenceFactor) { }

        public RecurrenceWeek WhichWeek => (RecurrenceWeek)RelativeInterval;

        public RecurrenceDay DayOfWeek => (RecurrenceDay)FreqInterval;

        public int MonthFreq => FreqRecurrenceFactor;
    }

    public class MaintenanceSchedule
    {
        public MaintenanceSchedule(ManagementGroup mg)
        {
            MonitoringObjects = new List<Guid>();
        }

        public Guid ScheduleId { get; set; }
        public string ScheduleName { get; set; }
        public DateTime ActiveStartTime { get; set; }
        public DateTime ActiveEndDate { get; set; }

        // Minutes.
        public int Duration { get; set; }
        public string Comments { get; set; }
        public MaintenanceModeReason ReasonCode { get; set; }
        public IList<Guid> MonitoringObjects { get; set; }
        public bool IsEnabled { get; set; }
        public bool Recursive { get; set; }
        public Recurrence ScheduleRecurrence { get; set; }

        public MaintenanceScheduleStatus Status => IsRunning() ? MaintenanceScheduleStatus.Running : MaintenanceScheduleStatus.NotRunning;

        // Set by StopMaintenanceSchedule: the current run has been ended.
        internal bool Stopped { get; set; }

        public static void CreateMaintenanceSchedule(MaintenanceSchedule schedule, ManagementGroup mg)
        {
            if (string.IsNullOrEmpty(schedule.ScheduleName) || schedule.ScheduleRecurrence == null || schedule.Duration < 1)
            {
                throw new ArgumentException("A maintenance schedule needs a name, a recurrence and a duration of at least one minute");
            }
            if (schedule.MonitoringObjects == null || schedule.MonitoringObjects.Count == 0)
            {
                throw new ArgumentException("A maintenance schedule needs at least one monitoring object");
            }
            lock (Store.Sync)
            {
                CheckObjects(schedule);
                if (schedule.ScheduleId == Guid.Empty)
                {
                    schedule.ScheduleId = Guid.NewGuid();
                }
                if (Store.Schedules.Any(s => s.ScheduleId == schedule.ScheduleId))
                {
                    throw new ArgumentException("A maintenance schedule with id " + schedule.ScheduleId + " already exists");
                }
                MaintenanceSchedule saved = schedule.Copy();
                saved.Stopped = false;
                Store.Schedules.Add(saved);
            }
        }

        // Throws when the schedule is unknown or holds an object that no longer exists.
        public static MaintenanceSchedule GetMaintenanceScheduleById(Guid id, ManagementGroup mg)
        {
            lock (Store.Sync)
            {
                MaintenanceSchedule saved = Find(id);
                CheckObjects(saved);
                return saved.Copy();
            }
        }

        // Ends the running window: the schedule stops running and its objects leave maintenance mode.
        public static void StopMaintenanceSchedule(IList<Guid> ids, ManagementGroup mg)
        {
            Change(ids, s =>
            {
                s.Stopped = true;
                foreach (Guid objectId in s.MonitoringObjects)
                {
                    Monitoring.MonitoringObject o = Store.FindObject(objectId);
                    if (o != null)
                    {
                        o.Window = null;
                    }
                }
            });
        }

        public static void DeleteMaintenanceSchedule(IList<Guid> ids, ManagementGroup mg)
        {
            Change(ids, s => Store.Schedules.Remove(s));
        }

        public static void DisableMaintenanceSchedule(IList<Guid> ids, ManagementGroup mg)
        {
            Change(ids, s => s.IsEnabled = false);
        }

        public static void EnableMaintenanceSchedule(IList<Guid> ids, ManagementGroup mg)
        {
            Change(ids, s => s.IsEnabled = true);
        }

        internal bool IsRunning()
        {
            DateTime now = DateTime.Now;
            // Only the first window, from ActiveStartTime for Duration minutes, counts as running
            // in this stub; the recurrence and ActiveEndDate are not used, unlike Operations
            // Manager, where the schedule runs again at each time its recurrence gives until its
            // end date.
            return IsEnabled && !Stopped && now >= ActiveStartTime && now < ActiveStartTime.AddMinutes(Duration);
        }

        private MaintenanceSchedule Copy()
        {
            var copy = (MaintenanceSchedule)MemberwiseClone();
            copy.MonitoringObjects = new List<Guid>(MonitoringObjects);
            return copy;
        }

        private static MaintenanceSchedule Find(Guid id)
        {
            MaintenanceSchedule saved = Store.Schedules.FirstOrDefault(s => s.ScheduleId == id);
            if (saved == null)
            {
                throw new ArgumentException("There is no maintenance schedule with id " + id);
            }
            return saved;
        }

        private static void CheckObjects(MaintenanceSchedule schedule)
        {
            foreach (Guid objectId in schedule.MonitoringObjects)
            {
                if (Store.FindObject(objectId) == null)
                {
                    throw new ArgumentException("Maintenance schedule '" + schedule.ScheduleName + "' holds the object " + objectId + ", which does not exist");
                }
            }
        }

        private static void Change(IList<Guid> ids, Action<MaintenanceSchedule> change)
        {
            lock (Store.Sync)
            {
                List<MaintenanceSchedule> schedules = ids.Select(Find).ToList();
                schedules.ForEach(change);
            }
        }
    }

    public class MaintenanceScheduleList
    {
        private MaintenanceScheduleList() { }

        public Guid ScheduleId { get; private set; }
        public string ScheduleName { get; private set; }
        public bool IsEnabled { get; private set; }
        public DateTime NextScheduledRunTime { get; private set; }
        public DateTime LastRunStartTime { get; private set; }

        public static IList<MaintenanceScheduleList> GetMaintenanceScheduleInfoList(ManagementGroup mg)
        {
            lock (Store.Sync)
            {
                // NextScheduledRunTime and LastRunStartTime come only from ActiveStartTime. A
                // schedule whose start has passed never gets a later run time here, unlike
                // Operations Manager, which works the times out from the recurrence.
                DateTime now = DateTime.Now;
                return Store.Schedules.Select(s => new MaintenanceScheduleList
                {
                    ScheduleId = s.ScheduleId,
                    ScheduleName = s.ScheduleName,
                    IsEnabled = s.IsEnabled,
                    NextScheduledRunTime = s.IsEnabled && s.ActiveStartTime > now ? s.ActiveStartTime : DateTime.MinValue,
                    LastRunStartTime = s.ActiveStartTime <= now ? s.ActiveStartTime : DateTime.MinValue
                }).ToList();
            }
        }
    }
}
