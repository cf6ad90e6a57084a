/*
 * Routes cloud-storage operations to a provider-specific implementation chosen by ProviderType.
 * Google Drive is the only type that does real work; for every other type the methods return null,
 * false, -1, an empty string or a failed ActionStatus, or do nothing. Authorize or GetCredentials
 * must succeed first, because they build the GoogleActions and GoogleDriveActions objects that the
 * Google methods use. A sync pass lists a cloud folder with GetSyncFileInfo and filters that list
 * against local folders, files or known ids with GetNewCloudFolders and GetNewCloudFiles. It then
 * creates local folders and downloads files, while UploadFile, UpdateFile and DeleteFile push
 * changes to the cloud.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using DALRITRO.Helpers;
using static DALRITRO.Helpers.CloudProviderType;
using DALRITRO.Helpers.Google;
using Google.Apis.Drive.v3.Data;

namespace SolroNor
{
  public class CloudProviderWrapper
  {
    // GoogleDrive
    private GoogleActions ga;
    /// <summary>
    /// gda is built only after ga is non-null, by either authorization path. The Google methods
    /// below use ga and gda without null checks, so calling them before a successful authorization
    /// throws a NullReferenceException.
    /// </summary>
    private GoogleDriveActions gda;
    private GoogleAuth gAuth;

    public CloudProviderWrapper()
    {

    }

    public CloudProviderWrapper(Types prmType)
    {
      ProviderType = prmType;
    }

    /// <summary>
    /// The parameterless constructor leaves this at the enum's zero value until it is set.
    /// </summary>
    public Types ProviderType { get; set; }

    /// <summary>
    /// This display name is embedded in the sign-in failure message built by GetCredentialsGoogle.
    /// </summary>
    public string Name
    {
      get
      {
        switch (ProviderType)
        {
          case Types.GoogleDrive:
            return "Google Drive";
          case Types.MicrosoftOneDrive:
            return "Microsoft One Drive";
          default:
            return "Unknown";
        }
      }
    }

    public string CopyMe()
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return null;
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    /// <summary>
    /// Returns true only when GoogleAuth.GetAuth yields a non-null GoogleActions. Unknown and
    /// non-Google types report false without touching the stored auth state.
    /// </summary>
    public bool Authorize(string prmAuthPath)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return AuthorizeGoogle(prmAuthPath);
        case Types.MicrosoftOneDrive:
          return false;
        default:
          return false;
      }
    }
    /// <summary>
    /// Unlike Authorize, this passes the OAuth state, code verifier, code challenge and browser
    /// path taken from prmAuthOptions to GoogleAuth. It reports the outcome as an ActionStatus that
    /// carries a user-facing message.
    /// </summary>
    public ActionStatus GetCredentials(string prmAuthPath, List<KeyValuePair<string, string>> prmAuthOptions)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetCredentialsGoogle(prmAuthPath, prmAuthOptions);
        case Types.MicrosoftOneDrive:
          return new ActionStatus(false);
        default:
          return new ActionStatus(false);
      }
    }

    // General Methods
    public string GetUsername()
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetGoogleUsername();
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public string GetUserEmail()
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetGoogleUserEmail();
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public string GetFolderId(string prmFolderName)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetGoogleFolderId(prmFolderName);
        case Types.MicrosoftOneDrive:
          return string.Empty;
        default:
          return string.Empty;
      }
    }

    public GetCreateCloudFolderResult GetCreateFolder(string prmParentId, string prmLocalFolderName)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetCreateGoogleFolder(prmParentId, prmLocalFolderName);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public List<CloudSyncFile> GetSyncFileInfo(string prmParentId)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetGoogleSyncFileInfo(prmParentId);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public List<CloudSyncFile> GetNewCloudFolders(List<CloudSyncFile> prmCloudFiles, List<DirectoryInfo> prmLocalSubfolders)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetNewGoogleFolders(prmCloudFiles, prmLocalSubfolders);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public List<CloudSyncFile> GetNewCloudFolders(List<CloudSyncFile> prmCloudFiles, List<KeyValuePair<string, string>> prmFoldersToCheck)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetNewGoogleFolders(prmCloudFiles, prmFoldersToCheck);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public List<CloudSyncFile> GetNewCloudFiles(List<CloudSyncFile> prmCloudFiles, List<FileInfo> prmLocalFiles)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetNewGoogleFiles(prmCloudFiles, prmLocalFiles);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public List<CloudSyncFile> GetNewCloudFiles(List<CloudSyncFile> prmCloudFiles, List<CloudSyncFile> prmFilesToCheck)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return GetNewGoogleFiles(prmCloudFiles, prmFilesToCheck);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    /// <summary>
    /// Wraps one path as a single-item list, so matching uses only its file name. For example,
    /// "C:\Sync\a.txt" is compared as "a.txt".
    /// </summary>
    public List<CloudSyncFile> GetNewCloudFiles(List<CloudSyncFile> prmCloudFiles, string prmLocalFileName)
    {
      return GetNewCloudFiles(prmCloudFiles, new List<FileInfo>(new FileInfo[] { new FileInfo(prmLocalFileName) }));
    }
	  
    public int CreateNewFolders(DirectoryInfo prmDILocal, List<CloudSyncFile> prmNewFolders)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return CreateNewFoldersFromGoogle(prmDILocal, prmNewFolders);
        case Types.MicrosoftOneDrive:
          return -1;
        default:
          return -1;
      }
    }

    /// <summary>
    /// Each entry in the list is updated in place through RecordSyncFromCloud as its file is
    /// written.
    /// </summary>
    public int DownloadNewFiles(DirectoryInfo prmDILocal,  ref List<CloudSyncFile> prmNewFiles)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return DownloadNewFilesFromGoogle(prmDILocal, ref prmNewFiles);
        case Types.MicrosoftOneDrive:
          return -1;
        default:
          return -1;
      }
    }

    public CloudFileInfo UploadFile(string prmParentId, string prmName, byte[] prmFileContents)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return UploadGoogleFile(prmParentId, prmName, prmFileContents);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public MemoryStream DownloadFile(string prmId)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          return DownloadGoogleFile(prmId);
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    public void DeleteFile(string prmId)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          DeleteGoogleFile(prmId);
          break;
      }
    }

    /// <summary>
    /// The returned CloudFileInfo carries the id of the newly uploaded copy, so callers must
    /// replace any stored prmFileId with it. If the upload throws, the delete is never reached.
    /// </summary>
    public CloudFileInfo UpdateFile(string prmParentId, string prmFileId, string prmName, byte[] prmFileContents)
    {
      switch (ProviderType)
      {
        case Types.GoogleDrive:
          // The old file is deleted only once the new contents are uploaded.
          CloudFileInfo uploadedFile = UploadGoogleFile(prmParentId, prmName, prmFileContents);
          DeleteGoogleFile(prmFileId);
          return uploadedFile;
        case Types.MicrosoftOneDrive:
          return null;
        default:
          return null;
      }
    }

    // Google Drive-specific methods
    private bool AuthorizeGoogle(string authPath)
    {
      gAuth = new GoogleAuth(Program.googleConfig, authPath);
      ga = gAuth.GetAuth();
      if (ga != null)
      {
        gda = new GoogleDriveActions(ga);
      }
      return (ga != null);
    }

    private ActionStatus GetCredentialsGoogle(string authPath, List<KeyValuePair<string, string>> authOptions)
    {
      ActionStatus actionStatus = new ActionStatus();

      // FirstOrDefault on a KeyValuePair sequence yields the default pair when the key is absent,
      // so a missing option becomes a null value rather than an exception.
      string state = authOptions.Where(x => x.Key == "state").FirstOrDefault().Value;
      string codeVerifier = authOptions.Where(x => x.Key == "code_verifier").FirstOrDefault().Value;
      string codeChallenge = authOptions.Where(x => x.Key == "code_challenge").FirstOrDefault().Value;
      string browserPath = authOptions.Where(x => x.Key == "default_browser_path").FirstOrDefault().Value;

      gAuth = new GoogleAuth(Program.googleConfig, authPath, state, codeVerifier, codeChallenge, browserPath);
      ga = gAuth.AuthGoogle();
      // There are three outcomes: no GoogleActions at all, a GoogleActions whose error message
      // starts with "Google Drive permissions", or success. Only the success case builds gda.
      if (ga == null)
      {
        actionStatus = new ActionStatus(false, $"{Name} authorization failed. Please Sign In to continue.");
      }
      else if (!string.IsNullOrEmpty(ga.ErrorMessage) && ga.ErrorMessage.StartsWith("Google Drive permissions"))
      {
        actionStatus = new ActionStatus(false, $"{ga.ErrorMessage} Please Sign In to continue.");
      }
      else
      {
        gda = new GoogleDriveActions(ga);
        actionStatus = new ActionStatus(true);
      }
      return actionStatus;
    }

    private string GetGoogleUsername()
    {
      // The username and the email getters both return the account email.
      return ga.Email;
    }

    private string GetGoogleUserEmail()
    {
      return ga.Email;
    }

    private string GetGoogleFolderId(string folderName)
    {
      // Returns the Id of whatever folder GetFolder finds for this name.
      return gda.GetFolder(folderName).Id;
    }

    private GetCreateCloudFolderResult GetCreateGoogleFolder(string parentId, string localFolderName)
    {
      return gda.GetCreateFolder(parentId, localFolderName);
    }

    private List<CloudSyncFile> GetGoogleSyncFileInfo(string parentId)
    {
      List<CloudSyncFile> cloudSyncFiles = new List<CloudSyncFile>();
      // ParentId is set from the argument rather than from the Drive file's own parents. Size and
      // ModifiedTime are copied as the nullable values Drive returns.
      foreach (Google.Apis.Drive.v3.Data.File file in gda.GetSyncFileInfo(parentId).Files)
      {
        cloudSyncFiles.Add(
          new CloudSyncFile()
          {
            CloudParentId = parentId,
            CloudFile = new CloudFileInfo()
            {
              Id = file.Id,
              Name = file.Name,
              MimeType = file.MimeType,
              Size = file.Size,
              LastModDate = file.ModifiedTime,
              ParentId = parentId
            }
          });
      }
      return cloudSyncFiles;
    }

    private List<CloudSyncFile> GetNewGoogleFolders(List<CloudSyncFile> cloudFiles, List<DirectoryInfo> localSubfolders)
    {
      // Keeps cloud folders whose name matches no local subfolder name, using a case-sensitive
      // comparison. For example, cloud folders A and B with local folder A yield only B.
      return
        cloudFiles.Where(x => !localSubfolders.Where(y => y.Name == x.CloudFile.Name).Any()
        && x.CloudFile.MimeType == GoogleShared.MIMETYPE_FOLDER).ToList();
    }

    private List<CloudSyncFile> GetNewGoogleFolders(List<CloudSyncFile> cloudFiles, List<KeyValuePair<string, string>> foldersToCheck)
    {
      // Matches by cloud id against each pair's Value, so a renamed folder with a known id is not
      // treated as new.
      return
        cloudFiles.Where(x => !foldersToCheck.Where(y => y.Value == x.CloudFile.Id).Any()
        && x.CloudFile.MimeType == GoogleShared.MIMETYPE_FOLDER).ToList();
    }

    private List<CloudSyncFile> GetNewGoogleFiles(List<CloudSyncFile> cloudFiles, List<FileInfo> localFiles)
    {
      // Keeps non-folder cloud entries whose name matches no local file name. For example, cloud
      // files a.txt and b.txt with local a.txt yield only b.txt.
      return
        cloudFiles.Where(x => !localFiles.Where(y => y.Name == x.CloudFile.Name).Any()
        && x.CloudFile.MimeType != GoogleShared.MIMETYPE_FOLDER).ToList();
    }

    private List<CloudSyncFile> GetNewGoogleFiles(List<CloudSyncFile> cloudFiles, List<CloudSyncFile> filesToCheck)
    {
      // Matches by cloud id, so a file counts as new only when no entry in filesToCheck has the
      // same Id.
      return
        cloudFiles.Where(x => !filesToCheck.Where(y => y.CloudFile.Id == x.CloudFile.Id).Any()
        && x.CloudFile.MimeType != GoogleShared.MIMETYPE_FOLDER).ToList();
    }

    private int CreateNewFoldersFromGoogle(DirectoryInfo diLocal, List<CloudSyncFile> newFolders)
    {
      int folders = 0;
      foreach(CloudSyncFile folder in newFolders)
      {
        // CreateSubdirectory succeeds when the directory already exists, so the count includes
        // every entry in newFolders, even those already present locally.
        diLocal.CreateSubdirectory(folder.CloudFile.Name);
        folders++;
      }
      return folders;
    }

    private int DownloadNewFilesFromGoogle(DirectoryInfo diLocal, ref List<CloudSyncFile> newFiles)
    {
      int files = 0;
      foreach(CloudSyncFile file in newFiles)
      {
        // Cloud names are combined with the local folder and normalised. For example, with diLocal
        // C:\Sync, the name ..\x.txt resolves to C:\x.txt, fails the check, and is skipped without
        // being counted.
        string filePath = Path.GetFullPath(Path.Combine(diLocal.FullName, file.CloudFile.Name));
        if (!IsInsideFolder(diLocal.FullName, filePath))
        {
          continue;
        }
        MemoryStream msSRC = gda.DownloadFile(file.CloudFile.Id);

        // These two lines create the file if it does not exist or clear file if it does.
        using (FileStream fsDEST = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
        {
          fsDEST.SetLength(0);
        }

        // reopen and move the file pointer to the start. Copy downloaded file contents.
        using (FileStream fsDEST = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
        {
          // CopyTo starts at the current position, so without this reset a stream left at its end
          // after the download would write nothing.
          msSRC.Position = 0;
          msSRC.CopyTo(fsDEST);
        }

        // Set the last download time to the last modification time in Google for this file
        System.IO.File.SetLastWriteTime(filePath, file.CloudFile.LastModDate.Value);
        // The recorded size is the downloaded byte count. The line above needs LastModDate to have
        // a value, or .Value throws.
        file.RecordSyncFromCloud(filePath, msSRC.Length, file.CloudFile.LastModDate);
        msSRC.Close();

        files++;
      }
      return files;
    }

    private static bool IsInsideFolder(string baseFolder, string fullPath)
    {
      // A separator is appended after trimming, so base C:\Sync becomes C:\Sync\ and
      // C:\SyncOther\a.txt does not match. The comparison ignores case.
      string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        + Path.DirectorySeparatorChar;
      return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    private CloudFileInfo UploadGoogleFile(string prmParentId, string prmName, byte[] prmFileContents)
    {
      // The MIME type is derived from the file name and is reused in the returned info rather than
      // read back from Drive.
      string mimeType = GoogleShared.GetGoogleMimeType(prmName);

      Google.Apis.Drive.v3.Data.File fileInfo =
        gda.UploadFile(prmParentId, prmName, mimeType, false, prmFileContents);
      // Size comes from the byte array length, and LastModDate is the local clock at upload time,
      // not Drive's timestamp.
      return
        new CloudFileInfo
        {
          Id = fileInfo.Id,
          Name = fileInfo.Name,
          MimeType = mimeType,
          Size = prmFileContents.Length,
          LastModDate = DateTime.Now,
          ParentId = prmParentId
        };
    }

    private MemoryStream DownloadGoogleFile(string prmId)
    {
      return gda.DownloadFile(prmId);
    }

    private void DeleteGoogleFile(string prmId)
    {
      gda.DeleteFile(prmId);
    }
  }
}
