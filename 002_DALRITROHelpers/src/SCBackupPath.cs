/*
 * Models a folder selected for backup, linked to parent entries, and orders entries by a number
 * built from their Level and Priority. SortOrder is computed on first read and cached, and
 * changing this object's Level or Priority clears the cache. ParentPath and FolderName are derived
 * from FullPath on every read. IsProcessed is a per-run flag that is not persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DALRITRO.Helpers
{
    public class SCBackupPath
    {
        private int _Level;
        private int _Priority;
        private double? _SortOrder;
        public SCBackupPath Parent { get; set; }
        public string Version { get; set; }
        public string FullPath { get; set; }
        public string ParentPath
        {
            get
            {
                // Directory.GetParent returns null for a root path, so this getter throws for a
                // drive root.
                return Directory.GetParent(FullPath).FullName;
            }
        }
        public string FolderName
        {
            get
            {
                var dirInfo = new DirectoryInfo(FullPath);
                return dirInfo.Name;
            }
        }
        public int Level
        {
            get { return _Level; }
            set
            {
                _Level = value;
                // Clearing the cache makes the next SortOrder read recompute. Only this object's
                // own setters clear it, so a changed ancestor does not refresh a cached value
                // here.
                _SortOrder = null;
            }
        }
        public int Priority
        {
            get { return _Priority; }
            set
            {
                _Priority = value;
                _SortOrder = null;
            }
        }
        public double SortOrder
        {
            get
            {
                if (_SortOrder == null) _SortOrder = SetSortOrder();
                return _SortOrder.Value;
            }
            set
            {
                _SortOrder = value;
            }
        }
        /// <summary>
        /// Each ancestor adds Priority / 10^(Level-1). For a Level 1 parent with Priority 3 and a
        /// Level 2 child with Priority 5, the result is 3 + 0.5 = 3.5. A Level 1 entry returns its
        /// Priority and ignores any Parent.
        /// </summary>
        public double SetSortOrder()
        {
            double retResult = 0;
            var lst = new List<SCBackupPath>();
            var objParent = this.Parent;

            if (this.Level == 1)
            {
                retResult = this.Priority;
            }
            else
            {
                while (objParent != null)
                {
                    lst.Add(objParent);
                    objParent = objParent.Parent;
                }
                foreach (var item in lst.OrderBy(x => x.Level))
                {
                    retResult += (item.Priority / Math.Pow(10, item.Level - 1));
                }
                // Priorities below Level 1 must stay within 0 to 9 to keep order. A Level 2
                // Priority of 12 under parent 3 gives 4.2, which lands among the children of a
                // Priority 4 parent.
                retResult += (this.Priority / Math.Pow(10, this.Level - 1));
            }

            return retResult;
        }
        public bool IsActive { get; set; }
        public string RegKeyName { get; set; }
        /// <summary>
        /// Never saved, so it is false after every load.
        /// </summary>
        [JsonIgnore()]
        public bool IsProcessed { get; set; }

        public SCBackupPath() { }

        /// <summary>
        /// The key becomes RegKeyName and the value becomes FullPath, at Level 1.
        /// </summary>
        public SCBackupPath(string prmVersion, KeyValuePair<string, string> prmLocalPath)
            : this(prmVersion, prmLocalPath.Key, prmLocalPath.Value, 1)
        {

        }
        public SCBackupPath(string prmVersion, string prmRegKeyName, string prmRegKeyValueName, int prmLevel) : this()
        {
            this.Version = prmVersion;
            this.RegKeyName = prmRegKeyName;
            this.FullPath = prmRegKeyValueName;
            this.Level = prmLevel;
            this.IsActive = true;
        }
    }
}
