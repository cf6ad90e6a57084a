using Microsoft.Toolkit.Uwp.Notifications;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Google;
using DALRITRO.Helpers.Windows;
using SolroNor.Helpers;
using SolroNor.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace SolroNor
{
  public class CustomApplicationContext : ApplicationContext
  {
    public const string DefaultTooltip = "Solid CAM Sync to Cloud";
    private CloudProviderWrapper CloudProvider;
    private enum OutputType
    {
      Default,
      NotifyIcon,
      Form,
      Summary,
      BackupStatus
    }
    private string _InstallDir;
    public string InstallDir
    {
      get
      {
        if (string.IsNullOrEmpty(_InstallDir))
        {
          _InstallDir = RegKeys.GetInstallPath();
        }
        return _InstallDir;
      }
    }
    private string ExecutablePath
    {
      get
      {
        return Path.Combine(InstallDir, @"SolroNor.exe");
      }
    }
    private string _UserDir;
    public string UserDir
    {
      get
      {
        if (string.IsNullOrEmpty(_UserDir))
        {
          _UserDir = Path.Combine(InstallDir, @"User");
        }
        return _UserDir;
      }
    }
    public string logPath
    {
      get
      {
        return Path.Combine(InstallDir, @"Logs", @"install-log.txt");
      }
    }
    public string traceLogPath
    {
      get
      {
        return Path.Combine(InstallDir, @"Logs", @"trace-log.txt");
      }
    }
    public string scAuthPath
    {
      get
      {
        return Path.Combine(UserDir, @"scauth.json");
      }
    }
    public string scPrefPath
    {
      get
      {
        return Path.Combine(UserDir, @"scpref.json");
      }
    }
    public string scPathsPath
    {
      get
      {
        return Path.Combine(UserDir, @"scpaths.json");
      }
    }
    public string scFilesPath
    {
      get
      {
        return Path.Combine(UserDir, @"scfiles.json");
      }
    }
    public string scFilesOnDemandPath
    {
      get
      {
        return Path.Combine(UserDir, @"scfilesondemand.json");
      }
    }
    
    public SCPref userPreferences;

    private IContainer components;
    private NotifyIcon notifyIcon;
    // Returns the number of levels in max path we should run against
    public int MaxPathLevels
    {
      get
      {
        // This is the depth compared against SCBackupPath.Level when choosing which nested
        // subfolders to walk.
        return 3;
      }
    }
    private string _NotifyIconTitle;
    private string NotifyIconTitle
    {
      get
      {
        return _NotifyIconTitle ?? string.Empty;
      }
      set
      {
        _NotifyIconTitle = value;

        updateNotifyIconText();
      }
    }
    private string _NotifyIconDetails;
    private string NotifyIconDetails
    {
      get
      {
        return _NotifyIconDetails ?? string.Empty;
      }
      set
      {
        _NotifyIconDetails = value;

        updateNotifyIconText();
      }
    }
    private BackgroundWorker worker;
    private ManualResetEvent pause;
    // The UI thread's context: the worker hands it what touches the menus and forms.
    private SynchronizationContext uiContext;
    private Main _formMain;
    public Main FormMain
    {
      get
      {
        if (_formMain == null)
        {
          _formMain = new Main();
          _formMain.FormClosing += _MainForm_FormClosing;
        }
        return _formMain;
      }
    }

    private Preferences _formPreferences;
    private Preferences FormPreferences
    {
      get
      {
        if (_formPreferences == null)
        {
          _formPreferences = new Preferences();
          _formPreferences.FormClosing += _PrefForm_FormClosing;
        }
        return _formPreferences;
      }
    }

    private Paths _formPaths;
    private Paths FormPaths
    {
      get
      {
        if (_formPaths == null)
        {
          _formPaths = new Paths(SolroNor.Program.appConfig.UseDebugValues);
          _formPaths.FormClosing += _PathsForm_FormClosing;
        }
        return _formPaths;
      }
    }

    private PopupAuth _formPopupAuth;
    private PopupAuth FormPopupAuth
    {
      get
      {
        if (_formPopupAuth == null)
        {
          _formPopupAuth = new PopupAuth();
        }
        return _formPopupAuth;
      }
    }
    
    private List<SCBackupPath> _LocalBackupPaths;
    private List<SCBackupPath> LocalBackupPaths
    {
      get
      {
        if (_LocalBackupPaths == null)
        {
          _LocalBackupPaths = FormPaths.BackupPaths;
        }
        return _LocalBackupPaths;
      }
    }

    // We need to store local/cloud files for future on demand/manual syncs
    private List<CloudSyncFile> _CloudSyncFiles;
    private List<CloudSyncFile> CloudSyncFiles
    {
      get
      {
        return _CloudSyncFiles;
      }
      set
      {
        _CloudSyncFiles = value;
      }
    }

    private string cloudRootFolderId;
    private string cloudBackupRootFolderId;
    private string cloudBackupVersionFolderId;
    public BackupStatus BackupStatus;
    private Notifications appNotification;
    private DirectoryInfo LocalRootFolder;
    private bool IsOnDemand = false;
    int OnDemandLocalChanges = 0;
    int OnDemandCloudChanges = 0;

    public CustomApplicationContext()
    {
      InitializeContext();
    }
    private void InitializeContext()
    {
      components = new System.ComponentModel.Container();
      notifyIcon = new NotifyIcon(components)
      {
        ContextMenuStrip = new ContextMenuStrip(),
        Icon = Resources.AppIcon,
        Text = DefaultTooltip,
        Visible = true
      };
      notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
      notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
      notifyIcon.ContextMenuStrip.Items.Clear();
      notifyIcon.ContextMenuStrip.Items.Add("Open", null, openItem_Click);
      notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
      ToolStripButton tsbSignIn = new ToolStripButton("Sign In", null, signInItem_Click) { Name = "SignIn" };
      notifyIcon.ContextMenuStrip.Items.Add(tsbSignIn);
      ToolStripButton tsbLogout = new ToolStripButton("Logout", null, logoutItem_Click) { Name = "Logout" };
      notifyIcon.ContextMenuStrip.Items.Add(tsbLogout);
      notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
      ToolStripButton tsbPause = new ToolStripButton("Pause", null, pauseItem_Click) { Name = "Pause" };
      notifyIcon.ContextMenuStrip.Items.Add(tsbPause);
      ToolStripButton tsbResume = new ToolStripButton("Resume", null, resumeItem_Click) { Name = "Resume", Visible = false };
      notifyIcon.ContextMenuStrip.Items.Add(tsbResume);
      ToolStripButton tsbRestart = new ToolStripButton("Restart", null, restartItem_Click) { Name = "Restart" };
      notifyIcon.ContextMenuStrip.Items.Add(tsbRestart);
      notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
      notifyIcon.ContextMenuStrip.Items.Add("Exit", null, exitItem_Click);
      uiContext = SynchronizationContext.Current;
      BackupStatus = new BackupStatus();
      // The event starts signaled, so the worker runs until Pause resets it.
      pause = new ManualResetEvent(true);
      StartSync();
    }
    private void StartSync()
    {
      // Initialize and start the main background worker
      worker = new BackgroundWorker()
      {
        WorkerReportsProgress = true,
        WorkerSupportsCancellation = true
      };
      // Main event to sync folders
      worker.DoWork += Worker_DoWork;

      worker.ProgressChanged += Worker_ProgressChanged;
      worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
      IsOnDemand = false;
      // 0 triggers a full sync.
      worker.RunWorkerAsync(0);
    }

    private void Worker_DoWork(object sender, DoWorkEventArgs e)
    {
      try
      {
        int delay = int.Parse(e.Argument.ToString());
        bool success = true;
        bool isAuthorized = false;

        // Always reset the local backup paths when manually syncing.
        _LocalBackupPaths = null;
        FormPaths.BackupPaths = null;
        
        // A positive delay means a scheduled pass: auth, the local-path check and the cloud root
        // lookup are skipped, and the CloudProvider and folder ids from the last full sync are
        // reused.
        if (delay > 0)
        {
          if (!IsOnDemand)
          {
            worker.ReportProgress(0, "Next full sync at " + DateTime.Now.AddMilliseconds(delay).ToString("M/d/yy hh:mm:ss tt") + ".");
          }
          Thread.Sleep(delay);
        }
        else
        {
          // With delay 0, AddMilliseconds(0) just stamps the current time. Progress 0 sends this
          // to both the tray title and the form.
          worker.ReportProgress(0, DateTime.Now.AddMilliseconds(delay).ToString("M/d/yy hh:mm:ss tt"));
          // Initialize the cloud connection
          // This should automatically refresh
          CloudProvider = new CloudProviderWrapper(CloudProviderType.Types.GoogleDrive);
          var authFile = scAuthPath;
          isAuthorized = CloudProvider.Authorize(authFile);
          if (!isAuthorized)
          {
            if (FormPopupAuth.ShowDialog() == DialogResult.OK)
            {
              var credentialsResult = CloudProvider.GetCredentials(authFile, GetAuthOptions());
              isAuthorized = credentialsResult.IsSuccess;
              if (!isAuthorized)
              {
                worker.ReportProgress(0, credentialsResult.Details);
              }
            }
          }
          // Show the sign in or signed in menu items, on the UI thread that owns them
          uiContext.Send(x => DisplayAuthentication(!isAuthorized), null);
          success = isAuthorized;
          if (success)
          {
            if (!IsOnDemand)
            {
              worker.ReportProgress(0, CloudProvider.Name + " credentials verified...");
            }
            if (!IsOnDemand)
            {
              worker.ReportProgress(0, CloudProvider.Name + " connected...");
            }
          }
          else
          {
            // Setting e.Cancel makes RunWorkerCompleted report a cancellation. Without it, a
            // failed sign-in would look like a successful sync.
            if (!e.Cancel)
            {
              e.Cancel = true;
            }
          }
          
          // If success is still true, continue and check for local folders
          success = success && LocalBackupPaths.Any();
          if (success)
          {
            cloudRootFolderId = CloudProvider.GetFolderId("root");
            cloudBackupRootFolderId = CloudProvider.GetCreateFolder(cloudRootFolderId, "SolroNor").FolderId;
            if (!IsOnDemand)
            {
              worker.ReportProgress(0, "Syncing with " + CloudProvider.Name + "...");
            }
          }
          else
          {
            if (!e.Cancel)
            {
              worker.ReportProgress(0, "Error: The system could not find an installed version of Solid CAM.");
              // The e.Cancel check above keeps a failed sign-in from also showing the
              // missing-install error.
              e.Cancel = true;
            }
          }
        }
        if (success)
        {
          LoadPreferences();
        }

        // Check whether this computer registered itself with SolroNor
        // This data point can be used later to understand
        // when the client first registered with SolroNor
        if (!RegKeys.IsInSolroNor("Registered On"))
        {
          RegKeys.AddToSolroNor("Registered On", DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));
          appNotification = new Notifications(
            Notifications.NotificationType.Debug,
            userPreferences?.notificationEmail,
            AppShared.APP_NAME + " - New Computer",
            new string[]
            {
              "Alert!",
              "There is a new computer registered with " + AppShared.APP_NAME + ".",
              "The computer name is " + System.Environment.MachineName + "."
            },
            new string[]
            {
              "<h3>",
              "<p>",
              "<p>"
            },
            true
          );
          // Clearing toast leaves this registration alert with no desktop notification, only the
          // send done by Notifications.
          appNotification.toast = null;
          appNotification.Send();
        }

        // Reset the BackupStatus Object
        BackupStatus = new BackupStatus();

        // Pause the sync
        pause.WaitOne(Timeout.Infinite);

        // Cancelling flag
        if (worker.CancellationPending)
        {
          e.Cancel = true;
          success = false;
        }

        // Full synnc
        if (success)
        {
          // Log the last sync start
          RegKeys.AddToSolroNor("Last Sync Start", DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));

          // First, we need to check if the file exists and has at least one file.
          // If either fails, skip to the full sync.
          FileInfo csFileInfoTest = new FileInfo(Program.appContext.scFilesPath);
          // Anything 10 bytes or shorter, such as "[]", counts as holding no files and falls back
          // to a full sync. The full sync rewrites scFiles.json at its end.
          if (IsOnDemand && csFileInfoTest.Exists && csFileInfoTest.Length > 10)
          {
            List<CloudSyncFile> allFiles = AppShared.ReadJsonFromFile<List<CloudSyncFile>>(Program.appContext.scFilesPath);

            // Run the syncing agents
            OnDemandLocalChanges = RunLocalFileAgent(ref allFiles);
            OnDemandCloudChanges = RunCloudFileAgent(ref allFiles);

            worker.ReportProgress(3, "On demand sync last checked in at: " + DateTime.Now.ToString("hh:mm:ss tt"));

            // Write the SCFiles Db back to the file on disk
            if (OnDemandCloudChanges + OnDemandLocalChanges > 0)
            {
              AppShared.WriteJsonToFile(allFiles, Program.appContext.scFilesPath);
            }
          }
          else
          {
            CloudSyncFiles = new List<CloudSyncFile>();
            worker.ReportProgress(2, "Starting full sync...");
            // We need to loop through our client version numbers
            // That way, we can sync our directories sequentially.
            foreach (var localVersion in LocalBackupPaths
                .GroupBy(x => new { x.Version })
                .Select(x => x.Key.Version)
                .OrderByDescending(x => x)
                .ToList())
            {
              worker.ReportProgress(2, "*********************************");
              worker.ReportProgress(2, "VERSION: " + localVersion + " updating...");
              worker.ReportProgress(2, "*********************************");

              cloudBackupVersionFolderId = CloudProvider.GetCreateFolder(cloudBackupRootFolderId, "Version: " + localVersion).FolderId;

              foreach (var localRootPath in LocalBackupPaths
                .Where(x => x.Version == localVersion && x.IsActive)
                .ToList())
              {
                // Cancelling flag
                if (worker.CancellationPending)
                {
                  break;
                }

                // Process versions individually
                if (!localRootPath.IsProcessed)
                {
                  LocalRootFolder = new DirectoryInfo(localRootPath.FullPath);
                  // Outputs the new folders and new files processed in this loop
                  BackupStatus localStatusMessages = new BackupStatus();
                  // SyncFolderRecursive adds each folder's and file's counts to the global stats.
                  localStatusMessages = SyncFolderRecursive(LocalRootFolder, cloudBackupVersionFolderId);

                  // Cancelling flag
                  if (worker.CancellationPending)
                  {
                    e.Cancel = true;
                    success = false;
                  }
                }
              }

              // Cancelling flag
              if (worker.CancellationPending)
              {
                e.Cancel = true;
                success = false;
              }
            }
            // The whole list is written even after a cancel, so a canceled full sync leaves a
            // partial scFiles.json. The next on-demand pass reads it only if it is longer than 10
            // bytes.
            AppShared.WriteJsonToFile(CloudSyncFiles, Program.appContext.scFilesPath);
          }
        }
        // this way, workers complete handler is called
        if (worker.CancellationPending || !success)
        {
          if (isAuthorized)
          {
            worker.ReportProgress(0, "Back up canceled...");
          }
        }
        else
        {
          // Sync was successful
          // Last step, register this program to start up on boot. That way in case a full sync takes days, 
          // the user can shut off their computer and everything should still be fine
          RegKeys.AddToStartup(AppShared.APP_NAME, ExecutablePath);
        }
      }
      // show all other exceptions in the child thread
      catch (Exception exception)
      { // just rethrow... 
        AppShared.LogErrorToEventLog(exception);
        // Rethrowing sends the exception to RunWorkerCompleted as e.Error, which triggers the
        // error notification. Note that "throw exception" resets the stack trace.
        throw exception;
      }
    }

    private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // The progress-percentage value picks the output target: 0 is Default, 1 is NotifyIcon, 2 is
      // Form, 3 is Summary, and 4 is BackupStatus, which carries a two-item list of long and short
      // messages.
      switch (e.ProgressPercentage)
      {
        case (int)OutputType.NotifyIcon:
          notifyTitle(e.UserState.ToString());
          break;
        case (int)OutputType.Form:
          update(e.UserState.ToString());
          break;
        case (int)OutputType.Summary:
          summary(e.UserState.ToString(), string.Empty);
          break;
        case (int)OutputType.BackupStatus:
          // Only OutputType.BackupStatus sends a List<string>. Its first item goes to the form
          // summary and its second to the tray details.
          List<string> messages = (List<string>)e.UserState;
          summary(messages[0], messages[1]);
          break;
        case (int)OutputType.Default:
        default:
          output(e.UserState.ToString());
          break;
      }

      updateTime();
    }

    private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      if (e.Cancelled)
      {
        output("Backup to cloud was canceled");
        RegKeys.AddToSolroNor("Last Sync Cancellation", DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));
      }
      else
      {
        if (e.Error != null)
        {
          output($"An error occurred: {e.Error.Message}");
          RegKeys.AddToSolroNor("Last Sync Error", DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));

          appNotification = new Notifications(
            Notifications.NotificationType.Error,
            userPreferences?.notificationEmail,
            AppShared.APP_NAME + " - Sync Error",
            new string[]
            {
              "Uh oh!",
              "There was an issue with the " + AppShared.APP_NAME + " sync.",
              AppShared.ExceptionMessage(e.Error)
            },
            new string[]
            {
              "<h3>",
              "<p>",
              "<p><small>"
            },
            true
          );
          appNotification.Send();
          output("Notification sent to " + userPreferences?.notificationEmail + ".");
        }
        else
        {
          // A canceled or failed run never reaches this branch, so the minute loop stops until
          // Restart or Sign In starts the worker again.
          if (IsOnDemand)
          {
            // Light sync took place
            // Run it again in 1 minutes.
            worker.RunWorkerAsync(60 * 1000);
          }
          else
          {
            // Full sync complete.
            bool isFirstSyncCompleted = RegKeys.IsInSolroNor("Last Successful Sync");
            output("The sync completed in " + BackupStatus.ElapsedTimeMessage + ".");
            output(BackupStatus.Message() + " were synchronzied with the cloud." + Environment.NewLine);

            RegKeys.AddToSolroNor("Last Successful Sync", DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));

            appNotification = new Notifications(
              isFirstSyncCompleted ? Notifications.NotificationType.Success : Notifications.NotificationType.Sync,
              userPreferences.notificationEmail,
              AppShared.APP_NAME + " - Sync Complete",
              new string[]
              {
                "Congratulations!" + (Debugger.IsAttached ? " (DEBUG)" : string.Empty),
                "You have successfully completed " + (isFirstSyncCompleted ? "another " : "your first ") + AppShared.APP_NAME + " sync."
              },
              new string[]
              {
                "<h3>",
                "<p>"
              },
              true
            );
            appNotification.Send();
            output("Notification sent to " + userPreferences.notificationEmail + ".");

            output("Full sync complete. The system is now switching to on demand sync.");
            string statusMessage = "On demand sync started...";
            FormMain.completeBackup(statusMessage);
            NotifyIconDetails = statusMessage;
            IsOnDemand = true;
            // Switching IsOnDemand before restarting makes the next run skip auth and the full
            // sync and go through the scFiles agents. The 15-second argument makes DoWork sleep
            // first.
            worker.RunWorkerAsync(15*1000);
          }
        }
      }
    }

    private List<KeyValuePair<string, string>> GetAuthOptions()
    {
      var KVPs = new List<KeyValuePair<string, string>>();
      switch (CloudProvider.ProviderType)
      {
        case CloudProviderType.Types.GoogleDrive:
          // Create random value for oauth2 request
          string requestState = DALRITRO.Helpers.Windows.WinSecurity.randomDataBase64url(32);
          string codeVerifier = DALRITRO.Helpers.Windows.WinSecurity.randomDataBase64url(32);
          string codeChallenge = DALRITRO.Helpers.Windows.WinSecurity.base64urlencodeNoPadding(DALRITRO.Helpers.Windows.WinSecurity.sha256(codeVerifier));
          string defaultBrowserPath = RegKeys.GetDefaultBrowserPath();
          KVPs.Add(new KeyValuePair<string, string>("state", requestState));
          KVPs.Add(new KeyValuePair<string, string>("code_verifier", codeVerifier));
          KVPs.Add(new KeyValuePair<string, string>("code_challenge", codeChallenge));
          KVPs.Add(new KeyValuePair<string, string>("default_browser_path", defaultBrowserPath));
          break;
        case CloudProviderType.Types.MicrosoftOneDrive:
        default:
          break;
      }
      return KVPs;
    }

    private void LoadPreferences()
    {
      // Load user preferences
      userPreferences = FormPreferences.GetPreferences();
      // When no email is stored, the signed-in account's email is saved and used from this pass on.
      if (string.IsNullOrEmpty(userPreferences.notificationEmail))
      {
        FormPreferences.UpdatePreferences(userPreferences = new SCPref()
        {
          delay = userPreferences.delay,
          // Use notificationEmail to display errors about run app status errors to the end user efficiently
          // For testing purposes, we will take the google email account of the authenticated user
          notificationEmail = CloudProvider.GetUserEmail()
        });
      }
      if (!IsOnDemand)
      {
        worker.ReportProgress(0, "User Preferences loaded...");
      }
    }

    private BackupStatus SyncFolderRecursive(DirectoryInfo localFolder, string parentId)
    {
      try
      {
        BackupStatus BackupStatusLocal = new BackupStatus();
        string folderName = GetFolderNameRelativeToRoot(localFolder);
        GetCreateCloudFolderResult cloudFolder = CloudProvider.GetCreateFolder(parentId, localFolder.Name);
        worker.ReportProgress(2, folderName + " folder " + (cloudFolder.IsNew ? "created." : "syncing...") + Environment.NewLine + "----------");

        if (cloudFolder.IsNew)
        {
          // New folders are counted at once. Existing folders are counted only after their files,
          // as synced or skipped, depending on whether any file went up.
          BackupStatusLocal.Folders.New += 1;
          // We want to set this immediately after every folder creation
          BackupStatus.AddFolderResults(BackupStatusLocal.Folders);
        }

        
        // Output to the end user what we've found in the local and cloud folders so far
        worker.ReportProgress(4, new List<string>() { BackupStatus.Message(BackupStatusLocal), BackupStatus.MessageShort(BackupStatusLocal) });

        List<CloudSyncFile> initialCloudFolders = CloudProvider.GetSyncFileInfo(cloudFolder.FolderId);

        // Get subfolders and files
        List<DirectoryInfo> localSubFolders = localFolder.GetDirectories().ToList();
        List<FileInfo> localFiles = localFolder.GetFiles().ToList();
        // Find new subfolders and files to create
        List<CloudSyncFile> newRemoteFolders = CloudProvider.GetNewCloudFolders(initialCloudFolders, localSubFolders);
        List<CloudSyncFile> newRemoteFiles = CloudProvider.GetNewCloudFiles(initialCloudFolders, localFiles);
        CloudProvider.CreateNewFolders(localFolder, newRemoteFolders);
        // newRemoteFiles is passed by ref, so DownloadNewFiles may replace the list.
        CloudProvider.DownloadNewFiles(localFolder, ref newRemoteFiles);
        // The downloaded files are recorded too, so on-demand passes do not upload them as new.
        CloudSyncFiles.AddRange(newRemoteFiles);

        // iterate through files
        foreach (FileInfo file in localFiles)
        {
          // Pause the sync
          pause.WaitOne(Timeout.Infinite);

          // Cancelling flag
          if (worker.CancellationPending)
          {
            BackupStatusLocal.IsCancelling = true;
            return BackupStatusLocal;
          }

          // Files are matched to cloud entries by name within the folder. A file with no cloud
          // entry yet gets a new record under this cloud folder.
          CloudSyncFile csf = initialCloudFolders.Where(x => x.CloudFile.Name == file.Name).FirstOrDefault();
          if (csf == null)
          {
            csf = new CloudSyncFile(file, cloudFolder.FolderId);
          }
          else
          {
            csf.LocalFile = new SCFileInfo(file);
          }
          // Every local file is recorded, even a skipped one, because on-demand passes rebuild
          // their state from this list.
          CloudSyncFiles.Add(csf);

          // We need to maintain the file metadata, so only add the file contents if the file needs updating
          string localFileResult = "skipped";
          if (csf.IsNewLocalFile)
          {
            // Upload the file
            csf.CloudFile = CloudProvider.UploadFile(csf.CloudParentId, csf.LocalFile.Name, File.ReadAllBytes(csf.LocalFile.FullName));
            csf.RecordSyncToCloud(csf.CloudFile, csf.CloudFile.LastModDate.Value, csf.CloudFile.Size.Value);
            localFileResult = "uploaded";
          }
          else if (csf.HasPossibleChanges)
          {
            // We only need to access this property when we're checking the file contents
            try
            {
              localFileResult = CheckCloudSyncFile(ref csf);
            }
            catch (Exception e)
            {
              localFileResult = "error";
              // The error is classified by exception type name, so UnauthorizedAccessException and
              // similar types get the "access" suffix.
              if (e.GetType().Name.Contains("Access"))
              {
                localFileResult += " - access";
              }
            }
          }

          // Output to the end user what file was processed
          worker.ReportProgress(2, file.Name + " file " + localFileResult + ".");
          // Collect our folder statistics
          BackupStatusLocal.Files.New += localFileResult == "uploaded" ? 1 : 0;
          BackupStatusLocal.Files.SyncedToCloud += localFileResult == "synced to Cloud" ? 1 : 0;
          BackupStatusLocal.Files.SyncedFromCloud += localFileResult == "synced from Cloud" ? 1 : 0;
          BackupStatusLocal.Files.Skipped += localFileResult == "skipped" ? 1 : 0;
          BackupStatusLocal.Files.Error += localFileResult.Contains("error") ? 1 : 0;

          // Output to the end user what we've found in the local and cloud folders so far
          worker.ReportProgress(4, new List<string>() { BackupStatus.Message(BackupStatusLocal), BackupStatus.MessageShort(BackupStatusLocal) });
        }
        BackupStatus.AddFileResults(BackupStatusLocal.Files);

        // Add an extra condition here in case we did not upload anything
        if (!cloudFolder.IsNew)
        {
          // uploaded folder count
          if (BackupStatusLocal.Files.New + BackupStatusLocal.Files.SyncedToCloud > 0)
          {
            BackupStatusLocal.Folders.SyncedToCloud += 1;
          }
          else
          {
            BackupStatusLocal.Folders.Skipped += 1;
          }
          BackupStatus.AddFolderResults(BackupStatusLocal.Folders);
        }

        worker.ReportProgress(2, "----------" + Environment.NewLine + folderName + " folder update complete.");

        // iterate through folders
        foreach (DirectoryInfo subfolder in localSubFolders)
        {
          // Find active local paths
          var initialLevelRun = LocalBackupPaths.Where(x => x.FullPath == subfolder.FullName && x.IsActive && !x.IsProcessed).Any();

          // Find nested child paths that are new and that are active and that are Nth 
          // number of levels deep into the file path
          var findNestedChildrenInActivePaths = LocalBackupPaths
              .Where(x => 
              subfolder.FullName.StartsWith(x.FullPath + Path.DirectorySeparatorChar)
              && subfolder.FullName != x.FullPath
              && x.Level == Program.appContext.MaxPathLevels
              && x.IsActive
              && !x.IsProcessed
              ).Any();

          // Short-circuit: recursion runs only for selected subfolders, and a cancel from deeper
          // down stops the whole walk right away.
          if ((initialLevelRun || findNestedChildrenInActivePaths) && SyncFolderRecursive(subfolder, cloudFolder.FolderId).IsCancelling)
          {
            BackupStatusLocal.IsCancelling = true;
            return BackupStatusLocal;
          }
        }
        // The folder is marked processed only after all its children finish. A canceled walk
        // returns earlier and leaves it unprocessed.
        var currentLocalPath = LocalBackupPaths.Where(x => x.FullPath == localFolder.FullName && x.IsActive).FirstOrDefault();
        if (currentLocalPath != null)
        {
          currentLocalPath.IsProcessed = true;
        }
        return BackupStatusLocal;
      }
      // show all other exceptions in the child thread
      catch (Exception exception)
      { // just rethrow... 
        AppShared.LogErrorToEventLog(exception);
        throw exception;
      }
    }

    private string CheckCloudSyncFile(ref CloudSyncFile cloudSyncFile)
    {
      string output = "skipped";
      // Files with different sizes start as unequal. Same-size files are downloaded and compared
      // byte by byte.
      bool areEqual = cloudSyncFile.IsSameSize;

      // Check the file change
      // Only download the cloud file if there is some potential change
      FileCompareByteChunks fcbc = new FileCompareByteChunks();
      MemoryStream cloudFileMS = null;
      if (cloudSyncFile.IsSameSize)
      {
        FileInfo localFile = new FileInfo(cloudSyncFile.LocalFile.FullName);
        // Download the cloud file into memory
        cloudFileMS = CloudProvider.DownloadFile(cloudSyncFile.CloudFile.Id);

        // Create the stream compare
        fcbc = new FileCompareByteChunks(localFile, cloudFileMS);

        // Run the equality check
        areEqual = fcbc.Compare();
      }
      else
      {
        // We don't need to run any further notEqual checks. This should be the majority of cases without
        // any file updates. It's critical that we limit the number of downloads as much as possible.
        if (!cloudSyncFile.IsSameSize && cloudSyncFile.IsCloudNewer)
        {
          cloudFileMS = CloudProvider.DownloadFile(cloudSyncFile.CloudFile.Id);  
        }
      }

      if (!areEqual)
      {
        if (cloudSyncFile.IsLocalNewer)
        {
          cloudSyncFile.CloudFile = CloudProvider.UpdateFile(cloudSyncFile.CloudParentId, cloudSyncFile.CloudFile.Id, cloudSyncFile.LocalFile.Name, 
            cloudSyncFile.IsSameSize ? fcbc.fileContentsLocal : File.ReadAllBytes(cloudSyncFile.LocalFile.FullName));
          output = "synced to Cloud";
          cloudSyncFile.RecordSyncToCloud(cloudSyncFile.CloudFile, DateTime.Now, cloudSyncFile.LocalFile.Length);
        }
        else if (cloudSyncFile.IsCloudNewer)
        {
          // Previously, this block was using File.WriteAllBytes(csf.LocalFile.FullName, cloudFileMS.ToArray());
          // Turns out that method does not edit properties like creationtime or lastmodified date
          using (FileStream fs = new FileStream(cloudSyncFile.LocalFile.FullName, FileMode.Open, FileAccess.ReadWrite))
          {
            fs.SetLength(0);
            // This is required for Copy To
            cloudFileMS.Position = 0;
            cloudFileMS.CopyTo(fs);
          }
          output = "synced from Cloud";
          cloudSyncFile.RecordSyncFromCloud(new FileInfo(cloudSyncFile.LocalFile.FullName));
        }
      }
      else
      {
        // Equal content only refreshes the sync time. Neither side is touched.
        cloudSyncFile.LastSyncDate = DateTime.Now;
      }
      return output;
    }
    
    private string GetFolderNameRelativeToRoot(DirectoryInfo subFolder)
    {
      if (LocalRootFolder.FullName == subFolder.FullName)
      {
        return LocalRootFolder.Name;
      }
      else if (subFolder.FullName.Contains(LocalRootFolder.FullName))
      {
        // For a nested path this gives the part below the root. For example, root "C:\S" and
        // "C:\S\A\B" give "A\B".
        return subFolder.FullName.Replace(LocalRootFolder.FullName, string.Empty).TrimStart('\\');
      }
      else
      {
        return subFolder.Name;
      }
    }

    // Sync files that are on the file system
    private int RunLocalFileAgent(ref List<CloudSyncFile> allFiles)
    {
      int changeCount = 0;
      LocalFileChecker LocalFileChecker = new LocalFileChecker(allFiles);
      FileCheckerResult localAgentResult = LocalFileChecker.Run();
      for (int i = 0; i < localAgentResult.New.Count; i++)
      {
        CloudSyncFile newFile = localAgentResult.New[i];

        // Upload the file
        newFile.CloudFile = CloudProvider.UploadFile(newFile.CloudParentId, newFile.LocalFile.Name, File.ReadAllBytes(newFile.LocalFile.FullName));
        newFile.RecordSyncToCloud(newFile.CloudFile, DateTime.Now, newFile.LocalFile.Length);

        // Copy to AllFiles CloudSyncFile
        allFiles.Add(newFile);

        worker.ReportProgress(0, newFile.LocalFile.FullName + " uploaded to cloud at " + DateTime.Now.ToString("hh:mm:ss tt"));
        changeCount++;
      }
      for (int i = 0; i < localAgentResult.Update.Count; i++)
      {
        // Updates and deletes look up the stored record by local full path. The uploaded and
        // changed record replaces the state that is written back to scFiles.json.
        var csf = allFiles.Where(x => x.LocalFile.FullName == localAgentResult.Update[i].LocalFile.FullName).FirstOrDefault();
        // Update the file
        csf.CloudFile = CloudProvider.UpdateFile(csf.CloudParentId, csf.CloudFile.Id, csf.LocalFile.Name, File.ReadAllBytes(csf.LocalFile.FullName));
        csf.RecordSyncToCloud(csf.CloudFile, DateTime.Now, csf.LocalFile.Length);

        worker.ReportProgress(0, csf.LocalFile.FullName + " synced to cloud at " + DateTime.Now.ToString("hh:mm:ss tt"));
        changeCount++;
      }
      for (int i = 0; i < localAgentResult.Delete.Count; i++)
      {
        // Delete files on the cloud directory
        var csf = allFiles.Where(x => x.LocalFile.FullName == localAgentResult.Delete[i].LocalFile.FullName).FirstOrDefault();

        // Update the file
        CloudProvider.DeleteFile(csf.CloudFile.Id);
        // Removing the record after the cloud delete keeps the file from being handled again on
        // later passes.
        allFiles.Remove(csf);

        worker.ReportProgress(0, csf.LocalFile.FullName + " deleted from cloud at " + DateTime.Now.ToString("hh:mm:ss tt"));
        changeCount++;
      }

      return changeCount;
    }

    // Sync files that are on the cloud
    private int RunCloudFileAgent(ref List<CloudSyncFile> allFiles)
    {
      int changeCount = 0;
      CloudFileChecker CloudFileChecker = new CloudFileChecker(CloudProvider, allFiles, LocalBackupPaths);
      FileCheckerResult cloudAgentResult = CloudFileChecker.Run();

      foreach (var log in cloudAgentResult.Logs)
      {
        worker.ReportProgress(2, log);
      }

      CloudSyncFile csf = new CloudSyncFile();
      for (int i = 0; i < cloudAgentResult.New.Count; i++)
      {
        csf = cloudAgentResult.New[i];
        DownloadFromCloud(csf);

        // Copy to AllFiles CloudSyncFile
        allFiles.Add(csf);

        worker.ReportProgress(0, csf.LocalFile.FullName + " downloaded from cloud at " + DateTime.Now.ToString("hh:mm:ss tt"));
        changeCount++;
      }
      for (int i = 0; i < cloudAgentResult.Update.Count; i++)
      {
        // Cloud updates and deletes match by cloud file id, not by path.
        csf = allFiles.Where(x => x.CloudFile.Id == cloudAgentResult.Update[i].CloudFile.Id).FirstOrDefault();
        // Update the file
        DownloadFromCloud(csf);

        worker.ReportProgress(0, csf.LocalFile.FullName + " synced from cloud at " + DateTime.Now.ToString("hh:mm:ss tt"));
        changeCount++;
      }
      for (int i = 0; i < cloudAgentResult.Delete.Count; i++)
      {
        // Delete files on the cloud directory
        csf = allFiles.Where(x => x.CloudFile.Id == cloudAgentResult.Delete[i].CloudFile.Id).FirstOrDefault();
        FileInfo df = new FileInfo(csf.LocalFile.FullName);
        // This deletes the local file, because the cloud agent reported that the cloud copy was
        // removed.
        df.Delete();
        allFiles.Remove(csf);

        worker.ReportProgress(0, csf.LocalFile.FullName + " deleted at " + DateTime.Now.ToString("hh:mm:ss tt"));
        changeCount++;
      }

      return changeCount;
    }

    // Re-usable helper method for agents
    private void DownloadFromCloud(CloudSyncFile csf)
    {
      // The path is built from the cloud name, so a file renamed in the cloud is renamed on disk
      // before its bytes are written.
      string fullPath = Path.Combine(
                csf.LocalFile.Folder,
                csf.CloudFile.Name
              );

      MemoryStream cloudFileMS = CloudProvider.DownloadFile(csf.CloudFile.Id);
      if (fullPath != csf.LocalFile.FullName) File.Move(csf.LocalFile.FullName, fullPath);

      // Reset the local file
      using (FileStream fs = new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
      {
        fs.SetLength(0);
      }

      // Copy back to the file      
      using (FileStream fs = new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
      {
        cloudFileMS.Position = 0;
        cloudFileMS.CopyTo(fs);
      }

      // Record sync with the file's time set to the last modification time in Google
      File.SetLastWriteTime(fullPath, csf.CloudFile.LastModDate.Value);
      csf.RecordSyncFromCloud(fullPath, cloudFileMS.Length, csf.CloudFile.LastModDate);

      cloudFileMS.Close();
    }


    private void DisplayAuthentication(bool isLogout)
    {
      // MenuItem
      bool showMainMenu = !isLogout;
      var menuItems = notifyIcon.ContextMenuStrip.Items;
      // Sign In is shown only when signed out. Pause and Logout are shown only when signed in, and
      // Resume is always hidden, so any earlier pause state in the menu is cleared.
      menuItems["SignIn"].Visible = !showMainMenu;
      FormMain.signInToolStripMenuItem.Visible = !showMainMenu;
      menuItems["Pause"].Visible = showMainMenu;
      FormMain.pauseToolStripMenuItem.Visible = showMainMenu;
      menuItems["Resume"].Visible = false;
      FormMain.resumeToolStripMenuItem.Visible = false;
      menuItems["Logout"].Visible = showMainMenu;
      FormMain.logoutToolStripMenuItem.Visible = showMainMenu;
    }

    private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      //display notifyIcon's context menu
      e.Cancel = false;
    }

    private void NotifyIcon_DoubleClick(object sender, EventArgs e)
    {
      // Triggers when the user does a double click on the app icon
      ShowForm1();
    }

    private void openItem_Click(object sender, EventArgs e)
    {
      // Open the main window
      ShowForm1();
    }
    
    private void signInItem_Click(object sender, EventArgs e)
    {
      signIn();
    }
    public void signIn()
    {
      // The full sync that Restart starts reads the saved scauth.json and, when it no longer
      // works, asks to sign in again.
      restartMe();
    }

    private void logoutItem_Click(object sender, EventArgs e)
    {
      logout();
    }
    public void logout()
    {
      worker.ReportProgress(0, "User logged out at " + DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt") + "." + Environment.NewLine);
      // Pause is held while the auth file is deleted and the menus change, then released before
      // CancelAsync. A paused worker therefore wakes up and exits instead of staying blocked.
      pause.Reset();
      FileInfo fi = new FileInfo(scAuthPath);
      fi.Delete();
      string statusMessage = "Please sign in to continue...";
      FormMain.completeBackup(statusMessage);
      NotifyIconDetails = statusMessage;
      DisplayAuthentication(true);
      pause.Set();
      worker.CancelAsync();
    }

    private void pauseItem_Click(object sender, EventArgs e)
    {
      pauseMe();
    }
    public void pauseMe()
    {
      // Set the icons on the notify and form
      var notifyItems = notifyIcon.ContextMenuStrip.Items;
      notifyItems["Pause"].Visible = false;
      notifyItems["Restart"].Visible = false;
      notifyItems["Resume"].Visible = true;
      summary("Paused...", string.Empty);
      update("Paused at " + DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));
      pause.Reset();
    }

    private void resumeItem_Click(object sender, EventArgs e)
    {
      resumeMe();
    }
    public void resumeMe()
    {
      // Set the icons on the notify and form
      var notifyItems = notifyIcon.ContextMenuStrip.Items;
      notifyItems["Resume"].Visible = false;
      notifyItems["Pause"].Visible = true;
      notifyItems["Restart"].Visible = true;
      summary("Resuming...", string.Empty);
      update("Resumed at " + DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));
      pause.Set();
    }

    private void restartItem_Click(object sender, EventArgs e)
    {
      restartMe();
    }

    public void restartMe()
    {
      summary("Restarting...", string.Empty);
      update("Restarted at " + DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt"));
      // Reset then Set around CancelAsync wakes a worker blocked in pause.WaitOne, so it can see
      // the cancellation instead of waiting forever.
      pause.Reset();
      worker.CancelAsync();
      pause.Set();

      // This pumps messages until the worker has finished and RunWorkerCompleted has run.
      // RunWorkerAsync throws if it is called while the worker is still busy.
      while (worker.IsBusy)
      {
        System.Windows.Forms.Application.DoEvents();
      }
      IsOnDemand = false;
      worker.RunWorkerAsync(0);
    }

    private void exitItem_Click(object sender, EventArgs e)
    {
      // Quit without further ado.
      exitMe();
    }

    /// <summary>
    /// Process exitMe Cleanup
    /// </summary>
    public void exitMe()
    {
      this.ExitThread();
    }

    public void ShowForm1()
    {
      FormMain.Show();
      FormMain.Activate();
    }

    #region MainForm

    private void _MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      // We only Hide (not exitMe) when the app close X is hit
      FormMain.Hide();
      // Canceling the close keeps the form instance alive so it can be shown again from the tray.
      // Exit goes through ExitThread instead.
      e.Cancel = true;
    }

    #endregion /MainForm
    #region PrefForm
    public void ShowPreferences()
    {
      FormPreferences.Show();
      FormPreferences.Activate();      
      FormPreferences.LoadPreferences();
    }

    private void _PrefForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      FormPreferences.Hide();
      // We only Hide (not exitMe) when the app close X is hit
      e.Cancel = true;
    }
    #endregion /PrefForm

    #region PathsForm
    public void ShowPaths()
    {
      FormPaths.Show();
      FormPaths.Activate();
      FormPaths.LoadPaths();
    }

    private void _PathsForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      FormPaths.Hide();
      // We only Hide (not exitMe) when the app close X is hit
      e.Cancel = true;
    }
    #endregion /PathsForm
    #region PopupAuth
    public void ShowAuthForm()
    {
      // Only allow one instance at a time
      FormPopupAuth.ShowDialog();
      FormPopupAuth.Activate();
    }

    #endregion /PopupAuth


    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Any special dispose methods go here
        if (notifyIcon != null)
          notifyIcon.Dispose();
        if (components != null)
          components.Dispose();
      }
    }


    protected override void ExitThreadCore()
    {
      if (this.MainForm != null)
        this.MainForm.Close();

      notifyIcon.Visible = false;
      // Clearing the icon before the process ends stops a dead tray icon from staying until the
      // mouse passes over it.
      notifyIcon.Icon = null; // Do this to make the icon go away
      notifyIcon = null;

      base.ExitThreadCore();
    }

    /// <summary>
    /// Write output to NotifyIcon and Frm and Console
    /// </summary>
    public void output(string input)
    {
      notifyTitle(input);
      update(input);
    }

    /// <summary>
    /// Write output to NotifyIcon Title
    /// </summary>
    public void notifyTitle(string input)
    {
      // This trims the title against the 64 limit before updateNotifyIconText trims it again
      // against 63 minus the newline. A title of exactly the remaining length still gets cut a
      // second time there.
      NotifyIconTitle = input.Length < 64 - NotifyIconDetails.Length ? input : input.Substring(0, 64-NotifyIconDetails.Length);
    }

    /// <summary>
    /// Overwrite all output to the Form
    /// </summary>
    public void overwrite(string input)
    {
      FormMain.clearOutput();
      update(input);
    }

    /// <summary>
    /// Write output to Form
    /// </summary>
    public void update(string input)
    {
      FormMain.output(input);
    }

    /// <summary>
    /// Write summary to Form
    /// </summary>
    public void summary(string input, string inputShort)
    {
      FormMain.summary(input);
      NotifyIconDetails = string.IsNullOrEmpty(inputShort) ? input : inputShort;
    }

    /// <summary>
    /// Write output to NotifyIcon Details
    /// </summary>
    public void notifyDetails(string input)
    {
      NotifyIconDetails = input;
    }
    
    /// <summary>
    /// Pass timestamp to update the Elapsed time label box on the Form
    /// </summary>
    public void updateTime()
    {
      FormMain.updateTime(BackupStatus.ElapsedTimeMessage);
    }

    private void updateNotifyIconText()
    {
      int notifyIconDetailsLength = System.Environment.NewLine.Length + NotifyIconDetails.Length;
      int maxTitleLength = 63 - notifyIconDetailsLength;
      // NotifyIcon.Text must stay under 64 characters or WinForms throws, so the title is cut to
      // fit beside the newline and details. With 20 characters of details and a two-character
      // newline, the title may use up to 40 characters.
      notifyIcon.Text = NotifyIconTitle.Length < maxTitleLength ? NotifyIconTitle + Environment.NewLine + NotifyIconDetails : NotifyIconTitle.Substring(0, maxTitleLength) + Environment.NewLine + NotifyIconDetails;
    }
  }
}
