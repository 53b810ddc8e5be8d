using Optimizer.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Optimizer
{
    /// <summary>
    /// Process-wide list of items the user chose to keep out of fixing; a duplicate Add, by
    /// Contains, is ignored.
    /// </summary>
    public class IgnoredItems
    {
        /// <summary>
        /// Singleton instance of this class
        /// </summary>
        private static IgnoredItems _this = null;

        /// <summary>
        /// Instance of the problem list
        /// </summary>
        private BrokenItems _problems = new BrokenItems();

        /// <summary>
        /// This class is a singleton , use GetInstance()
        /// </summary>
        private IgnoredItems() { }

        /// <summary>
        /// Returns the singleton instance of this class
        /// </summary>
        /// <returns>Instance of this class</returns>
        public static IgnoredItems GetInstance()
        {
            // Lazy creation without a lock; two threads calling at the same moment could each
            // create an instance.
            if (_this != null)
            {
                return _this;
            }
            _this = new IgnoredItems();
            return _this;
        }

        /// <summary>
        /// Returns the list of ignored items
        /// </summary>
        public BrokenItems List
        {
            get
            {
                return _problems;
            }
        }

        /// <summary>
        /// Adds a file or registry key/value to the delete ignorance list.
        /// </summary>
        /// <param name="item">Problem of registry to be ignored</param>
        public void Add(BrokenItem item)
        {
            if (Contains(item) == false)
            {
                _problems.Add(item);
            }
        }

        /// <summary>
        /// Checks if a file or registry key/value is already listed in the delete ignorance list.
        /// </summary>
        /// <param name="item">item to check</param>
        public bool Contains(BrokenItem item)
        {
            bool itemExists = false;

            //Check whether the registry key is already in ignored list
            foreach (BrokenItem ignored in _problems)
            {
                // Items only match when their types are equal, and each type compares a different
                // set of fields.
                if(ignored.Type == item.Type)
                {
                    switch (ignored.Type)
                    {
                        case BrokenItemType.File:
                        case BrokenItemType.Shortcut:
                            // Files and shortcuts match on SubKey, which holds the folder path, so
                            // the file name is not compared.
                            if (ignored.SubKey == item.SubKey)
                            {
                                itemExists = true;
                            }
                            break;
                        case BrokenItemType.RegistryKey:
                            // Registry keys match on Root, SubKey and ValueName.
                            if (ignored.Root == item.Root && ignored.SubKey == item.SubKey && ignored.ValueName == item.ValueName)
                            {
                                itemExists = true;
                            }
                            break;
                        case BrokenItemType.RegistryValue:
                            // Registry values match on Root, SubKey and ValueName.
                            if (ignored.Root == item.Root && ignored.SubKey == item.SubKey && ignored.ValueName == item.ValueName)
                            {
                                itemExists = true;
                            }
                            break;
                        // Temporary-file entries match on Description; any other type never
                        // matches.
                        case BrokenItemType.TemporaryFiles:
                            if (ignored.Description == item.Description)
                            {
                                itemExists = true;
                            }
                            break;
                    }
                }        
            }
            return itemExists;
        }
    }
}
