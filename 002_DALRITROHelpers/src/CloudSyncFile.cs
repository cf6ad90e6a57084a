/*
 * Pairs a local file with its cloud counterpart and the time of their last sync. The computed
 * flags decide which side is new or newer and whether a sync is needed. The JsonIgnore flags are
 * recalculated from the stored records rather than saved. After a transfer, the matching Record
 * method replaces one side's record and stamps LastSyncDate with local time, which
 * HasPossibleChanges later compares against.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace DALRITRO.Helpers
{
    public class CloudSyncFile
    {

        public CloudSyncFile()
        {

        }
        /// <summary>
        /// Local-only pair: without a CloudFile, IsNewLocalFile becomes true.
        /// </summary>
        public CloudSyncFile(FileInfo fiLocal, string cloudParentId)
        {
            LocalFile = new SCFileInfo(fiLocal);
            this.CloudParentId = cloudParentId;
        }

        public CloudSyncFile(FileInfo fiLocal, CloudFileInfo fiCloud, string cloudParentId)
        {
            LocalFile = new SCFileInfo(fiLocal);

            // If new cloud Id then set cloudId else do not change it
            if (fiCloud != null)
                CloudFile = new CloudFileInfo(fiCloud.Id, fiCloud.Name, fiCloud.Size, fiCloud.LastModDate, cloudParentId);

            this.CloudParentId = cloudParentId;
        }

        /// <summary>
        /// Builds the expected local record from the cloud name inside the given folder. An unknown
        /// cloud size becomes -1 for the local length. fiCloud must not be null.
        /// </summary>
        public CloudSyncFile(string localFolderPath, CloudFileInfo fiCloud, string cloudParentId)
        {
            LocalFile = new SCFileInfo(localFolderPath, fiCloud.Name, (fiCloud.Size.HasValue ? fiCloud.Size.Value : -1), fiCloud.LastModDate);
            CloudFile = new CloudFileInfo(fiCloud.Id, fiCloud.Name, fiCloud.Size, fiCloud.LastModDate, cloudParentId);
            this.CloudParentId = cloudParentId;
        }
        public SCFileInfo LocalFile { get; set; }

        public CloudFileInfo CloudFile { get; set; }

        public string CloudParentId { get; set; }

        public DateTime? LastSyncDate { get; set; }

        /// <summary>
        /// Not in cloud (local only)
        /// </summary>
        [JsonIgnore()]
        public bool IsNewLocalFile
        {
            get
            {
                return (this.CloudFile == null || this.CloudFile.Id == null) && this.LocalFile != null;
            }

        }

        /// <summary>
        /// Not found locally (cloud only)
        /// </summary>
        [JsonIgnore()]
        public bool IsNewCloudFile
        {
            get
            {
                // Requires LocalFile itself to be null, not merely a missing file. The FileInfo
                // constructors always assign an SCFileInfo, so this is true only when LocalFile is
                // left unset or is cleared.
                return this.CloudFile != null && CloudFile.Id != null && this.LocalFile == null;
            }
        }

        [JsonIgnore()]
        public bool HasPossibleChanges
        {
            // With LastSyncDate 10:00, a local write at 10:05 and a cloud date of 09:00,
            // IsLocalNewer holds and 10:00 < 10:05, so this returns true. Equal timestamps on both
            // sides make both Newer flags false and the result false.
            get
            {
                // if no last sync date, its a brand new record, so it should be synced      
                if (this.LastSyncDate == null || this.IsNewLocalFile || this.IsNewCloudFile)
                    return true;

                // does either side have changes since the last sync
                if ((this.IsLocalNewer && this.LastSyncDate < this.LocalFile.LastWriteTime)
                || (this.IsCloudNewer && this.LastSyncDate < this.CloudFile.LastModDate))
                {
                    return true;
                }

                return false;
            }
        }

        [JsonIgnore()]
        public bool IsLocalNewer
        {
            get
            {
                // A missing local file or write time makes this comparison false.
                if (this.CloudFile != null && this.CloudFile.LastModDate.HasValue && this.CloudFile.LastModDate < this.LocalFile?.LastWriteTime) return true;
                if (this.IsNewLocalFile) return true;
                return false;
            }
        }

        [JsonIgnore()]
        public bool IsCloudNewer
        {
            get
            {
                // This uses lifted nullable comparison, so a null local file or write time makes
                // it false; a cloud-only pair is instead caught by IsNewCloudFile.
                if (this.CloudFile != null && this.CloudFile.LastModDate.HasValue && this.CloudFile.LastModDate > this.LocalFile?.LastWriteTime) return true;
                if (this.IsNewCloudFile) return true;
                return false;
            }
        }

        [JsonIgnore()]
        public bool IsSameSize
        {
            get
            {

                // False when the cloud size is unknown. A -1 size set by a CloudFileInfo
                // constructor is still compared.
                if (this.CloudFile != null && this.CloudFile.Size.HasValue) return CloudFile.Size == LocalFile.Length;
                return false;
            }
        }

        public void RecordSyncToCloud(CloudFileInfo fiCloud, DateTime modified, long size)
        {

            // The four-argument constructor leaves the new record's ParentId empty; CloudParentId
            // on this object still holds the parent.
            CloudFile = new CloudFileInfo(fiCloud.Id, fiCloud.Name, size, modified);

            // Local clock time, matching FileInfo.LastWriteTime, which is also local.
            LastSyncDate = DateTime.Now;
        }

        public void RecordSyncFromCloud(FileInfo localFile)
        {
            LocalFile = new SCFileInfo(localFile);
            LastSyncDate = DateTime.Now;
        }
        public void RecordSyncFromCloud(string prmFullName, long prmLength, DateTime? prmLastWriteTime)
        {
            LocalFile = new SCFileInfo(prmFullName, prmLength, prmLastWriteTime);
            LastSyncDate = DateTime.Now;
        }
    }
}
