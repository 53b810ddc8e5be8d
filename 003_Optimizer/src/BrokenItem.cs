using Optimizer.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Optimizer
{
    /// <summary>
    /// Holds the information of broken problem
    /// </summary>
    public class BrokenItem
    {
        /// <summary>
        /// Returns/Sets the type of the problem.
        /// </summary>
        public ScanSections Section { get; private set; }

        /// <summary>
        /// Gets/Sets the value whether problem fix is enabled or not
        /// </summary>
        public bool FixEnabled { get; set; }

        /// <summary>
        /// Gets/Sets the value whether the problem is fixed or not
        /// </summary>
        public bool IsFixed { get; set; }

        /// <summary>
        /// Gets the name of the root registry key
        /// </summary>
        public String Root { get; private set; }

        /// <summary>
        /// Gets the opened registry key of the item
        /// </summary>
        public RegistryKeyEx RegKey { get; private set; }

        /// <summary>
        /// Gets/Sets the path to the problem
        /// </summary>
        public string SubKey { get; private set; }

        /// <summary>
        /// Gets/Sets the path to the problem
        /// </summary>
        public string ValueName { get; private set; }

        /// <summary>
        /// Gets/Sets the description of the problem
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the value whether the item is safe
        /// </summary>
        public bool IsSafe { get; private set; }

        /// <summary>
        /// Gets the kind of item
        /// </summary>
        public BrokenItemType Type { get; private set; }

        /// <summary>
        /// Creates an instance of problem for the given registry 
        /// with the given path and description if checked.
        /// </summary>
        /// <param name="description">Description of the problem</param>
        /// <param name="root">Registry holding the problem</param>
        /// <param name="subkey">path to problem</param>
        public BrokenItem(ScanSections section, BrokenItemType type, string description, RegistryKeyEx root, string subkey, string value, bool fixEnabled = false, bool isSafe = false)
        {
            Section = section;
            Description = description;
            Type = type;

            // Null sub-key and value names are stored as empty strings, so the ignore-list
            // comparisons and ToString never see null.
            SubKey = subkey != null ? subkey : "";
            ValueName = value != null ? value : "";
            FixEnabled = fixEnabled;
            IsFixed = false;
            IsSafe = isSafe;

            try
            {
                // Only registry-backed items open a key; file items keep Root and RegKey null.
                if (type == BrokenItemType.RegistryKey || type == BrokenItemType.RegistryValue || type == BrokenItemType.TaskScheduler)
                {
                    // Task scheduler items open the root path itself read-only, and the sub-key is
                    // not appended.
                    if(section == ScanSections.TaskScheduler)
                    {
                        Root = root.Name;
                        RegKey = Reg64Utils.OpenRegKey(Root, false);
                    }
                    else if (root != null)
                    {
                        Root = root.Name;
                        // Other registry items open root plus sub-key writable, because the fixer
                        // may delete from them.
                        RegKey = Reg64Utils.OpenRegKey(Root, subkey, true);
                    }
                }
            }
            catch (Exception e)
            {
                Notifier.DebugError(e);
            }
        }

        /// <summary>
        /// For files, the path is stored in SubKey and the file name in ValueName, and fixing is
        /// enabled by default.
        /// </summary>
        public BrokenItem(ScanSections section, string description, string fileName, string filePath, bool fixEnabled = true):
            this(section, BrokenItemType.File, 
            description, null, 
            filePath, fileName, fixEnabled)
        {
        }

        /// <summary>
        /// Gets the string value containing key and path and description if checked.
        /// </summary>
        /// <returns>The string value of problem</returns>
        public override string ToString()
        {
            try
            {
                switch (Type)
                {
                    case BrokenItemType.RegistryKey:
                        // Registry items without a Root fall through to the default object text.
                        if (Root != null)
                            return $"{Root}\\{SubKey}";
                        break;
                    case BrokenItemType.RegistryValue:
                        if (Root != null)
                            return $"{Root}\\{SubKey} : {ValueName}";
                        break;
                    case BrokenItemType.File:
                    case BrokenItemType.Shortcut:
                        return $"{ValueName} in {SubKey}";
                }
            }
            catch {}
            return base.ToString();
        }
    }

    /// <summary>
    /// Holds the information of list of problems
    /// </summary>
    public class BrokenItems : List<BrokenItem>
    {
        /// <summary>
        /// Returns the type and count of problems in the form of string
        /// </summary>
        /// <returns>string value of problems</returns>
        public override string ToString()
        {
            return $"Broken Items : {Count}";
        }
    }
}
