/*
 * Outcome of one media download: ArchiveInteraction counts a null result or HasError as a failed
 * file, and keeps the local file name and ContentLength of the first success.
 */
namespace ClientService.ArchiveService
{
    public class Archive_Media_DownloadResult
    {
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
        public string MediaFilePath { get; set; }
        public string LocalFilePath { get; set; }
        public string FileName { get; set; }
        public long ContentLength { get; set; }
    }
}
