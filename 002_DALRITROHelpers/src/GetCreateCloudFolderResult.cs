/*
 * Result of looking up or creating a cloud folder: its id and whether it was newly created.
 */
namespace DALRITRO.Helpers
{
    public class GetCreateCloudFolderResult
    {
        public string FolderId { get; set; }
        public bool IsNew { get; set; }
    }
}
