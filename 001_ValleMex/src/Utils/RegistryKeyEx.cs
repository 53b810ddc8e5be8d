/*
 * Wraps a RegistryKey together with its full path name and forwards most calls to it, turning a
 * null name into a no-op or a default result instead of an exception. Subkeys made with
 * CreateSubKey wrap the handle that the inner key returns, named Name + "\" + subKey. OpenSubKey
 * reopens by path through Reg64Utils from the stored Name. The caller owns the wrapper and
 * releases the handle with Close; after that, forwarded calls on the inner key throw
 * ObjectDisposedException.
 */
using System;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace ValleMex.Utils
{
    /// <summary>
    /// Registry key.
    /// </summary>
    public sealed class RegistryKeyEx
    {
        #region Members
        /// <summary>
        /// The registry key.
        /// </summary>
        private RegistryKey key;
        /// <summary>
        /// The name of this registry key.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// The number of values in this registry key.
        /// </summary>
        public int ValueCount
        {
            // Read live from the inner key on each access, so it reflects values added or removed
            // since the wrapper was made.
            get { return key.ValueCount; }
        }
        /// <summary>
        /// The number of subkeys of this registry key.
        /// </summary>
        public int SubKeyCount
        {
            get { return key.SubKeyCount; }
        }
        #endregion

        #region Additional Methods
        /// <summary>
        /// Make the registry key.
        /// </summary>
        /// <param name="rKey">Actual key that to be wrapped.</param>
        /// <param name="name">Full name of this key.</param>
        internal RegistryKeyEx(RegistryKey rKey, string name)
        {
            // Both checks mean every instance holds a key and a name. The constructor is internal,
            // so only code in this assembly can wrap keys.
            if (rKey == null)
                throw new ArgumentNullException("Null registry key");
            if (name == null)
                throw new ArgumentNullException("Null name");
            this.key = rKey;
            this.Name = name;
        }
        #endregion
        #region Proxy Methods
        public string[] GetValueNames()
        {
            return this.key.GetValueNames();
        }
        public string[] GetSubKeyNames()
        {
            return this.key.GetSubKeyNames();
        }
        public RegistryValueKind GetValueKind(string name)
        {
            // A null name returns Unknown instead of throwing; other names forward and throw as
            // RegistryKey does.
            if (name == null)
                return RegistryValueKind.Unknown;
            return this.key.GetValueKind(name);
        }
        public object GetValue(string name)
        {
            if (name == null)
                return null;
            return this.key.GetValue(name);
        }
        public object GetValue(string name, object defValue)
        {
            // A null name returns null, not defValue.
            if (name == null)
                return null;
            return this.key.GetValue(name, defValue);
        }
        public void SetValue(string name, object value)
        {
            // Null names make the set and delete calls do nothing silently.
            if (name == null)
                return;
            this.key.SetValue(name, value);
        }
        public void DeleteValue(string name, bool throwOnMissingValue = true)
        {
            if (name == null)
                return;
            // With the default of true, deleting a value that does not exist throws
            // ArgumentException.
            this.key.DeleteValue(name, throwOnMissingValue);
        }
        public void DeleteSubKey(string subKey)
        {
            if (subKey == null)
                return;
            // DeleteSubKey fails on a subkey that has children; DeleteSubKeyTree below removes it
            // recursively.
            this.key.DeleteSubKey(subKey);
        }
        public void DeleteSubKeyTree(string subKey)
        {
            if (subKey == null)
                return;
            this.key.DeleteSubKeyTree(subKey);
        }
        public void Close()
        {
            this.key.Close();
        }
        public RegistryKeyEx OpenSubKey(string subKey, bool writable = false)
        {
            if (subKey == null)
                return null;
            // Opened by path from this.Name rather than through the held handle, so the child
            // follows whatever key that name resolves to.
            return Reg64Utils.OpenRegKey(this.Name, subKey, writable);
        }
        public RegistryKeyEx CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck)
        {
            if (string.IsNullOrEmpty(subKey)) return null;
            // Empty names return null here, while OpenSubKey rejects only null. The name is joined
            // with a backslash, e.g. Name "A\B" and subKey "C" give "A\B\C". A null result from
            // the inner call makes the constructor throw ArgumentNullException.
            return new RegistryKeyEx(this.key.CreateSubKey(subKey, permissionCheck), this.Name + '\\' + subKey);
        }
        public RegistryKeyEx CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck, RegistrySecurity registrySecurity)
        {
            if (string.IsNullOrEmpty(subKey)) return null;
            return new RegistryKeyEx(this.key.CreateSubKey(subKey, permissionCheck, registrySecurity), this.Name + '\\' + subKey);
        }
        public RegistryKeyEx CreateSubKey(string subKey)
        {
            if (string.IsNullOrEmpty(subKey)) return null;
            return new RegistryKeyEx(this.key.CreateSubKey(subKey), this.Name + '\\' + subKey);
        }
        public override string ToString()
        {
            try
            {
                return this.Name;
            }
            catch
            {
            }
            return string.Empty;
        }
        #endregion
    }
}
