/*
 * Carries a status code and message, plus flags for server connectivity and saving settings.
 */
namespace ClientService.Models
{
    public class ApplicationStatus
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public bool CanConnectToServer { get; set; }
        public bool CanSaveSettings { get; set; }
    }
}
