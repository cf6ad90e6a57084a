using System;

namespace SolroNor
{
  /// <summary>
  /// Counts of one kind of item, folders or files, by what the sync did with each.
  /// </summary>
  public class BackupCounts
  {
    public int New { get; set; }
    public int SyncedToCloud { get; set; }
    public int SyncedFromCloud { get; set; }
    public int Skipped { get; set; }
    public int Error { get; set; }

    public int Total
    {
      get { return New + SyncedToCloud + SyncedFromCloud + Skipped + Error; }
    }

    public BackupCounts Plus(BackupCounts counts)
    {
      return new BackupCounts
      {
        New = New + counts.New,
        SyncedToCloud = SyncedToCloud + counts.SyncedToCloud,
        SyncedFromCloud = SyncedFromCloud + counts.SyncedFromCloud,
        Skipped = Skipped + counts.Skipped,
        Error = Error + counts.Error
      };
    }

    public override string ToString()
    {
      return New + " new, " + SyncedToCloud + " synced to cloud, " + SyncedFromCloud + " synced from cloud, "
        + Skipped + " skipped, " + Error + " errors";
    }
  }

  /// <summary>
  /// Folder and file counts of one sync pass, and the time since the status was made.
  /// </summary>
  public class BackupStatus
  {
    private readonly DateTime startTime = DateTime.Now;

    public BackupCounts Folders { get; private set; } = new BackupCounts();
    public BackupCounts Files { get; private set; } = new BackupCounts();
    public bool IsCancelling { get; set; }

    public string ElapsedTimeMessage
    {
      get
      {
        TimeSpan elapsed = DateTime.Now - startTime;
        return (int)elapsed.TotalHours + elapsed.ToString(@"\:mm\:ss");
      }
    }

    public void AddFolderResults(BackupCounts folders)
    {
      Folders = Folders.Plus(folders);
    }

    public void AddFileResults(BackupCounts files)
    {
      Files = Files.Plus(files);
    }

    /// <summary>
    /// The totals, e.g. "2 folders (...) and 5 files (...)".
    /// </summary>
    public string Message()
    {
      return Folders.Total + " folders (" + Folders + ") and " + Files.Total + " files (" + Files + ")";
    }

    /// <summary>
    /// The running totals, counting the files of the folder in progress that are not yet added.
    /// </summary>
    public string Message(BackupStatus current)
    {
      BackupCounts files = Files.Plus(current.Files);
      return "So far " + Folders.Total + " folders and " + files.Total + " files (" + files + "); this folder: "
        + current.Files.Total + " files.";
    }

    /// <summary>
    /// The running totals short enough for the tray text beside its title.
    /// </summary>
    public string MessageShort(BackupStatus current)
    {
      return Folders.Total + " folders, " + (Files.Total + current.Files.Total) + " files";
    }
  }
}
