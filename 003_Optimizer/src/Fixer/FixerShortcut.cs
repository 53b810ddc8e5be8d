/*
 * Wraps a shell link COM object to test whether a shortcut file still resolves. TryResolve creates
 * the link, loads the file through its IPersistFile interface and calls IShellLinkW.Resolve,
 * succeeding only when Resolve returns zero. A static cancel flag, set by Stop and cleared by
 * Reset, makes TryResolve return true without opening the file.
 */
using System;
using System.Runtime.InteropServices;
using Optimizer.Utils;
using System.Runtime.InteropServices.ComTypes;

namespace Optimizer.Fixer
{
    class FixerShortcut
    {
        /// <summary>
        /// Load throws this type, so TryResolve can treat an unloadable file as unresolved without
        /// logging it.
        /// </summary>
        public class ShortcutException : Exception
        {
            public ShortcutException(string message)
                : base(message)
            {
            }

            public ShortcutException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }
        public static void Reset()
        {
            CancelRequested = false;
        }

        public static bool CancelRequested { get; private set; }

        private NativeClasses.IShellLinkW _link;

        public FixerShortcut()
        {
            _link = NativeClasses.CreateShellLink();
        }

        /// <summary>
        /// Sets the link target. A failing HRESULT is turned into an exception that is only logged,
        /// and the object is still constructed.
        /// </summary>
        public FixerShortcut(string path)
            : this()
        {
            try
            {
                Marshal.ThrowExceptionForHR(_link.SetPath(path));
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, ToString() + "\nConstructor");
            }
        }

        private IPersistFile AsPersist { get { return (IPersistFile)_link; } }

        /// <summary>
        /// Returns true, the same result as a resolved link, for a cancelled run or an empty name.
        /// Load failures give false silently, and other exceptions give false after being reported.
        /// </summary>
        public static bool TryResolve(string shortcutFileName)
        {
            if (CancelRequested)
                return true;
            if (string.IsNullOrEmpty(shortcutFileName))
                return true;
            try
            {
                FixerShortcut link = new FixerShortcut();
                link.Load(shortcutFileName);
                return link.Resolve();
            }
            catch (ShortcutException)
            {
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "ShortcutFixer\nTryResolve");
            }
            return false;
        }

        public void Load(string fileName)
        {
            try
            {
                AsPersist.Load(fileName, 0);
            }
            catch (Exception ex)
            {
                throw new ShortcutException("Couldn't load file", ex);
            }
        }

        /// <summary>
        /// Resolves with no owner window and a fixed flag value.
        /// </summary>
        public bool Resolve()
        {
            return Resolve(IntPtr.Zero, 1029);
        }

        /// <summary>
        /// Any non-zero HRESULT or any exception gives false.
        /// </summary>
        private bool Resolve(IntPtr hwnd, uint flags)
        {
            try
            {
                int hr = _link.Resolve(hwnd, flags);
                if (hr == 0)
                    return true;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, ToString() + "\nResolve");
            }
            return false;
        }

        public static void Stop()
        {
            CancelRequested = true;
        }
    }
}
