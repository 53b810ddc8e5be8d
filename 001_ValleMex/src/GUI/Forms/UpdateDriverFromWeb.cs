/*
 * Hosts a web page in a borderless, topmost window and lets that page's script call this form's
 * public methods. The form starts hidden. Once the page reports it has loaded through
 * OnCompleteLoading, the form sends the device name and browser type into the page as JSON and
 * then brings itself to the front. The page's mouse callbacks move the window, since it has no
 * border or title bar to drag.
 */
using ValleMex.MVP;
using ValleMex.UI.Popups;
using ValleMex.Utils;
using ValleMex.Utils.Helpers;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValleMex.GUI.Forms
{
    /// <summary>
    /// ComVisible is needed because the WebBrowser exposes this instance to page script through
    /// ObjectForScripting, which requires a COM-visible class.
    /// </summary>
    [ComVisible(true)]
    public class UpdateDriverFromWeb : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Drag state: the flag is set only by a left-button press and cleared on mouse up or mouse
        /// out. The coordinates hold the press point.
        /// </summary>
        private bool _dragMouse;
        private int _mouseY;
        private int _mouseX;

        private string _deviceName;

        private WebBrowser webBrowser1;
        private BackgroundWorker backgroundWorker1;

        public UpdateDriverFromWeb(string deviceName)
        {
            // The name stays empty until the last line of the constructor, after the page
            // navigation has already started.
            _deviceName = "";
            InitializeComponent();

            FormBorderStyle = FormBorderStyle.None;

            DoubleBuffered = true;

            webBrowser1.WebBrowserShortcutsEnabled = false;
            webBrowser1.IsWebBrowserContextMenuEnabled = false;
            webBrowser1.ScriptErrorsSuppressed = true;
            webBrowser1.ObjectForScripting = this;

            webBrowser1.Navigate(new Uri(UIPages.UpdateFromWeb));
            webBrowser1.DocumentCompleted += WebBrowser_DocumentCompleted;

            // Showing and then hiding the form creates its window handle without leaving it on
            // screen. ShowWindowInFront needs that handle before it can BeginInvoke.
            Visible = true;
            Visible = false;

            // Keeps X and places the form's bottom edge 35 pixels above the bottom of the primary
            // screen.
            Location = new Point(Location.X, Screen.PrimaryScreen.Bounds.Bottom - Height - 35);


            _deviceName = deviceName;
        }


        /// <summary>
        /// Payload that OnCompleteLoading serializes with Newtonsoft.Json and hands to the page
        /// script.
        /// </summary>
        private class UpdateFromWebData
        {
            public string DeviceName;
            public BrowserInformation.BrowserApplication BrowserType;
        }



        /// <summary>
        /// Filters out incomplete states and frame navigations, but takes no action once the main
        /// document completes.
        /// </summary>
        public void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            var webBrowser = (WebBrowser)sender;

            if (webBrowser.ReadyState != WebBrowserReadyState.Complete)
            {
                return;
            }

            if (e.Url.AbsolutePath != (sender as WebBrowser).Url.AbsolutePath)
            {
                return;
            }
        }

        // Tip: Call this instead of Show() or Activate() 
        public void ShowWindowInFront()
        {
            // Without a handle, BeginInvoke cannot be used, so the call does nothing.
            if (IsHandleCreated)
            {
                Action action = () => { 
                    Visible = true;
                    Activate();
                    Focus();
                    Show();
                    WindowState = FormWindowState.Normal;
                    ValleMex.Utils.Helpers.WindowFocus.ForceWindowToForeground(this.Handle);
                };

                // Queues the work on the UI thread, so this can be called from any thread and
                // returns before the window appears.
                BeginInvoke(action);
            }
        }

        public void Exit()
        {
            Close();
        }

        public void Minimize()
        {
            WindowState = FormWindowState.Minimized;
        }


        // WebForm /////////////////////////////////////////////////////////////////////////////////

        public void BrowserMouseDown(int X, int Y, int button)
        {
            // Only button value 1 starts a drag.
            if (button == 1)
            {
                _dragMouse = true;
                _mouseX = X;
                _mouseY = Y;
            }
        }

        public void BrowserMouseUp(int X, int Y)
        {
            _dragMouse = false;
        }

        public void BrowserMouseOut(int X, int Y)
        {
            _dragMouse = false;
        }

        public void BrowserMouseMove(int X, int Y)
        {
            if (_dragMouse)
            {
                // Moves the form by the cursor's offset from the press point. For example, a press
                // at (100,20) followed by a move to (110,25) shifts the form by (+10,+5).
                Location = new Point(Location.X + (X - _mouseX), Location.Y + (Y - _mouseY));
            }
        }
        public void OnJavaScriptError(string error)
        {

        }

        public void OnCompleteLoading(string path)
        {
            // Called by page script once the page has finished loading.
            var data = new UpdateFromWebData
            {
                DeviceName = _deviceName,
                BrowserType = BrowserInformation.GetBrowserType()
            };

            var jsonData = JsonConvert.SerializeObject(data);
            
            // The data is pushed into the page before the window is made visible and brought
            // forward.
            InvokeObjectMethodOnDomain("Toasters", "UpdateFromWebModel", "set", jsonData);
            Visible = true;

            ShowWindowInFront();
        }

        public void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json)
        {
            InvokeScriptMethod("callObjectMethodOnDomain", new object[] { domain, objectName, method, json });
        }

        private void InvokeScriptMethod(string name, object[] args)
        {
            // The Document is read inside the delegate, so it is accessed on the UI thread.
            Action invoke = () => {
                webBrowser1.Document.InvokeScript(name, args);
            };

            try
            {
                // Script calls from other threads are marshalled to the UI thread and waited for
                // synchronously.
                if (InvokeRequired)
                {
                    Invoke(invoke);
                }
                else
                {
                    invoke();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing script function or no document yet, is logged and
                // not rethrown.
                Logger.Report_Error(ex, "WebForm \nInvokeScriptMethod");
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateDriverFromWeb));
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.AllowWebBrowserDrop = false;
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScrollBarsEnabled = false;
            this.webBrowser1.Size = new System.Drawing.Size(1190, 265);
            this.webBrowser1.TabIndex = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            // 
            // UpdateDriverFromWeb
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1190, 265);
            this.ControlBox = false;
            this.Controls.Add(this.webBrowser1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateDriverFromWeb";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "NorleZo";
            this.TopMost = true;
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Performs the same sequence as ShowWindowInFront's delegate, but runs directly on the
        /// calling thread with no handle check.
        /// </summary>
        private void ForceShowInFront()
        {
            Visible = true;
            Activate();
            Focus();

            Show();
            WindowState = FormWindowState.Normal;

            WindowFocus.ForceWindowToForeground(this.Handle);
        }
    }
}
