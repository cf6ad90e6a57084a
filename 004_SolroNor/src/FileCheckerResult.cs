/*
 * Holds the outcome of a file comparison as three lists of cloud sync files, new, to update and to
 * delete, plus an optional list of log lines.
 */
using System.Collections.Generic;

namespace SolroNor
{
  public class FileCheckerResult
  {
    /// <summary>
    /// With this constructor, Logs stays null until it is set.
    /// </summary>
    public FileCheckerResult(List<DALRITRO.Helpers.CloudSyncFile> newFiles,
      List<DALRITRO.Helpers.CloudSyncFile> updateFiles, List<DALRITRO.Helpers.CloudSyncFile> deleteFiles)
    {
      New = newFiles;
      Update = updateFiles;
      Delete = deleteFiles;
    }

    public FileCheckerResult(List<DALRITRO.Helpers.CloudSyncFile> newFiles,
      List<DALRITRO.Helpers.CloudSyncFile> updateFiles, List<DALRITRO.Helpers.CloudSyncFile> deleteFiles,
      List<string> logs)
    {
      New = newFiles;
      Update = updateFiles;
      Delete = deleteFiles;
      Logs = logs;
    }

    public List<DALRITRO.Helpers.CloudSyncFile> New { get; set; }
    public List<DALRITRO.Helpers.CloudSyncFile> Update { get; set; }
    public List<DALRITRO.Helpers.CloudSyncFile> Delete { get; set; }
    public List<string> Logs { get; set; }
  }
}
