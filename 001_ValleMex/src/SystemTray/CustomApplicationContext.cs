/*
 * Runs the program as a tray application: a notification-area icon with a translated context menu
 * keeps the message loop alive. The main web form is created, told whether to scan on launch, and
 * reopened from the icon. Menu items and clicks forward to the form and its presenter, and closing
 * the form clears the mainForm field so later show requests do nothing. Exit ends the message
 * loop, and disposal releases the icon and presenter and then kills the current process.
 */
using System;
using System.Windows.Forms;
using ValleMex.GUI.Forms;
using ValleMex.UI.Toasters;
using ValleMex.UserSettings;
using System.Drawing;
using ValleMex.Language;

namespace ValleMex.SystemTray
{
    public class CustomApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Loaded from the startup folder when the tray icon is built; if the file is missing,
        /// building the icon throws and the context is never created.
        /// </summary>
        private static readonly string IconFileName   = Application.StartupPath + "\\icon.ico";
        private static readonly string DefaultTooltip = "Driver Whiz";
        private WebForm mainForm;
        private System.ComponentModel.IContainer components;
        private NotifyIcon notifyIcon;
        public static string LanguageCode = GeneralSettings.GetInstance().Language.Value.ToString();
        /// <summary>
        /// The tray icon is set up first so it exists when the toaster manager receives it at the
        /// end. When silent is true the launch scan is disabled; otherwise a launch scan is
        /// requested with isDailyScan passed on.
        /// </summary>
        public CustomApplicationContext(bool silent, bool isLaunchOnBoot, bool isScheduled, bool isDailyScan)
        {
            InitializeContext();
            mainForm = new WebForm();
            mainForm.Closed += mainForm_Closed;
            if (silent)
                mainForm.Presenter.DisableScanOnLaunch();
            else
                mainForm.Presenter.StartScanOnLaunch(isDailyScan);

            mainForm.Presenter.IsLaunchedOnBoot = isLaunchOnBoot;
            ToastersManager.GetInstance().SetNotifyIcon(notifyIcon);
        }

        /// <summary>
        /// Forces the menu to open each time by clearing any cancel request for this event.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = false;
        }

        private void ShowMainForm()
        {
            // mainForm is null once the form has closed, so showing is skipped instead of touching
            // a closed form.
            if (mainForm == null) return;
            mainForm.ShowWindowInFront(true);
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowMainForm();
        }

        /// <summary>
        /// Opens the context menu through NotifyIcon's private ShowContextMenu method, which
        /// depends on the internal member name of the framework. If that name changes, showContextMenu is null
        /// and the Invoke call throws.
        /// </summary>
        private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                System.Reflection.MethodInfo showContextMenu = typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                showContextMenu.Invoke(notifyIcon, null);
            }
            else if (e.Button == MouseButtons.Left)
                ShowMainForm();
        }
        private void openToolStrip_Click(object sender, System.EventArgs e)
        {
            ShowMainForm();
        }
        private void updateToolStrip_Click(object sender, System.EventArgs e)
        {
            // Brings the form to the front first, as the scan item below also does, then hands the
            // request to the presenter.
            mainForm.ShowWindowInFront(true);
            mainForm.Presenter.OnCheckForUpdatesClick();
        }
        private void helpToolStrip_Click(object sender, System.EventArgs e)
        {
            mainForm.Presenter.OpenSupportFile();
        }
        private void scanStartToolStrip_Click(System.Object sender, System.EventArgs e)
        {
            mainForm.ShowWindowInFront(true);
            mainForm.Presenter.StartScanFromTaskBar();
        }
        private void exitToolStrip_Click(object sender, System.EventArgs e)
        {
            // ExitThread ends the message loop, and hiding the icon keeps it from lingering in the
            // notification area after the program ends.
            this.ExitThread();
            notifyIcon.Visible = false;

            if (mainForm != null)
            {
                mainForm.Close();
            }
        }
        private void mainForm_Closed(object sender, System.EventArgs e)
        {
            mainForm = null;
        }
        private void InitializeContext()
        {
            components = new System.ComponentModel.Container();
            // Adding the icon to components ties its lifetime to the container, so Dispose
            // releases it together with the container.
            notifyIcon = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = new Icon(IconFileName),
                Text = DefaultTooltip,
                Visible = true
            };
            // Right clicks are routed through MouseUp below, while left clicks and double clicks
            // both open the main form.
            notifyIcon.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(ContextMenuStrip_Opening);
            notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
            notifyIcon.MouseUp += new MouseEventHandler(notifyIcon_MouseUp);

            System.Windows.Forms.ToolStripMenuItem openToolStrip = new System.Windows.Forms.ToolStripMenuItem(ValleMex.Language.translate.getLangString("Open Driver Whiz",LanguageCode));
            System.Windows.Forms.ToolStripMenuItem scanToolStrip = new System.Windows.Forms.ToolStripMenuItem(ValleMex.Language.translate.getLangString("Scan For Driver Updates", LanguageCode));
            System.Windows.Forms.ToolStripMenuItem updateToolStrip = new System.Windows.Forms.ToolStripMenuItem(ValleMex.Language.translate.getLangString("Update Now",LanguageCode));
            System.Windows.Forms.ToolStripMenuItem helpToolStrip = new System.Windows.Forms.ToolStripMenuItem(ValleMex.Language.translate.getLangString("Help",LanguageCode));
            System.Windows.Forms.ToolStripMenuItem exitToolStrip = new System.Windows.Forms.ToolStripMenuItem(ValleMex.Language.translate.getLangString("Exit",LanguageCode));

            openToolStrip.Click += new System.EventHandler(this.openToolStrip_Click);
            scanToolStrip.Click += new System.EventHandler(this.scanStartToolStrip_Click);
            updateToolStrip.Click += new System.EventHandler(this.updateToolStrip_Click);
            helpToolStrip.Click += new System.EventHandler(this.helpToolStrip_Click);
            exitToolStrip.Click += new System.EventHandler(this.exitToolStrip_Click);
  
            // Menu order, top to bottom: open, scan, update, help, a separator, then exit.
            notifyIcon.ContextMenuStrip.Items.Add(openToolStrip);
            notifyIcon.ContextMenuStrip.Items.Add(scanToolStrip);
            notifyIcon.ContextMenuStrip.Items.Add(updateToolStrip);
            notifyIcon.ContextMenuStrip.Items.Add(helpToolStrip);
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add(exitToolStrip);

        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (mainForm != null)
            {
                mainForm.Presenter.Dispose();
            }
            // Killing the current process ends the program right here, so nothing after the
            // disposal of this context runs.
            System.Diagnostics.Process.GetCurrentProcess().Kill(); 
        }
    }
}
