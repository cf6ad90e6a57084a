/*
 * Describes one file in cloud storage and folds a newer listing of that file into the stored
 * record. Update reports through SCSyncStatus whether the record changed or whether the file
 * should be treated as deleted.
 */
using System;

namespace DALRITRO.Helpers
{
    public class CloudFileInfo
    {
        public CloudFileInfo() { }
        /// <summary>
        /// Null size becomes -1 and a null date becomes DateTime.MinValue, so records built here
        /// never hold nulls. The parameterless constructor and JSON loading can leave them null.
        /// </summary>
        public CloudFileInfo(string prmId, string prmName, long? prmSize, DateTime? prmLastModDate)
        {
            this.Id = prmId;
            this.Name = prmName;
            this.Size = prmSize != null ? prmSize : -1;
            this.LastModDate = prmLastModDate != null ? prmLastModDate : DateTime.MinValue;
        }
        public CloudFileInfo(string prmId, string prmName, long? prmSize, DateTime? prmLastModDate, string prmParentId)
        : this(prmId, prmName, prmSize, prmLastModDate)
        {
            this.ParentId = prmParentId;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public long? Size { get; set; }
        public DateTime? LastModDate { get; set; }
        public string MimeType { get; set; }

        /// <summary>
        /// A null latest record, or one with a blank Id, counts as a delete. Otherwise Size and
        /// Name changes in either direction count as an update, but the date only moves forward and
        /// only when both dates exist. For example, a stored MinValue is replaced by any real date.
        /// ParentId and MimeType are never compared.
        /// </summary>
        public SCSyncStatus Update(CloudFileInfo latestFile)
        {
            var sts = new SCSyncStatus();
            if (latestFile != null && !string.IsNullOrWhiteSpace(latestFile.Id))
            {
                if (latestFile.Size != this.Size)
                {
                    this.Size = latestFile.Size;
                    sts.IsUpdate = true;
                }
                if (latestFile.LastModDate != null && this.LastModDate != null && latestFile.LastModDate > this.LastModDate)
                {
                    this.LastModDate = latestFile.LastModDate;
                    sts.IsUpdate = true;
                }
                if (latestFile.Name != this.Name)
                {
                    this.Name = latestFile.Name;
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
