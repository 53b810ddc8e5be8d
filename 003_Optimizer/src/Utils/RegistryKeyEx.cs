/*
 * Wraps an open RegistryKey together with its full path name, so a key can be shown or reopened by
 * name through Reg64Utils. Most members forward to the wrapped key. A null name or subkey makes
 * them return a default or do nothing instead of calling through. The owner ends use with Close,
 * after which forwarded calls fail as they would on a closed RegistryKey.
 */
using Microsoft.Win32;
using System;
using System.Security.AccessControl;

namespace Optimizer.Utils
{
    public sealed class RegistryKeyEx
    {
        private RegistryKey key;
        public string Name { get; private set; }
        public int ValueCount { get { return key.ValueCount; } }

        public int SubKeyCount { get { return key.SubKeyCount; } }
        /// <summary>
        /// Internal, so only code in this assembly creates instances. Both arguments are required,
        /// and null throws ArgumentNullException.
        /// </summary>
        internal RegistryKeyEx(RegistryKey rKey, string name)
        {
            if (rKey == null)
                throw new ArgumentNullException("Null registry key");
            if (name == null)
                throw new ArgumentNullException("Null name");
            this.key = rKey; this.Name = name;
        }
        public string[] GetValueNames()
        {
            return key.GetValueNames();
        }
        public string[] GetSubKeyNames()
        {
            return key.GetSubKeyNames();
        }
        public RegistryValueKind GetValueKind(string name)
        {
            if (name == null)
                return RegistryValueKind.Unknown;
            else
                return key.GetValueKind(name);
        }
        public object GetValue(string name)
        {
            if (name == null)
                return null;
            else
                return key.GetValue(name);
        }
        /// <summary>
        /// A null name returns null, not defValue.
        /// </summary>
        public object GetValue(string name, object defValue)
        {
            if (name == null)
                return null;
            else
                return key.GetValue(name, defValue);
        }
        public void SetValue(string name, object value)
        {
            if (name == null)
                return;
            else
                key.SetValue(name, value);
        }

        /// <summary>
        /// By default a missing value throws; pass false to ignore it.
        /// </summary>
        public void DeleteValue(string name, bool throwOnMissingValue = true)
        {
            if (name == null)
                return;
            else
                key.DeleteValue(name, throwOnMissingValue);
        }

        /// <summary>
        /// Unlike DeleteSubKeyTree below, RegistryKey.DeleteSubKey throws if the subkey still has
        /// child keys.
        /// </summary>
        public void DeleteSubKey(string subKey)
        {
            if (subKey == null)
                return;
            else
                key.DeleteSubKey(subKey);
        }

        public void DeleteSubKeyTree(string subKey)
        {
            if (subKey == null)
                return;
            else
                key.DeleteSubKeyTree(subKey);
        }

        public void Close()
        {
            key.Close();
        }

        /// <summary>
        /// Opens the child through Reg64Utils, joining it to this key's Name, rather than through
        /// the wrapped key. A null subKey returns null.
        /// </summary>
        public RegistryKeyEx OpenSubKey(string subKey, bool writable = false)
        {
            if (subKey == null)
                return null;
            else
                return Reg64Utils.OpenRegKey(Name, subKey, writable);
        }

        /// <summary>
        /// The child's Name is this Name plus a backslash and subKey. For example,
        /// "HKEY_CURRENT_USER\Software" and "App" give "HKEY_CURRENT_USER\Software\App". If
        /// RegistryKey.CreateSubKey returns null, the constructor throws ArgumentNullException. A
        /// null or empty subKey returns null.
        /// </summary>
        public RegistryKeyEx CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck)
        {
            if (String.IsNullOrEmpty(subKey))
                return null;
            else
                return new RegistryKeyEx(key.CreateSubKey(subKey, permissionCheck), this.Name + '\\' + subKey);
        }

        public RegistryKeyEx CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck, RegistrySecurity registrySecurity)
        {
            if (String.IsNullOrEmpty(subKey))
                return null;
            else
                return new RegistryKeyEx(key.CreateSubKey(subKey, permissionCheck, registrySecurity), this.Name + '\\' + subKey);
        }

        public RegistryKeyEx CreateSubKey(string subKey)
        {
            if (String.IsNullOrEmpty(subKey))
                return null;
            else
                return new RegistryKeyEx(key.CreateSubKey(subKey), this.Name + '\\' + subKey);
        }

        /// <summary>
        /// Name is set only in the constructor, which rejects null, so this returns the full path.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return Name;
            }
            catch { }
            return String.Empty;
        }

    }
}
