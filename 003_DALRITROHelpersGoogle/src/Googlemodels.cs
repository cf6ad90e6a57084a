/*
 * Plain data types for the Google helpers. GoogleFileInfo is a local snapshot of a Drive file that
 * compares itself with a fresher copy and reports through SCSyncStatus whether it changed or
 * should be deleted. GoogleMimeTypeMapping is the entry shape that GoogleShared searches by
 * extension. The token and user-info classes keep snake_case property names that match the fields
 * of the JSON replies they hold.
 */
using System;
using System.Collections.Generic;

namespace DALRITRO.Helpers.Google
{
    public class GoogleFileInfo
    {
        public GoogleFileInfo()
        { }

        /// <summary>
        /// Size and modified time come from the parameters, not from the file; a null file leaves
        /// every property unset.
        /// </summary>
        public GoogleFileInfo(global::Google.Apis.Drive.v3.Data.File googleFile, System.DateTime prmModifiedTime, long prmSize)
        {
            if (googleFile != null)
            {
                this.Id = googleFile.Id;
                this.Name = googleFile.Name;
                this.Size = prmSize;
                this.ModifiedTime = prmModifiedTime;
            }
        }
        /// <summary>
        /// Size becomes -1 when the Drive file carries no size, so a missing size stays
        /// distinguishable from zero bytes.
        /// </summary>
        public GoogleFileInfo(global::Google.Apis.Drive.v3.Data.File googleFile)
        {
            if (googleFile != null)
            {
                this.Id = googleFile.Id;
                this.Name = googleFile.Name;
                this.Size = googleFile.Size == null ? -1 : googleFile.Size;
                this.ModifiedTime = googleFile.ModifiedTime;
            }
        }

        /// <summary>
        /// ParentId is set even when googleFile is null, so the snapshot can still record where it
        /// was expected.
        /// </summary>
        public GoogleFileInfo(global::Google.Apis.Drive.v3.Data.File googleFile, string parentId)
        {
            if (googleFile != null)
            {
                this.Id = googleFile.Id;
                this.Name = googleFile.Name;
                this.Size = googleFile.Size == null ? -1 : googleFile.Size;
                this.ModifiedTime = googleFile.ModifiedTime;
            }
            this.ParentId = parentId;

        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public DateTime? ModifiedTime { get; set; }
        public long? Size { get; set; }

        /// <summary>
        /// A latest copy with a null or blank Id counts as gone and marks the snapshot for delete,
        /// which matches the empty File returned by the name lookups in GoogleDriveActions.
        /// Otherwise size, time and name are copied over wherever they differ. For example, a
        /// stored Size of 100 against a latest Size of 120 becomes 120 with IsUpdate set.
        /// </summary>
        public SCSyncStatus Update(global::Google.Apis.Drive.v3.Data.File latestFile)
        {
            SCSyncStatus sync = new SCSyncStatus();

            if (latestFile != null && !String.IsNullOrWhiteSpace(latestFile.Id))
            {
                //update properties that have changed
                if (latestFile.Size != this.Size)
                {
                    this.Size = latestFile.Size;
                    sync.IsUpdate = true;
                }
                // The time only moves forward: it changes only when both times are known and the
                // latest one is later, so an earlier or missing time never overwrites the stored
                // value.
                if (latestFile.ModifiedTime != null && ModifiedTime != null && latestFile.ModifiedTime > ModifiedTime)
                {
                    this.ModifiedTime = latestFile.ModifiedTime;
                    sync.IsUpdate = true;
                }

                if (latestFile.Name != this.Name)
                {
                    this.Name = latestFile.Name;
                    sync.IsUpdate = true;
                }
            }
            else
            {
                //this file no longer exists so mark it for delete
                sync.IsDelete = true;
            }
            return sync;

        }
    }

    /// <summary>
    /// Extensions are compared including their leading dot and case-sensitively, through
    /// List.Contains in GoogleShared.
    /// </summary>
    public class GoogleMimeTypeMapping
    {
        public GoogleMimeTypeMapping()
        { }
        public string GoogleMimeType { get; set; }
        public string MimeTypeOverride { get; set; }
        public bool AppendExtension { get; set; }
        public List<string> Extensions { get; set; }
    }

    /// <summary>
    /// Holds an OAuth token reply; the property names are kept in snake_case to match the reply's
    /// JSON fields.
    /// </summary>
    public class GoogleTokenResponse
    {
        //https://www.googleapis.com/oauth2/v4/token
        public string access_token { get; set; }
        /// <summary>
        /// Lifetime of the access token in seconds, as defined by OAuth 2.0.
        /// </summary>
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        public string token_type { get; set; }
        public string id_token { get; set; }
    }

    /// <summary>
    /// Holds an OpenID Connect user-info reply; the property names match the standard claim names.
    /// </summary>
    public class GoogleUserInfoResponse
    {
        //https://developers.google.com/identity/protocols/OpenIDConnect
        public string sub { get; set; }
        public string name { get; set; }
        public string given_name { get; set; }
        public string family_name { get; set; }
        public string picture { get; set; }
        public string email { get; set; }
        /// <summary>
        /// Whether the provider has verified the email claim; false when the reply omits it.
        /// </summary>
        public bool email_verified { get; set; }
        public string locale { get; set; }
    }
}
