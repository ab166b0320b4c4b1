/*
 * An interaction with its media type id, as handed to SaveInteractionDetailsAsJsonFile.
 */
namespace ClientService.ArchiveService
{
    public class Archive_Interaction_Media
    {
        public Archive_Interaction Interaction { get; set; }
        public short MediaTypeId { get; set; }
    }
}
