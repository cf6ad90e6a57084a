/*
 * Builds the list of folders to back up and lets the user tick which ones stay active. BackupPaths
 * takes the registry's paths, numbers them, walks their subfolders through AddWithSubfolders and
 * carries over each folder's saved active flag. LoadPaths turns that list into a tree grouped by
 * version. Save reads the checks back through CollectPaths, writes every shown folder and clears
 * the list so it is built again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Windows;

namespace SolroNor
{
  /// <summary>
  /// The backup folders: the registry's paths per version with their subfolders down to
  /// MaxPathLevels, each with an active check kept in User/scpaths.json.
  /// </summary>
  public partial class Paths : Form
  {
    private readonly bool useDebugValues;
    private List<SCBackupPath> _BackupPaths;

    public Paths(bool prmUseDebugValues)
    {
      InitializeComponent();
      useDebugValues = prmUseDebugValues;
    }

    /// <summary>
    /// Read again on first use after being set to null. The sync's worker thread reads it, so it
    /// touches no control.
    /// </summary>
    public List<SCBackupPath> BackupPaths
    {
      get
      {
        if (_BackupPaths == null)
        {
          // With no saved file every folder starts active, because AddWithSubfolders treats a
          // folder with no saved match as active.
          var savedPaths = AppShared.ReadJsonFromFile<List<SCBackupPath>>(Program.appContext.scPathsPath) ?? new List<SCBackupPath>();
          var backupPaths = new List<SCBackupPath>();
          var registryPaths = RegKeys.GetPathsFromRegistryCurrentUser(new List<string>());
          for (int i = 0; i < registryPaths.Count; i++)
          {
            // Priority counts from 1 in registry order, and subfolders are numbered the same way
            // within their parent.
            registryPaths[i].Priority = i + 1;
            AddWithSubfolders(registryPaths[i], backupPaths, savedPaths);
          }
          // Parents come before their subfolders, so the sync walks each tree from its top.
          _BackupPaths = backupPaths.OrderBy(x => x.SortOrder).ToList();
        }
        return _BackupPaths;
      }
      set
      {
        _BackupPaths = value;
      }
    }

    private void AddWithSubfolders(SCBackupPath backupPath, List<SCBackupPath> backupPaths, List<SCBackupPath> savedPaths)
    {
      // A saved entry matches only on both Version and FullPath, so the same folder under two
      // versions keeps two separate checks.
      var savedPath = savedPaths.Where(x => x.Version == backupPath.Version && x.FullPath == backupPath.FullPath).FirstOrDefault();
      backupPath.IsActive = savedPath == null || savedPath.IsActive;
      backupPaths.Add(backupPath);
      // A folder at MaxPathLevels or deeper is listed, but its subfolders are not; each subfolder
      // is one level deeper than its parent.
      if (backupPath.Level >= Program.appContext.MaxPathLevels) { return; }

      var subfolders = new DirectoryInfo(backupPath.FullPath).GetDirectories().OrderBy(x => x.Name).ToList();
      for (int i = 0; i < subfolders.Count; i++)
      {
        AddWithSubfolders(new SCBackupPath(backupPath.Version, backupPath.RegKeyName, subfolders[i].FullName, backupPath.Level + 1)
        {
          Parent = backupPath,
          Priority = i + 1
        }, backupPaths, savedPaths);
      }
    }

    public void LoadPaths()
    {
      pathsTreeView.Nodes.Clear();
      var nodes = new Dictionary<SCBackupPath, TreeNode>();
      foreach (var backupPath in BackupPaths)
      {
        // A top-level path goes under a version node, found by its Version key or made on first
        // use. Any other path needs its parent already in nodes, so BackupPaths must list parents
        // before their children.
        TreeNodeCollection parentNodes = backupPath.Parent == null
          ? (pathsTreeView.Nodes[backupPath.Version] ?? pathsTreeView.Nodes.Add(backupPath.Version, "Version: " + backupPath.Version)).Nodes
          : nodes[backupPath.Parent].Nodes;
        string text = backupPath.Parent == null ? backupPath.FullPath : backupPath.FolderName;
        // In debug mode the label also shows the version and the registry key name.
        TreeNode node = parentNodes.Add(useDebugValues ? text + " (" + backupPath.Version + ", " + backupPath.RegKeyName + ")" : text);
        node.Checked = backupPath.IsActive;
        node.Tag = backupPath;
        nodes[backupPath] = node;
      }
      pathsTreeView.ExpandAll();
    }

    private void saveButton_Click(object sender, EventArgs e)
    {
      var shownPaths = new List<SCBackupPath>();
      CollectPaths(pathsTreeView.Nodes, shownPaths);
      // Unchecked folders are saved too, so they stay inactive when the list is built again.
      AppShared.WriteJsonToFile(shownPaths, Program.appContext.scPathsPath);
      // The next pass reads the saved paths.
      BackupPaths = null;
      Close();
    }

    private static void CollectPaths(TreeNodeCollection treeNodes, List<SCBackupPath> shownPaths)
    {
      foreach (TreeNode node in treeNodes)
      {
        var backupPath = node.Tag as SCBackupPath;
        // Version nodes carry no Tag, so only folders are saved, but the children of every node
        // are still walked below.
        if (backupPath != null)
        {
          // This also changes the objects in the current list, before the setter drops it.
          backupPath.IsActive = node.Checked;
          shownPaths.Add(backupPath);
        }
        CollectPaths(node.Nodes, shownPaths);
      }
    }
  }
}
