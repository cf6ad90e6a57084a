/*
 * Contract every cloud provider implements; the methods take no arguments, so each implementation
 * must hold its own target state.
 */
using System.Collections.Generic;

namespace DALRITRO.Helpers
{
    public interface ICloudProvider
    {
        GetCreateCloudFolderResult GetCreateFolder();
        List<CloudFileInfo> GetSyncFileInfos();
        List<CloudSyncFile> DownloadNew();
        CloudFileInfo Download();
        CloudFileInfo Upload();
    }
}
