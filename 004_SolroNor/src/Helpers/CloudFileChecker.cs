/*
 * Compares each tracked sync file with what the cloud now lists and sorts the results into files
 * to add, modify and delete, plus log lines. FoldersToCheck pairs each local directory with its
 * cloud parent id. Run takes each pair, reads the cloud listing through CloudProvider, creates
 * local directories for new cloud subfolders that pass the name and backup-path checks, and queues
 * cloud files with no tracked entry as additions. It then compares every tracked file with its
 * match among all the listings it has collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DALRITRO.Helpers;

namespace SolroNor.Helpers
{
    public class CloudFileChecker
    {
        /// <summary>
        /// Cache behind FoldersToCheck. It stays null until the first read, and later changes to
        /// FilesToCheck or BackupPaths are not reflected in it.
        /// </summary>
        private List<KeyValuePair<string, string>> _FoldersToCheck;

        /// <summary>
        /// Leaves every property null, so FilesToCheck and BackupPaths must be set before
        /// FoldersToCheck is read or Run is called.
        /// </summary>
        public CloudFileChecker()
        {
        }

        public CloudFileChecker(CloudProviderWrapper prmCloudProvider
                                , List<CloudSyncFile> prmFilesToCheck
                                , List<SCBackupPath> prmBackupPaths) : this()
        {
            CloudProvider = prmCloudProvider;
            FilesToCheck = prmFilesToCheck;
            BackupPaths = prmBackupPaths;
        }

        public CloudProviderWrapper CloudProvider { get; set; }
        public List<CloudSyncFile> FilesToCheck { get; set; }
        public List<SCBackupPath> BackupPaths { get; set; }

        public List<KeyValuePair<string, string>> FoldersToCheck
        {
            get
            {
                if (_FoldersToCheck == null)
                {
                    // A file is skipped only when some backup path with the same FolderName is
                    // inactive, so a folder with no backup-path entry is still checked. Example:
                    // two files in C:\A with parent p1 and one in C:\A\B with parent p2 give the
                    // pairs (C:\A, p1) and (C:\A\B, p2).
                    _FoldersToCheck = FilesToCheck.Where(x => !BackupPaths.Where(y => y.FolderName == x.LocalFile.Folder && !y.IsActive).Any())
                                                  .GroupBy(x => new { LocalPath = Path.GetDirectoryName(x.LocalFile.FullName), CloudPath = x.CloudParentId })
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
            List<string> filesToLog = new List<string>();
            List<CloudSyncFile> cloudSyncFilesInFolder = new List<CloudSyncFile>();
            List<CloudSyncFile> newCloudFiles = new List<CloudSyncFile>();
            CloudSyncFile localSyncFile = new CloudSyncFile();
            CloudSyncFile cloudSyncFile = new CloudSyncFile();
            foreach (KeyValuePair<string, string> folderToCheck in FoldersToCheck)
            {
                string folderId = CloudProvider.GetFolderId(folderToCheck.Value);
                cloudSyncFilesInFolder = CloudProvider.GetSyncFileInfo(folderId);
                // Listings from every folder are gathered here, so the second loop can match a
                // tracked file against any folder's listing, not only the last one read.
                newCloudFiles.AddRange(cloudSyncFilesInFolder);
                List<CloudSyncFile> newCloudFilesInFolder = CloudProvider.GetNewCloudFolders(cloudSyncFilesInFolder, FoldersToCheck);
                List<CloudSyncFile> cloudFilesToDownload = CloudProvider.GetNewCloudFiles(cloudSyncFilesInFolder, FilesToCheck);
                List<string> localFoldersAdded = new List<string>();
                foreach (CloudSyncFile newCloudFile in newCloudFilesInFolder)
                {
                    // Rejects empty names, "." and "..", names with invalid characters, and any
                    // name that Path.GetFileName would shorten. The name is then always a single
                    // last part, and Path.Combine cannot leave folderToCheck.Key or be replaced by
                    // a rooted name.
                    if (!IsPlainFolderName(newCloudFile.CloudFile.Name))
                    {
                        continue;
                    }
                    string fullLocalPath = Path.Combine(folderToCheck.Key, newCloudFile.CloudFile.Name);
                    if (FolderPathIsIncluded(fullLocalPath) && !Directory.Exists(fullLocalPath)) 
                    {
                        Directory.CreateDirectory(fullLocalPath);
                        localFoldersAdded.Add(fullLocalPath);
                        filesToLog.Add("Added folder to local file system: " + fullLocalPath + ".");
                    }
                }
                foreach (CloudSyncFile newCloudFile in cloudFilesToDownload)
                {
                    // Matching is by cloud id, so a file that is already tracked is never queued
                    // twice. A new entry is placed in this pair's local folder under the listed
                    // file's cloud parent id.
                    cloudSyncFile = FilesToCheck.Where(x => x.CloudFile.Id == newCloudFile.CloudFile.Id).FirstOrDefault();

                    if (cloudSyncFile == null)
                    {
                        cloudSyncFile = new CloudSyncFile(folderToCheck.Key, newCloudFile.CloudFile, newCloudFile.CloudParentId);
                        filesToAdd.Add(cloudSyncFile);
                    }
                }
            }

            // Runs once, after every folder's listing is in newCloudFiles.
            for (int i = 0; i < FilesToCheck.Count; i++)
            {
                cloudSyncFile = FilesToCheck[i];
                localSyncFile = newCloudFiles.Where(x => x.CloudFile.Id == cloudSyncFile.CloudFile.Id).FirstOrDefault();
                // IsUpdate is tested first, so a status with both flags counts as modified only. A
                // file no longer listed in the cloud has no match, and Update reports IsDelete.
                SCSyncStatus status = cloudSyncFile.CloudFile.Update(localSyncFile?.CloudFile);
                if (status.IsUpdate)
                {
                    filesToModify.Add(cloudSyncFile);
                }
                else if (status.IsDelete)
                {
                    filesToDelete.Add(cloudSyncFile);
                }
            }

            // Only this checker returns log lines, here the folders created locally.
            return new FileCheckerResult(filesToAdd, 
                                         filesToModify, 
                                         filesToDelete, 
                                         filesToLog);
        }

        private static bool IsPlainFolderName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.GetFileName(name) == name;
        }

        /// <summary>
        /// True for an active backup path itself, or for a path that lies inside an active backup
        /// path whose Level equals MaxPathLevels.
        /// </summary>
        private bool FolderPathIsIncluded(string folderPath)
        {
            bool directMatch = BackupPaths.Where(x => x.FullPath == folderPath && x.IsActive).Any();
            // Appending the separator keeps C:\DataOld from counting as inside C:\Data. With
            // C:\Data active and its Level equal to MaxPathLevels, C:\Data\X\Y is included. If its
            // Level is lower, only C:\Data itself matches.
            bool offspring = BackupPaths.Where(x => folderPath.StartsWith(x.FullPath + Path.DirectorySeparatorChar) && folderPath != x.FullPath && x.Level == Program.appContext.MaxPathLevels && x.IsActive).Any();
            return directMatch || offspring;
        }
    }
}
