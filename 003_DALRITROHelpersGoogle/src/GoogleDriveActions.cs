/*
 * Wraps a Google Drive v3 client for folder and file work: lookups, creation, copying, moving,
 * renaming, deletion, upload, download and sharing permissions. Every request goes through the
 * Service property, which builds one DriveService on first use from the credential and config of
 * the GoogleActions held in g, so g must be set before any call. Lookups by name list a parent's
 * children page by page and return an empty File whose Id is null when nothing matches, and
 * GetCreateFolder uses that null Id to decide whether to create. Folder copies recurse through
 * GetSyncFileInfo and CopyFile, and UpdateFile uploads a replacement before deleting the original.
 */
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Upload;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DALRITRO.Helpers.Google
{
    public class GoogleDriveActions
    {
        /// <summary>
        /// Cached client, null until Service is first read; because the field is public, assigning
        /// it directly replaces the client that Service would otherwise build.
        /// </summary>
        public DriveService _Service;
        /// <summary>
        /// Field mask passed to single-file reads, copies and renames, so their responses carry
        /// only these properties; list calls wrap it in files(...).
        /// </summary>
        private const string DEFAULT_FILE_FIELDS = "id, name, description, mimeType, size, fileExtension, webViewLink";
        /// <summary>
        /// Default for IncludeTrashed: listing queries get a trashed=false clause unless a caller
        /// turns this on.
        /// </summary>
        private const bool INCLUDE_TRASHED = false;

        /// <summary>
        /// Source of the credential and config used to build Service; it must be non-null before
        /// the first request.
        /// </summary>
        public GoogleActions g { get; set; }
        public string DefaultFileFields { get; set; }
        public bool IncludeTrashed { get; set; }
        /// <summary>
        /// Built once on first read; later changes to g's credential or config do not reach an
        /// already built client.
        /// </summary>
        public DriveService Service
        {
            get
            {
                if (_Service == null)
                {
                    _Service = new DriveService(new global::Google.Apis.Services.BaseClientService.Initializer
                    {
                        HttpClientInitializer = g.UserCredential,
                        BaseUri = g.config.drive_base_uri,
                        ApplicationName = g.config.application_name,
                    });
                }
                return _Service;
            }
        }

        /// <summary>
        /// Uses the default field mask and leaves trashed items out of listings.
        /// </summary>
        public GoogleDriveActions(GoogleActions prmG)
        {
            this.g = prmG;
            this.DefaultFileFields = DEFAULT_FILE_FIELDS;
            this.IncludeTrashed = INCLUDE_TRASHED;
        }
        /// <summary>
        /// Passing true for prmIncludeTrashed drops the trashed=false clause from every listing
        /// query.
        /// </summary>
        public GoogleDriveActions(GoogleActions prmG, string prmDefaultFileFields, bool prmIncludeTrashed)
        {
            this.g = prmG;
            this.DefaultFileFields = prmDefaultFileFields;
            this.IncludeTrashed = prmIncludeTrashed;
        }

        public global::Google.Apis.Drive.v3.Data.File GetFolder(string FolderId)
        {
            return GetFile(FolderId);
        }

        /// <summary>
        /// Matches by name only, so a non-folder child with that name is returned as well; no field
        /// mask is set, so only the list's default properties come back.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File GetFolder(string ParentId, string Name)
        {
            return GetFile(ParentId, Name, false);
        }

        public global::Google.Apis.Drive.v3.Data.File CreateFolder(string ParentId, string Name)
        {
            return CreateFolder(ParentId, Name, false);
        }

        /// <summary>
        /// The folder MIME type is what makes Drive create a folder rather than an empty file;
        /// SupportsAllDrives lets the parent sit in a shared drive.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File CreateFolder(string ParentId, string Name, bool AddtoStarred)
        {
            var parents = new List<String>();
            parents.Add(ParentId);
            var fileMetadata = new global::Google.Apis.Drive.v3.Data.File()
            {
                Parents = parents,
                Name = Name,
                MimeType = "application/vnd.google-apps.folder",
                Starred = AddtoStarred
            };

            var request = Service.Files.Create(fileMetadata);
            request.SupportsAllDrives = true;
            var file = request.Execute();
            return file;
        }

        /// <summary>
        /// GetFolder returns an empty File with a null Id when no child has the name, so a missing
        /// folder is created and flagged IsNew. For example, asking twice for "Reports" under the
        /// same parent creates it on the first call and returns the same Id with IsNew false on the
        /// second.
        /// </summary>
        public GetCreateCloudFolderResult GetCreateFolder(string ParentId, string Name)
        {
            var folder = GetFolder(ParentId, Name);
            if (folder.Id != null)
            {
                return new GetCreateCloudFolderResult()
                {
                    FolderId = folder.Id,
                    IsNew = false
                };
            }
            else
            {
                return new GetCreateCloudFolderResult()
                {
                    FolderId = CreateFolder(ParentId, Name).Id,
                    IsNew = true
                };
            }
        }

        /// <summary>
        /// Produces a new folder with the source's name under ParentId and returns that new folder,
        /// not the source. With includeFiles, subfolders are copied by recursing with true, so the
        /// whole tree is rebuilt, and files keep their names through CopyFile.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File CopyFolder(string FolderId, string ParentId, bool includeFiles)
        {
            var getRequest = Service.Files.Get(FolderId);
            getRequest.SupportsAllDrives = true;
            var result = getRequest.Execute();

            // The copy is created unstarred, whatever the source's starred state.
            var folder = this.CreateFolder(ParentId, result.Name);

            if (includeFiles)
            {
                // Every page of the listing is read, so all children are copied.
                var listResult = GetSyncFileInfo(FolderId);

                foreach (var file in listResult.Files)
                {
                    // Folders are told apart by MIME type alone, because a folder cannot be copied
                    // through CopyFile and must be rebuilt.
                    if (file.MimeType == "application/vnd.google-apps.folder")
                    {
                        this.CopyFolder(file.Id, folder.Id, true);
                    }
                    else
                    {
                        this.CopyFile(file.Id, folder.Id, file.Name);
                    }
                }
            }
            return folder;
        }
        /// <summary>
        /// Filters only the top level: a child is copied when its Id is in IncludeFileIds, and a
        /// chosen subfolder is copied in full because the recursion passes true. For example, ids
        /// {A} where A is a folder copies A and everything inside it, and skips A's siblings.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File CopyFolder(string FolderId, string ParentId, List<string> IncludeFileIds)
        {
            var getRequest = Service.Files.Get(FolderId);
            getRequest.SupportsAllDrives = true;
            var result = getRequest.Execute();

            var folder = this.CreateFolder(ParentId, result.Name);

            // The full listing is fetched before filtering, so every page is read however few ids
            // are asked for.
            var listResult = GetSyncFileInfo(FolderId);


            foreach (var file in listResult.Files.Where(x => IncludeFileIds.Contains(x.Id)).ToList())
            {
                if (file.MimeType == "application/vnd.google-apps.folder")
                {
                    this.CopyFolder(file.Id, folder.Id, true);
                }
                else
                {
                    this.CopyFile(file.Id, folder.Id, file.Name);
                }
            }

            return folder;
        }

        /// <summary>
        /// Two separate requests: if the move throws, no rename happens, and the rename acts on the
        /// Id that the move returns.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File UpdateFolder(string FolderId, string Name, string newParentId, string oldParentId)
        {
            var updatedFolder = this.MoveFolder(FolderId, newParentId, oldParentId);
            return this.RenameFolder(updatedFolder, Name);
        }

        public global::Google.Apis.Drive.v3.Data.File MoveFolder(string FolderId, string newParentId, string oldParentId)
        {
            // An empty metadata body means only the parents change; a null or empty id skips its
            // side, so passing both empty sends an update that changes nothing.
            var updateRequest = Service.Files.Update(new global::Google.Apis.Drive.v3.Data.File(), FolderId);
            updateRequest.SupportsAllDrives = true;
            if (!String.IsNullOrEmpty(newParentId))
            {
                updateRequest.AddParents = newParentId;
            }
            if (!String.IsNullOrEmpty(oldParentId))
            {
                updateRequest.RemoveParents = oldParentId;
            }
            var file = updateRequest.Execute();
            return file;
        }

        /// <summary>
        /// The body carries only Name, so the update leaves every other property as it is.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File RenameFolder(string FolderId, string Name)
        {
            var test = new global::Google.Apis.Drive.v3.Data.File() { Name = Name };
            var updateRenameRequest = Service.Files.Update(test, FolderId);
            updateRenameRequest.SupportsAllDrives = true;
            var renamedFile = updateRenameRequest.Execute();
            return renamedFile;
        }
        /// <summary>
        /// Same as the Id overload, but takes the File returned by an earlier call such as
        /// MoveFolder.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File RenameFolder(global::Google.Apis.Drive.v3.Data.File updateFolder, string Name)
        {
            var test = new global::Google.Apis.Drive.v3.Data.File() { Name = Name };
            var updateRenameRequest = Service.Files.Update(test, updateFolder.Id);
            updateRenameRequest.SupportsAllDrives = true;
            var renamedFile = updateRenameRequest.Execute();
            return renamedFile;
        }

        /// <summary>
        /// Folders and files share one delete call.
        /// </summary>
        public string DeleteFolder(string FolderId)
        {
            return DeleteFile(FolderId);
        }

        /// <summary>
        /// No trashed filter applies when reading by Id, so a trashed file is still returned here.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File GetFile(string FileId)
        {
            var listRequest = Service.Files.Get(FileId);
            listRequest.Fields = this.DefaultFileFields;
            var file = listRequest.Execute();
            return file;

        }

        /// <summary>
        /// The whole download is held in memory.
        /// </summary>
        public System.IO.MemoryStream DownloadFile(string FileId)
        {
            System.IO.MemoryStream fileContent = new MemoryStream();
            // The stream is left positioned at its end after the download; callers reading it must
            // rewind first. A failed download throws rather than hand back partial content.
            var progress = Service.Files.Get(FileId).DownloadWithStatus(fileContent);
            if (progress.Status == DownloadStatus.Failed) { throw progress.Exception; }
            return fileContent;
        }

        /// <summary>
        /// MimeType is sent as the media content type and, when non-empty, also set on the
        /// metadata.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File UploadFile(string ParentId, string Name, string MimeType, bool AddtoStarred, byte[] FileContents)
        {
            var parents = new List<String>();
            parents.Add(ParentId);

            var fileMetadata = new global::Google.Apis.Drive.v3.Data.File()
            {
                Parents = parents,
                Name = Name,
                Starred = AddtoStarred
            };
            if (!String.IsNullOrEmpty(MimeType))
            {
                fileMetadata.MimeType = MimeType;
            }

            // The stream reads FileContents directly from its start, so no rewind is needed before
            // upload.
            MemoryStream stream = new MemoryStream(FileContents);
            var request = Service.Files.Create(fileMetadata, stream, MimeType);
            request.SupportsAllDrives = true;
            // A failed upload throws, so no caller takes it for an uploaded file.
            var progress = request.Upload();
            if (progress.Status == UploadStatus.Failed) { throw progress.Exception; }
            // ResponseBody holds the metadata Drive returned for the created file.
            var file = request.ResponseBody;
            return file;
        }

        /// <summary>
        /// Update - uploads the new contents and deletes the existing file
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File UpdateFile(string ParentId, string FileId, string Name, string MimeType, bool AddToStarred, byte[] FileContents)
        {
            // The old file is deleted only after the upload, so a failed upload leaves it in place;
            // the new file gets a new Id.
            var updatedFile = UploadFile(ParentId, Name, MimeType, AddToStarred, FileContents);
            // The delete result is not used; if the delete throws, the new file has already been
            // created.
            var deleteResponse = DeleteFile(FileId);
            return updatedFile;
        }

        /// <summary>
        /// The query reads, for example, "parents in 'abc' and trashed=false" for ParentId "abc"
        /// with IncludeTrashed false. UseDefaultFileFields false sends no mask, so only the list's
        /// default properties are returned.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File GetFile(string ParentId, string Name, bool UseDefaultFileFields)
        {
            var listRequest = Service.Files.List();
            listRequest.Q = "parents in '" + ParentId + "'" + (!IncludeTrashed ? " and trashed=false" : String.Empty);
            if (UseDefaultFileFields)
            {
                // A list answers with files, so the file fields go inside files(...).
                listRequest.Fields = "nextPageToken, files(" + this.DefaultFileFields + ")";
            }
            var listResult = listRequest.Execute();
            // Name match is exact and case-sensitive; with duplicates the first listed wins. Pages
            // are read until one holds a match.
            while (!listResult.Files.Any(x => x.Name == Name) && !String.IsNullOrEmpty(listResult.NextPageToken))
            {
                listRequest.PageToken = listResult.NextPageToken;
                listResult = listRequest.Execute();
            }
            // A miss yields a File with every property null, which callers test through a null Id.
            return (listResult.Files.Where(x => x.Name == Name).FirstOrDefault() ?? new global::Google.Apis.Drive.v3.Data.File());
        }

        /// <summary>
        /// Collects every child across all pages into one FileList; only its Files list is filled,
        /// and its NextPageToken stays null.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.FileList GetSyncFileInfo(string ParentId)
        {
            global::Google.Apis.Drive.v3.Data.FileList listResult = new global::Google.Apis.Drive.v3.Data.FileList();
            List<global::Google.Apis.Drive.v3.Data.File> files = new List<global::Google.Apis.Drive.v3.Data.File>();
            listResult.Files = files;
            var listRequest = Service.Files.List();
            listRequest.Q = "parents in '" + ParentId + "'" + (!IncludeTrashed ? " and trashed=false" : String.Empty);
            // The created and modified times and sizes are requested so sync code can compare them
            // without a second request.
            listRequest.Fields = "nextPageToken,files(id,name,createdTime,modifiedTime,mimeType,size)";
            // Seeding a non-empty token makes the loop run at least once; it ends when a response
            // carries no NextPageToken.
            var nextPageToken = "default";
            while (!String.IsNullOrEmpty(nextPageToken))
            {
                var result = listRequest.Execute();
                if (result != null)
                {
                    foreach (var file in result.Files)
                    {
                        listResult.Files.Add(file);
                    }
                }
                nextPageToken = result.NextPageToken;
                listRequest.PageToken = nextPageToken;
            }


            return (listResult ?? new global::Google.Apis.Drive.v3.Data.FileList());
        }

        /// <summary>
        /// Reads pages until one holds a child with this exact name, then stops. A page without a
        /// match sets listResult to null, so a file never found falls through to an empty File.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File GetFileTimestamp(string ParentId, string Name)
        {
            global::Google.Apis.Drive.v3.Data.File listResult = new global::Google.Apis.Drive.v3.Data.File();
            var listRequest = Service.Files.List();
            listRequest.Q = "parents in '" + ParentId + "'" + (!IncludeTrashed ? " and trashed=false" : String.Empty);
            listRequest.Fields = "nextPageToken,files(id,name,createdTime,modifiedTime)";
            var nextPageToken = "default";
            while (!String.IsNullOrEmpty(nextPageToken))
            {
                var result = listRequest.Execute();
                if (result != null)
                {
                    listResult = result.Files.Where(x => x.Name == Name).FirstOrDefault();
                }
                nextPageToken = result.NextPageToken;
                listRequest.PageToken = nextPageToken;
                if (listResult != null)
                {
                    // Clearing the token ends the loop as soon as a match is found, even if more
                    // pages remain.
                    nextPageToken = String.Empty;
                }
            }


            return (listResult ?? new global::Google.Apis.Drive.v3.Data.File());
        }

        /// <summary>
        /// Same page scan as GetFileTimestamp, but the "*" mask returns every property of the
        /// matched file.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File GetFileWithTimestamps(string ParentId, string Name)
        {
            global::Google.Apis.Drive.v3.Data.File listResult = new global::Google.Apis.Drive.v3.Data.File();
            var listRequest = Service.Files.List();
            listRequest.Q = "parents in '" + ParentId + "'" + (!IncludeTrashed ? " and trashed=false" : String.Empty);
            listRequest.Fields = "*";
            var nextPageToken = "default";
            while (!String.IsNullOrEmpty(nextPageToken))
            {
                var result = listRequest.Execute();
                if (result != null)
                {
                    listResult = result.Files.Where(x => x.Name == Name).FirstOrDefault();
                }
                nextPageToken = result.NextPageToken;
                listRequest.PageToken = nextPageToken;
                if (listResult != null)
                {
                    nextPageToken = String.Empty;
                }
            }
            return (listResult ?? new global::Google.Apis.Drive.v3.Data.File());
        }

        /// <summary>
        /// Uploads the bytes as a PDF, not starred, then rereads the new file by Id so the result
        /// carries the default field mask.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File UploadPDF(string ParentId, string Name, byte[] Contents)
        {
            var parents = new List<String>();
            parents.Add(ParentId);

            var fileMetadata = new global::Google.Apis.Drive.v3.Data.File()
            {
                Parents = parents,
                Name = Name,
                MimeType = "application/pdf"
            };

            global::Google.Apis.Drive.v3.Data.File theFile;
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(Contents, 0, Contents.Length);
                // Write leaves the position at the end, so without this rewind the upload would
                // read no bytes.
                stream.Position = 0;
                var request = Service.Files.Create(fileMetadata, stream, "application/pdf");
                request.SupportsAllDrives = true;
                var progress = request.Upload();
                if (progress.Status == UploadStatus.Failed) { throw progress.Exception; }
                theFile = request.ResponseBody;
            }

            // The upload's response names the new file, so a same-named sibling is never returned
            // in its place.
            var returnFile = GetFile(theFile.Id);
            return returnFile; ;
        }

        /// <summary>
        /// Creates a copy named Name under ParentId and leaves the source untouched; the result
        /// uses the default field mask.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File CopyFile(string FileId, string ParentId, string Name)
        {
            var parents = new List<String>();
            parents.Add(ParentId);
            var fileMetadata = new global::Google.Apis.Drive.v3.Data.File()
            {
                Parents = parents,
                Name = Name
            };

            var request = Service.Files.Copy(fileMetadata, FileId);
            request.SupportsAllDrives = true;
            request.Fields = this.DefaultFileFields;
            var file = request.Execute();
            return file;
        }

        /// <summary>
        /// Same body as RenameFolder, but with the default field mask on the response.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.File RenameFile(string FileId, string Name)
        {
            var test = new global::Google.Apis.Drive.v3.Data.File() { Name = Name };
            var updateRenameRequest = Service.Files.Update(test, FileId);
            updateRenameRequest.SupportsAllDrives = true;
            updateRenameRequest.Fields = this.DefaultFileFields;
            var renamedFile = updateRenameRequest.Execute();
            return renamedFile;
        }

        /// <summary>
        /// Returns whatever the delete request's Execute returns; failures surface as exceptions
        /// from Execute.
        /// </summary>
        public string DeleteFile(string FileId)
        {
            var deleteRequest = Service.Files.Delete(FileId);
            deleteRequest.SupportsAllDrives = true;
            var deleteResult = deleteRequest.Execute();
            return deleteResult;
        }

        /// <summary>
        /// Role and Type go to Drive exactly as given, Username becomes the permission's email
        /// address, and no notification email is sent to the grantee.
        /// </summary>
        public global::Google.Apis.Drive.v3.Data.Permission AddPermission(string FileId, string Role, string Type, string Username)
        {
            var permission = new global::Google.Apis.Drive.v3.Data.Permission();
            permission.Role = Role;
            permission.Type = Type;
            permission.EmailAddress = Username;
            var createRequest = Service.Permissions.Create(permission, FileId);
            createRequest.SupportsAllDrives = true;
            createRequest.SendNotificationEmail = false;
            var createResult = createRequest.Execute();
            return createResult;
        }

        /// <summary>
        /// Lists permissions with every field so EmailAddress is filled in, then removes the first
        /// one whose address equals Username exactly. It returns an empty string when nothing
        /// matches, for example when the address differs only in letter case.
        /// </summary>
        public string DeletePermission(string FileId, string Username)
        {
            var returnVal = String.Empty;
            var readRequest = Service.Permissions.List(FileId);
            readRequest.Fields = "*";
            var readResult = readRequest.Execute();
            var permission = readResult.Permissions.Where(x => x.EmailAddress == Username).FirstOrDefault();

            if (permission != null)
            {
                var deleteRequest = Service.Permissions.Delete(FileId, permission.Id).Execute();
                returnVal = deleteRequest;
            }
            return returnVal;

        }

    }
}
