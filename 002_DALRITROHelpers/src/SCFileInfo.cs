/*
 * Snapshot of a local file's identity, size and last write time, and a re-check against disk.
 * Update compares the snapshot with the current file and reports an update or delete through
 * SCSyncStatus, adjusting the snapshot in place.
 */
using System;
using System.IO;

namespace DALRITRO.Helpers
{
    public class SCFileInfo
    {

        public SCFileInfo() { }

        public SCFileInfo(FileInfo fileInfo)
        {
            // A null or missing file leaves every other property at its default, with Exists
            // false.
            this.Exists = fileInfo != null && fileInfo.Exists;
            if (this.Exists)
            {
                this.Name = fileInfo.Name;
                this.FullName = fileInfo.FullName;
                this.Folder = Path.GetDirectoryName(this.FullName);
                this.Length = fileInfo.Length;
                this.LastWriteTime = fileInfo.LastWriteTime;
            }
        }

        /// <summary>
        /// The string-based constructors never touch the disk and leave Exists false.
        /// </summary>
        public SCFileInfo(string prmFullName, long prmLength, DateTime? prmLastWriteTime)
        {
            this.Name = Path.GetFileName(prmFullName);
            this.FullName = prmFullName;
            this.Folder = Path.GetDirectoryName(prmFullName);
            this.Length = prmLength;
            this.LastWriteTime = prmLastWriteTime;
        }
        public SCFileInfo(string folderPath, string fileName, long size, DateTime? modified)
        {
            this.Name = fileName;
            this.FullName = Path.Combine(folderPath, fileName);
            this.Folder = folderPath;
            this.Length = size;
            this.LastWriteTime = modified;
        }
        public bool Exists { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Folder { get; set; }
        public long Length { get; set; }
        public DateTime? LastWriteTime { get; set; }

        public SCSyncStatus Update()
        {
            var sts = new SCSyncStatus();
            // Reads FullName again so the disk state is current.
            var fi = new FileInfo(this.FullName);
            if (fi.Exists)
            {
                if (fi.Length != this.Length)
                {
                    this.Length = fi.Length;
                    sts.IsUpdate = true;
                }
                // The time only moves forward. If the stored time is null the comparison is false,
                // so it stays null.
                if (fi.LastWriteTime > this.LastWriteTime)
                {
                    this.LastWriteTime = fi.LastWriteTime;
                    sts.IsUpdate = true;
                }
            }
            else
            {
                sts.IsDelete = true;
            }
            return sts;
        }

    }
}
