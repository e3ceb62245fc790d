namespace SelfService.Models
{
    /// <summary>
    /// The outcome of a job, shown by the _InstallLoading partial and the result pages.
    /// </summary>
    public class ProcessResult
    {
        public string Message { get; set; }
        public bool Successful { get; set; }
        public string TaskName { get; set; }
        public string cssClass { get; set; }
        public string MMComputerName { get; set; }
    }
}
