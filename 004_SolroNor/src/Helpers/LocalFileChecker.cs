/*
 * Finds local changes to tracked files: untracked files in folders that already hold a tracked
 * file, and tracked files that were changed or have gone. FoldersToCheck groups the tracked files
 * by local directory and cloud parent id. It is cached on the first read and does no backup-path
 * filtering. Run lists each folder, queues unmatched files as additions and then asks each tracked
 * file's LocalFile.Update for its status. A new file in a folder with no tracked file is not
 * found, because only derived folders are scanned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DALRITRO.Helpers;

namespace SolroNor.Helpers
{
    public class LocalFileChecker
    {
        private List<KeyValuePair<string, string>> _FoldersToCheck;

        public LocalFileChecker()
        {
        }

        public LocalFileChecker(List<CloudSyncFile> prmFilesToCheck) : this()
        {
            FilesToCheck = prmFilesToCheck;
        }

        public List<CloudSyncFile> FilesToCheck { get; set; }

        public List<KeyValuePair<string, string>> FoldersToCheck
        {
            get
            {
                if (_FoldersToCheck == null)
                {
                    _FoldersToCheck = FilesToCheck.GroupBy(x => new { LocalPath = Path.GetDirectoryName(x.LocalFile.FullName), CloudPath = x.CloudParentId })
                        .Select(x => new KeyValuePair<string, string>(x.Key.LocalPath, x.Key.CloudPath)).ToList();
                }
                return _FoldersToCheck;
            }
        }

        public FileCheckerResult Run()
        {
            List<CloudSyncFile> filesToAdd = new List<CloudSyncFile>();
            List<CloudSyncFile> filesToModify = new List<CloudSyncFile>();
            List<CloudSyncFile> filesToDelete = new List<CloudSyncFile>();
            foreach (KeyValuePair<string, string> folderToCheck in FoldersToCheck)
            {
                DirectoryInfo dir = new DirectoryInfo(folderToCheck.Key);
                // Lists only the files directly in the folder, not those in subfolders. A deleted
                // folder lists none, and its tracked files are found deleted below.
                FileInfo[] files = dir.Exists ? dir.GetFiles() : new FileInfo[0];
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo fileInfo = files[i];
                    // Matching compares full paths with ordinal string equality, so the same path
                    // in a different letter case counts as untracked.
                    var localSyncFile = FilesToCheck.Where(x => x.LocalFile.FullName == fileInfo.FullName).FirstOrDefault();

                    if (localSyncFile == null)
                    {
                        // The new entry has no cloud file info yet and takes the folder's cloud
                        // parent id from the pair's Value.
                        localSyncFile = new CloudSyncFile(fileInfo, (CloudFileInfo)null, folderToCheck.Value);
                        filesToAdd.Add(localSyncFile);
                    }
                }
            }

            for (int i=0; i < FilesToCheck.Count; i++)
            {
                CloudSyncFile localFile = FilesToCheck[i];
                // Every tracked file is checked, including those whose folder no longer exists.
                // IsUpdate is tested before IsDelete, as in the cloud checker.
                var status = localFile.LocalFile.Update();
                if (status.IsUpdate)
                {
                    filesToModify.Add(localFile);
                }
                else if (status.IsDelete)
                {
                    filesToDelete.Add(localFile);
                }
            }

            // No log list is passed here, unlike in the cloud checker.
            return new FileCheckerResult(filesToAdd, filesToModify, filesToDelete);
        }
    }
}
