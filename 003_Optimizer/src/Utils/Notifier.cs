/*
 * Shows warnings and errors to the user in modal message boxes. A message is titled with the
 * product name, and an exception with its Source. The DebugError overloads have empty bodies and
 * show nothing.
 */
using System;
using System.Windows.Forms;

namespace Optimizer.Utils
{
    public static class Notifier
    {
        public static void DebugError(Exception ex)
        {
        }

        public static void DebugError(string message)
        {
        }
        public static void Warn(string message)
        {
            Show(message, MessageBoxIcon.Exclamation);
        }
        public static void Error(Exception ex)
        {
            Show(ex, MessageBoxIcon.Hand);
        }
        public static void Error(string message)
        {
            Show(message, MessageBoxIcon.Hand);
        }

        private static void Show(Exception ex, MessageBoxIcon icon)
        {
            // Shows the exception's full ToString text, including any inner exception and stack
            // trace.
            MessageBox.Show(ex.ToString(), ex.Source, MessageBoxButtons.OK, icon);
        }

        private static void Show(string message, MessageBoxIcon icon)
        {
            MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, icon);
        }
    }
}
