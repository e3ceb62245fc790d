/*
 * Bundles a maintenance-mode request and hands it to one of two scheduling routines, chosen by a
 * site-wide mode setting, then wraps the returned task name in a success result.
 */
namespace SelfService.Models
{
    public class MMObjects
    {
        public string[] ObjectsForMm { get; set; }
        public ScheduleInfo Schedule { get; set; }
        public string ObjectParameter { get; set; }

        public static ProcessResult DoMaintenance(MMObjects objects)
        {
            ProcessResult result = new ProcessResult();
            // Only the exact string "2016" selects the newer routine; any other value uses the
            // 2012 routine.
            if (SiteGlobal.MaintenanceMode == "2016") //use new method
            {
                result.TaskName = MMSchedule.ScheduleMM(objects);
            }
            else
            {
                result.TaskName = MMSchedule.ScheduleMM2012(objects);
            }
            result.Message = "<strong>"+ result.TaskName + "</strong> Maintenance Mode Scheduled Successfully";
            result.Successful = true;
            return result;
        }
    }
}
