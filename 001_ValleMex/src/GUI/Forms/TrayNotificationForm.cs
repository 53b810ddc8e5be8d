using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ValleMex.GUI.Forms
{
    /// <summary>
    /// Summary description for Tray notification window.
    /// </summary>
    public class TrayNotificationForm : Form
    {
        private Action<string> JSErrorNotification;
        public Action OnPageLoad;
        public event Action<int, string> ButtonClickedEvent;

        private const int SW_SHOWNOACTIVATE = 4;

        [DllImport("User32.dll", ThrowOnUnmappableChar = true)]
        private static extern bool ShowWindow(
            IntPtr hWnd,
            int nCmdShow);

        /// <summary>
        /// Rectangle area of the taskbar
        /// </summary>
        protected Rectangle WorkAreaRectangle;

        /// <summary>
        /// Possible states of the taskmanager
        /// </summary>
        public enum TaskbarStates
        {
            hidden, appearing, visible, disappearing
        }

        /// <summary>
        /// Current state of the taskbar
        /// </summary>
        protected TaskbarStates taskbarState;

        /// <summary>
        /// Timer object that controls the animation
        /// </summary>
        protected Timer timer = new Timer();

        /// <summary>
        /// amount of timer events before showing is complete
        /// </summary>
        protected int nShowEvents;

        /// <summary>
        /// amount of timer events before hiding is complete
        /// </summary>
        protected int nHideEvents;

        /// <summary>
        /// amount of timer events before the form disappears
        /// </summary>
        protected int nVisibleEvents;

        /// <summary>
        /// amount of pixels the window is expanded every timer event
        /// </summary>
        protected int nIncrementShow;

        /// <summary>
        /// amount of pixels the window is shrunk every timer event
        /// </summary>
        protected int nIncrementHide;

        /// <summary>
        /// is it allowed to keep the window visible (stay open) when the mouse is moved over it?
        /// </summary>
        protected bool bKeepVisibleOnMouseOver = true;

        /// <summary>
        /// allow the window to reappear when the mouse is moved over it?
        /// </summary>
        protected bool bReShowOnMouseOver;

        /// <summary>
        /// is the mouse moved over the popup? (regardless where)
        /// </summary>
        protected bool bIsMouseOverPopup;

        /// <summary>
        /// is the mouse moved over the close button?
        /// </summary>
        protected bool bIsMouseOverClose;

        /// <summary>
        /// is the mouse moved over the content area?
        /// </summary>
        protected bool bIsMouseOverContent;

        /// <summary>
        /// is the mouse moved over the title bar?
        /// </summary>
        protected bool bIsMouseOverTitle;

        /// <summary>
        /// is the the left mouse button down?
        /// </summary>
        protected bool bIsMouseDown;
        private bool _isLoaded;
        private int _selected;

        private System.ComponentModel.IContainer components;

        private WebBrowser webBrowser1;

        #region public functions

        public TrayNotificationForm(string pageToLoad, int width, int height)
        {
            InitializeComponent();

            FormBorderStyle = FormBorderStyle.None;
            // Showing minimized and hiding at once creates the handle without a visible flash, so
            // ShowWindow(Handle, ...) and Invoke work before the first Show call.
            WindowState = FormWindowState.Minimized;
            Show();
            Hide();
            WindowState = FormWindowState.Normal;

            ShowInTaskbar = false;
            TopMost = true;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;

            // Configure timer to use to animate the popup
	        timer.Enabled=true;
	        timer.Tick+=new EventHandler(OnTimer);

	        webBrowser1.ScrollBarsEnabled = false;

            //disable most right-click menu
            webBrowser1.IsWebBrowserContextMenuEnabled = false;
            
            
            webBrowser1.ScriptErrorsSuppressed = true;
            // Page script calls ButtonClicked, OnJavaScriptError and ElementClicked through
            // window.external.
            webBrowser1.ObjectForScripting = this;

            webBrowser1.Navigate(new Uri(pageToLoad));
            webBrowser1.DocumentCompleted += WebBrowser_DocumentCompleted;

            // Zero or negative sizes keep the designer size of 294 x 415.
            if (width > 0) webBrowser1.Width = width;
            if (height > 0) webBrowser1.Height = height;
        }

        public TaskbarStates TaskbarState
        {
            get { return taskbarState; }
        }

        public bool ReShowOnMouseOver
        {
            get { return bReShowOnMouseOver; }
            set { bReShowOnMouseOver = value; }
        }

        /// <summary>
        /// Each time is roughly a total in milliseconds; nTimeToStay becomes a Timer.Interval as it
        /// stands and must be at least 1.
        /// </summary>
        public void Show(int nTimeToShow, int nTimeToStay, int nTimeToHide)
        {
            WorkAreaRectangle = Screen.GetWorkingArea(webBrowser1);

            nVisibleEvents = nTimeToStay;

            int nSteps;
            if (nTimeToShow > 10)
            {
                // Splits the slide into about nTimeToShow/10 steps, capped at the page height: 500
                // ms over a 415 px page gives 50 steps, a 10 ms interval and 8 px per step.
                nSteps = Math.Min(nTimeToShow / 10, webBrowser1.Height);
                nShowEvents = nTimeToShow / nSteps;
                nIncrementShow = webBrowser1.Height / nSteps;
            }
            else
            {
                // Ten milliseconds or less shows the full height in a single step.
                nShowEvents = 10;
                nIncrementShow = webBrowser1.Height;
            }

            if (nTimeToHide > 10)
            {
                nSteps = Math.Min(nTimeToHide / 10, webBrowser1.Height);
                nHideEvents = nTimeToHide / nSteps;
                nIncrementHide = webBrowser1.Height / nSteps;
            }
            else
            {
                nHideEvents = 10;
                nIncrementHide = webBrowser1.Height;
            }

            // Calling Show again never restarts the slide: while appearing it only repaints, while
            // visible it restarts the stay time, and while disappearing it snaps back to full
            // height.
            switch (taskbarState)
            {
                case TaskbarStates.hidden:
                    {
                        taskbarState = TaskbarStates.appearing;

                        // place window in bottom right corner of taskbar (invisible)
                        SetBounds(WorkAreaRectangle.Right - webBrowser1.Width - 17, WorkAreaRectangle.Bottom - 1, webBrowser1.Width, 0);

                        timer.Interval = nShowEvents;
                        timer.Start();

                        // display form WITHOUT putting the focus on it!
                        ShowWindow(Handle, SW_SHOWNOACTIVATE);
                        // Where ShowWindow could not show it (Mono keeps its own visibility of
                        // its windows), the form is shown the Windows Forms way, at once at its
                        // full height (the next tick finds it grown) instead of sliding up.
                        if (!Visible)
                        {
                            Visible = true;
                            SetBounds(WorkAreaRectangle.Right - webBrowser1.Width - 17, WorkAreaRectangle.Bottom - webBrowser1.Height - 1, webBrowser1.Width, webBrowser1.Height);
                        }
                        break;
                    }
                case TaskbarStates.appearing:
                    {
                        // redundant, window is already showing
                        Refresh();
                        break;
                    }
                case TaskbarStates.visible:
                    {
                        timer.Stop();
                        timer.Interval = nVisibleEvents;
                        timer.Start();

                        Refresh();
                        break;
                    }
                case TaskbarStates.disappearing:
                    {
                        timer.Stop();

                        taskbarState = TaskbarStates.visible;
                        SetBounds(WorkAreaRectangle.Right - webBrowser1.Width - 17, WorkAreaRectangle.Bottom - webBrowser1.Height - 1, webBrowser1.Width, webBrowser1.Height);

                        timer.Interval = nVisibleEvents;
                        timer.Start();
                        
                        Refresh();
                        break;
                    }
            }
        }

        public void Hide(bool force)
        {
            if (taskbarState != TaskbarStates.hidden)
            {
                // Force hides at once; otherwise the disappearing state lets OnTimer slide the
                // popup down.
                if (force)
                {
                    timer.Stop();
                    taskbarState = TaskbarStates.hidden;
                    Hide();
                }
                else
                {
                    timer.Stop();
                    timer.Interval = nHideEvents;
                    taskbarState = TaskbarStates.disappearing;
                    timer.Start();
                }
            }
        }
        #endregion

        public void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            var webBrowser = (WebBrowser)sender;

            if (webBrowser.ReadyState != WebBrowserReadyState.Complete)
                return;

            // Ignores completion of frames; only the top-level document sets _isLoaded and raises
            // OnPageLoad.
            if (e.Url.AbsolutePath != (sender as WebBrowser).Url.AbsolutePath)
                return;

            _isLoaded = true;

            if (OnPageLoad != null)
				OnPageLoad();
        }

        #region protected functions

        /// <summary>
        /// This function handles the timer event.
        /// It controls the animation of the popup window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void OnTimer(object sender, EventArgs e)
        {
            switch (taskbarState)
            {
                case TaskbarStates.appearing:
                    {
                        if (Height < webBrowser1.Height)
                        {
                            // Grows upward by one increment per tick; the last step may pass the
                            // page height, and the else branch sets the height back to it.
                            SetBounds(Left, Top - nIncrementShow, Width, Height + nIncrementShow);
                        }
                        else
                        {
                            timer.Stop();
                            Height = webBrowser1.Height;

                            timer.Interval = nVisibleEvents;
                            taskbarState = TaskbarStates.visible;
                            timer.Start();
                        }

                        break;
                    }
                case TaskbarStates.visible:
                    {
                        timer.Stop();
                        timer.Interval = nHideEvents;

                        // Same as !bKeepVisibleOnMouseOver || !bIsMouseOverPopup. When it is false
                        // the state stays visible and the check repeats after nHideEvents ms.
                        if ((bKeepVisibleOnMouseOver && !bIsMouseOverPopup) || !bKeepVisibleOnMouseOver)
                            taskbarState = TaskbarStates.disappearing;

                        timer.Start();

                        break;
                    }
                case TaskbarStates.disappearing:
                    {
                        // With re-show enabled, hovering while sliding down turns it back to
                        // appearing, growing from the current height.
                        if (bReShowOnMouseOver && bIsMouseOverPopup)
                        {
                            taskbarState = TaskbarStates.appearing;
                        }
                        else if (Top < WorkAreaRectangle.Bottom)
                        {
                            // Shrinks from the top edge down until it reaches the work area
                            // bottom, then hides.
                            SetBounds(Left, Top + nIncrementHide, Width, Height - nIncrementHide);
                        }
                        else
                        {
                            timer.Stop();
                            taskbarState = TaskbarStates.hidden;
                            Hide();
                        }

                        break;
                    }
            }
        }
        #endregion

        public void ElementClicked(string text, string id, string className, string parentClassName)
        {

        }

        public void ButtonClicked(int button, string jsonData)
        {
            // Called from page script; does nothing when no handler has subscribed.
            if (ButtonClickedEvent != null)
                ButtonClickedEvent(button, jsonData);
        }


       

        private void InvokeScriptMethod(string name, object[] args)
        {
            Action invoke = () =>
            {
                webBrowser1.Document.InvokeScript(name,args);
            };
             

			try
			{
				// Invoke blocks until the UI thread has run the call; any exception is logged and
				// not rethrown.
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
                Utils.Logger.Report_Error(ex, "TrayNotificationForm.WebForm \nInvokeScriptMethod");
			}
        }

        public void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json)
        {
            InvokeScriptMethod("callObjectMethodOnDomain", new object[] { domain, objectName, method, json });
        }

        public void OnJavaScriptError(string error)
        {
            if (JSErrorNotification != null)
                JSErrorNotification(error);
        }

        private void SetElementValue(string id, string value)
        {
            InvokeScriptMethod("SetElementInnerHtml", new object[] { id, value });
        }

        private void SetElementProperty(string id, string property, string value)
        {
            InvokeScriptMethod("SetElementProperty", new object[] { id, property, value });
        }

        private void WaitIfNotLoaded()
        {
            // DoEvents lets DocumentCompleted run on this thread while waiting; the loop only ends
            // once the top-level page has loaded.
            while (!_isLoaded)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
        }

        protected override void Dispose(bool disposing)
        {
	        if(disposing && components != null)
	        {
		        components.Dispose();
	        }
	        if(disposing)
		        timer.Dispose();
	        base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
	        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayNotificationForm));
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
	        this.SuspendLayout();
	        // 
            // webBrowser1
            // 
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScrollBarsEnabled = false;
            this.webBrowser1.Size = new System.Drawing.Size(294, 415);
            this.webBrowser1.TabIndex = 0;
            // 
	        // TrayNotificationForm
	        // 
	        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
	        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(465, 533);
            this.Controls.Add(this.webBrowser1);
                this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
	        this.Name = "TrayNotificationForm";
	        this.ShowIcon = false;
	        this.ShowInTaskbar = false;
	        this.Text = " ";
	        this.TopMost = true;
	        this.ResumeLayout(false);
        }
    }
}
