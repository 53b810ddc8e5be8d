/*
 * Hosts the application's whole user interface as an HTML page inside a borderless WinForms
 * window. C# updates the page by calling named JavaScript functions through InvokeScriptMethod,
 * mostly SetElementInnerHtml, SetElementProperty and setSprite. The page calls back into the
 * public methods because the form is its ObjectForScripting. Nearly every click or request from
 * the page is forwarded to the IPresenter built in the constructor, and the presenter answers by
 * setting this view's properties. WndProc relays three kinds of window messages: requests from
 * another instance of the program, the system's end-session query, and USB device arrivals.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ValleMex.Language;
using ValleMex.MVP;
using ValleMex.Scanner;
using ValleMex.Updates;
using ValleMex.UserSettings;
using ValleMex.Utils;
using ValleMex.Utils.Helpers;
using ValleMex.GUI.Forms;
using ValleMex.Properties;
using ValleMex.AppMutex;
using Pages = ValleMex.UI.Pages;
using Popups = ValleMex.UI.Popups;

namespace ValleMex.GUI.Forms {
  #region Interface Implementation - WebKitForm
  /// <summary>
  /// ComVisible is needed because WebBrowser.ObjectForScripting accepts only COM-visible objects.
  /// With it, script in the page can call this class's public methods through window.external.
  /// </summary>
  [System.Runtime.InteropServices.ComVisibleAttribute(true)]
  public class WebForm : Form, IMainView {
    #region Private Fields
    /// <summary>
    /// Read once, when the class is first used, from the general settings. UpdateSystemInfo passes
    /// it to every translate lookup.
    /// </summary>
    public static string LanguageCode = GeneralSettings.GetInstance().Language.Value.ToString();

    #region for error section
    /// <summary>
    /// Labels indexed by error group minus one in UpdateTotalErrorsDetectedDetails, so group 4
    /// gives "Malware:". The array order must match the group numbers the caller uses.
    /// </summary>
    string[] errorGroups = new string[] {
      "System Issues:",
      "DLL and Active X Issues:",
      "Startup Issues:",
      "Malware:",
      "Junk Files:"
    };
    /// <summary>
    /// When one of these four flags is false, FixingProgressGroupStatus draws that group as skipped
    /// whatever state it is given. A Rescan click in HomePageClicked sets all four back to true.
    /// </summary>
    bool chkSystemError  = true;
    bool chkStartupError = true;
    bool chkJunkFiles    = true;
    bool chkDllError     = true;
    #endregion

    /// <summary>
    /// Drag state for moving the borderless window. BrowserMouseDown sets it, BrowserMouseUp and
    /// BrowserMouseOut clear it, and BrowserMouseMove reads it.
    /// </summary>
    private bool _dragMouse;
    /// <summary>
    /// Page coordinates of the press that started the drag. They serve as the anchor that every
    /// later move is measured against.
    /// </summary>
    private int _mouseX;
    private int _mouseY;
    /// <summary>
    /// Assigned once in the constructor. Every forwarding method dereferences it without a check,
    /// so it has to exist before the page calls back.
    /// </summary>
    private IPresenter _presenter;
    private Action ScheduledScanEvent;

    /// <summary>
    /// Disposed in Dispose when the form is disposed explicitly.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.WebBrowser webBrowser1;
    /// <summary>
    /// Configured in InitializeComponent to report progress and allow cancellation.
    /// </summary>
    private System.ComponentModel.BackgroundWorker backgroundWorker1;
    #endregion

    #region Public Properties
    public IPresenter Presenter {
      get { return _presenter; }
    }
    #endregion

    /// <summary>
    /// Managed mirror of the native device-interface broadcast header. Sequential layout puts Size
    /// at byte offset 0, DeviceType at 4 and Reserved at 8, followed by the class GUID and an
    /// inline name buffer. WndProc depends on the offset-4 position of DeviceType.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DEV_BROADCAST_DEVICEINTERFACE {
      /// <summary>
      /// Filled from Marshal.SizeOf before registration. The size therefore counts the full inline
      /// name buffer, not just the header fields.
      /// </summary>
      public int Size;
      public int DeviceType;
      public int Reserved;

      public Guid ClassGuid;
      /// <summary>
      /// ByValTStr stores the name inline as a fixed 255-character array, so Marshal.SizeOf
      /// includes it. Longer names read from a message are cut to this length.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
      public string Name;
    }

    /// <summary>
    /// Control.Invoke needs a concrete delegate type, so InvokeScriptMethod wraps its lambda in
    /// this parameterless type.
    /// </summary>
    private delegate void EmptyDelegate();

    /// <summary>
    /// Registers a window for device-change broadcasts that match a filter structure. A flags value
    /// of 0 tells Windows the recipient is a window handle. The returned handle is kept in
    /// notificationHandle.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern IntPtr RegisterDeviceNotification(IntPtr recipient,
                                                    IntPtr notificationFilter, Int32 flags);
    [DllImport("user32.dll")]
    static extern bool UnregisterDeviceNotification(IntPtr handle);

    /// <summary>
    /// WParam value in WmDeviceChange meaning a device arrived. It is the only event WndProc reacts
    /// to.
    /// </summary>
    public const int DbtDeviceArrival = 0x8000;
    public const int DbtDeviceRemoveComplete = 0x8004;
    public const int WmDeviceChange = 0x0219; // int = 537
    /// <summary>
    /// Written into the registration filter, and compared against the DeviceType of each arrival
    /// header before the header is read as an interface broadcast.
    /// </summary>
    private const int DbtDevtypDeviceInterface = 5;
    /// <summary>
    /// Class GUID placed in the registration filter, so only interfaces of this class produce
    /// arrival messages for this window.
    /// </summary>
    private static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
    /// <summary>
    /// Static, so a single registration handle is shared by the whole process. A later call to
    /// RegisterUsbDeviceNotification overwrites it.
    /// </summary>
    private static IntPtr notificationHandle;

    #region Interface Implementation - IMainView

    /// <summary>
    /// Explicit implementation that lets the presenter show or hide the form through IMainView by
    /// going straight to the Form's Visible.
    /// </summary>
    bool IMainView.Visible { get { return base.Visible; } set { base.Visible = value; } } 
    #region BIGDATA EVENTS
    /// <summary>
    /// Raised by ElementClicked with the "settings_General_" prefix stripped from the clicked
    /// element's id.
    /// </summary>
    public event Action<string> OnSettingsClick;
    #endregion
    /// <summary>
    /// Targets the element "settings_General_" + name, the same id scheme ElementClicked parses.
    /// Values passed to SetElementProperty carry their own inner quotes, so they are script literal
    /// text rather than plain strings.
    /// </summary>
    public void SetSettingsCheckBox(string name, bool value) {
      SetElementProperty("settings_General_" + name, "checked", value ? "'true'" : "''");
    }

    #region About Us Popup
    /// <summary>
    /// Like every ShowPopup-based setter, this one first hides all popups. Setting true therefore
    /// leaves only this popup open, and setting false still closes the others.
    /// </summary>
    public bool ShowCompleteScanPopup { set { ShowPopup("popupOnClose_CompleteScan", value); } }
    public bool ShowFixErrorsPopup { set { ShowPopup("popupOnClose_FixErrors", value); } }
    public bool ShowZeroErrorPopup { set { ShowPopup("popupOnClose_ZeroError", value); } }
    public void HideAllPopups() {
      InvokeScriptMethod("HideAllPopups", null);
    }

    /// <summary>
    /// Writes the count, then picks the health text and color from it. For example, 0 gives
    /// "Excellent" in green. Any other value, such as 3 or a negative number, gives "Poor" in red,
    /// with the count element recolored to match.
    /// </summary>
    public int TotalErrorsInFixErrorsPopup {
      set {
        SetElementValue("popupOnClose_TotalErrors", value.ToString());
        if (value == 0) {
          SetElementValue("popupOnClose_systemHealth", "Excellent");
          SetElementProperty("popupOnClose_TotalErrors", "style.color", "'#008000 !important'");
          SetElementProperty("popupOnClose_systemHealth", "style.color", "'#008000 !important'");
        }
        else {
          SetElementValue("popupOnClose_systemHealth", "Poor");
          SetElementProperty("popupOnClose_TotalErrors", "style.color", "'#FF0000 !important'");
          SetElementProperty("popupOnClose_systemHealth", "style.color", "'#FF0000 !important'");
        }
      }
    }
    /// <summary>
    /// Starts the popup's sprite animation. StartSprite passes the value as both of the sprite's
    /// progress arguments.
    /// </summary>
    public int ProgressInFixErrorsPopup { set { StartSprite("#popupOnClose_FixErrorsSprite", value, "down"); } }

    public event Action OnCompleteScanClicked;
    public event Action OnQuitClicked;
    #endregion

    /// <summary>
    /// Set to true by WndProc on the end-session query. WebForm_FormClosing lets the close go ahead
    /// only while this is true.
    /// </summary>
    public bool SystemIsShuttingDown { get; set; }

    #region ActiveX Updates
    public bool ShowUpdateWaitPopup { set { ShowPopup("popupUpdates_Wait", value); } }
    public bool ShowUpdatesAvailablePopup { set { ShowPopup("popupUpdates_Available", value); } }
    public bool ShowUpdatesUptodatePopup { set { ShowPopup("popupUpdates_Uptodate", value); } }
    public bool ShowUpdateDownloadingPopup { set { ShowPopup("popupUpdates_Downloading", value); } }
    public bool ShowUpdateDownloadCompletedPopup { set { ShowPopup("popupUpdates_DownloadCompleted", value); } }
    /// <summary>
    /// Raised by ElementClicked for the "nav_update" and "i_nav_update" ids.
    /// </summary>
    public event Action CheckForUpdatesClick;
    public event Action DownloadUpdatesClick;
    public event Action InstallUpdatesClick;
    /// <summary>
    /// Raised by ElementClicked for the "cancelUpdate" id. The click is dropped when nothing is
    /// subscribed.
    /// </summary>
    public event Action UpdatePageClick;
    #endregion

    #region HOME Page
    /// <summary>
    /// A true argument shows the button and false hides it.
    /// </summary>
    public void ShowHomeButtons(bool RegisterButton, bool RescanButton, bool UpgradeButton) {
      // Each flag drives the display style of its own button. The three buttons are independent of
      // each other.
      SetElementProperty("register_now_btnHome", "style.display", RegisterButton ? "''" : "'none'");
      SetElementProperty("rescan_btnHome", "style.display", RescanButton ? "''" : "'none'");
      SetElementProperty("upgradeButtonHome", "style.display", UpgradeButton ? "''" : "'none'");
    }
    /// <summary>
    /// Unconditionally hides every free-trial label and attention banner. Nothing here shows them
    /// again.
    /// </summary>
    public void HideFreeTrialLabels() {
      SetElementProperty("true-value", "style.display", "'none'");
      SetElementProperty("true-value1", "style.display", "'none'");
      SetElementProperty("divFreeTrial", "style.display", "'none'");
      SetElementProperty("new-free-trail", "style.display", "'none'");
      SetElementProperty("attentionNew-free-trail", "style.display", "'none'");
      SetElementProperty("attentionGreenNew-free-trail", "style.display", "'none'");
      SetElementProperty("attentionGreenNew-free-trail", "style.display", "'none'");
    }
    #endregion

    #region ABOUT US Page
    public Version UpdateProductVersionInAbout { set { SetElementValue("aboutPage_ProductVersion", value.ToString()); } }
    public string UpdateLicenseVersionInAbout { set { SetElementValue("aboutLicenseVersion", value.ToString()); } }
    public string UpdateSubscriptionTypeInAbout { set { SetElementValue("aboutSubscription", value.ToString()); } }
    /// <summary>
    /// The 'none' literal hides the button and the other literal shows it. The same two-literal
    /// pattern is used by every show/hide helper below.
    /// </summary>
    public bool ShowGetLicenseButton { set { SetElementProperty("aboutGetLicenseButton", "style.display", value ? "''" : "'none'"); } }
    #endregion

    #region AFTER WAIT FIX ALL----FIX ALL Process End
    /// <summary>
    /// Uses the same element as ShowRegPopup. ShowPopup therefore gives it the registration-flow
    /// shadow rather than the general one.
    /// </summary>
    public bool ShowAfterWaitFixAllPopup { set { ShowPopup("regflw_container", value); } }
    /// <summary>
    /// A value of 12 renders as "12 ERRORS FOUND!". The content counterpart below writes the bare
    /// number.
    /// </summary>
    public int AfterWaitFixAllPopup_TotalErrorsInTitle { set { SetElementValue("popupAfterWait_TotalErrorCount1", value.ToString() + " ERRORS FOUND!"); } }
    public int AfterWaitFixAllPopup_TotalErrorsInContent { set { SetElementValue("popupAfterWait_TotalErrorCount2", value.ToString()); } }
    public string AfterWaitFixAllPopup_SystemHealth { set { SetElementValue("popupAfterWait_SystemHealth", value.ToString()); } }
    public int AfterWaitFixAllPopup_DamageLevel { set { StartSprite("#popupAfterWait_DamageLevel", value, "down"); } }
    public event Action PopupAfterWaitFixAll;
    #endregion

    #region REGISTER NOW Page
    #region REGISTER NOW Popup
    public bool ShowPopupRegister { set { ShowPopup("popupRegister", value); } }
    /// <summary>
    /// The license text goes through ToScriptString, so quotes, backslashes and angle brackets in a
    /// pasted key become escaped literal text.
    /// </summary>
    public string SetPopupRegisterLicense { set { SetElementProperty("licenseKeyRegister1", "value", ToScriptString(value)); } }
    /// <summary>
    /// Subscribers fill the register popup when the user asks to paste a license key.
    /// </summary>
    public event Action PopupRegisterPasteLicense;
    #endregion

    #region REGISTER NOW in ANTIVIRUSA ERROR PAGE
    public bool ShowPopupRegisterUpgradeToAV { set { ShowPopup("popupRegister_upgradeToAV", value); } }
    public string SetPopupRegisterUpgradeToAVLicense { set { SetElementProperty("licenseKeyRegister2", "value", ToScriptString(value)); } }
    public event Action PopupRegisterUpgradeToAVPasteLicense;
    #endregion

    /// <summary>
    /// Passes the flag as a real boolean argument to the page's highlight function, not as literal
    /// text.
    /// </summary>
    public bool HighlightRegisterAntivirusErrorGroup { set { InvokeScriptMethod("HilightRegisterAntivirusErrorGroup", new object[] { value }); } }

    public void ClearFixDetailsTable() {
      InvokeScriptMethod("clearFixDetailsTable", null);
    }
    /// <summary>
    /// The location is wrapped at 50 columns with CRLF breaks before it reaches the page. The row
    /// id is sent as text.
    /// </summary>
    public void AddFixToDetailsTable(bool isFixed, string value, string location, int id) {
      InvokeScriptMethod("fixDetailsTableAddRow", new object[] { isFixed, value, WordWrap(location, 50), id.ToString() });
    }
    #endregion

    #region FIXING ERROR Page
    public bool ShowFixingProgress { set { ShowPopup("fixErrorsWaiting", value); } }
    #endregion

    #region FIX ERRORS COMPLETE 
    public bool ShowPopupFixDetails { set { ShowPopup("popupFixDetails", value); } }
    public bool ShowFixDiv { set { ShowPopup("div_after_fix", value); } }
    /// <summary>
    /// The section number is appended to the id, so section 2 targets "resultsSprite2". That is the
    /// same element UpdateErrorGroupValue and UpdateErrorGroupProgress write into.
    /// </summary>
    public void ShowDamageLevel(int section, bool show) {
      SetElementProperty("resultsSprite" + section, "style.display", show ? "''" : "'none'");
    }

    public string UpdatePopupFixTitle { set { SetElementValue("totalFixedProblemsDetails", value); } }

    public void AddSectionToFixDetailsTable(string name, string description) {
      InvokeScriptMethod("fixDetailsTableAddSection", new object[] { name, description });
    }
    #endregion

    #region BIGDATA Secondary Image

    /// <summary>
    /// Called from page script. The presenter's string result goes straight back to the script as
    /// the return value.
    /// </summary>
    public string SettingsSync(string syncType, string objectName, string objectJson) {
      return _presenter.SettingsPageSync(syncType, objectName, objectJson);
    }
    #endregion

    #region Bigdata lable
    public bool ShowZeroErrorsScreen { set { ShowPopup("zeroErrorsScreen", value); } }
    public string UpdateZeroErrorsScreenScanTime { set { SetElementValue("zeroErrorsScreenTime", value); } }
    public bool ShowFixComplete { set { ShowPopup("fixErrorsComplete", value); } }
    /// <summary>
    /// Appends a non-breaking-space entity, so 7 is written as "7&amp;nbsp".
    /// </summary>
    public int FixingProgressTotalErrors { set { SetElementValue("fixErrorsWaitingTotalErrors", value.ToString() + "&nbsp"); } }

    /// <summary>
    /// For groups 1, 2, 3 and 5, the skipped style wins whenever the state is 2 or the group's flag
    /// is false. Otherwise state 0 and state 1 choose between the two status images. For example,
    /// id 3 with state 1 and chkStartupError true sets "fixErrorsWaitingGroup3" to 'level
    /// status_img'. Any other id, such as 4, or any other state leaves the element untouched.
    /// </summary>
    public void FixingProgressGroupStatus(int id, int state) {//id = 1 system,    id = 2 dll,     id = 3 startup,     id = 5 junk
      //status-- 0=down 1= right    2=skipped
      if(id == 1) {
        if(state == 2 || !chkSystemError) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_skipped'");
        }
        else if(state == 0) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img_1'");
        }
        else if(state == 1) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img'");
        }
      }
      else if(id == 2) {
        // Same mapping as group 1, gated by chkDllError.
        if(state == 2 || !chkDllError) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_skipped'");
        }
        else if(state == 0) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img_1'");
        }
        else if(state == 1) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img'");
        }
      }
      else if(id == 3) {
        // Same mapping, gated by chkStartupError.
        if(state == 2 || !chkStartupError) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_skipped'");
        }
        else if(state == 0) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img_1'");
        }
        else if(state == 1) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img'");
        }
      }
      else if(id == 5) {
        // Same mapping, gated by chkJunkFiles. Group 4 has no branch at all.
        if(state == 2 || !chkJunkFiles) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_skipped'");
        }
        else if(state == 0) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img_1'");
        }
        else if(state == 1) {
          SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img'");
        }
      }
    }
    #endregion

    /// <summary>
    /// Runs a jQuery expression through the page's eval. It affects every element with class
    /// liveHelp, not one id.
    /// </summary>
    public bool ShowLiveHelpNumber {
      set {
        if(value) {
          InvokeScriptMethod("eval", new object[] { "$('.liveHelp').show();" });
        }
        else {
          InvokeScriptMethod("eval", new object[] { "$('.liveHelp').hide();" });
        }
      }
    }

    /// <summary>
    /// Hiding also switches aside_nav to its four-row class, so the side menu lays out without the
    /// register entry.
    /// </summary>
    public bool ShowRegisterNowNavigation {
      set {
        SetElementProperty("register_now_nav", "style.display", value ? "''" : "'none'");
        SetElementProperty("bottom_register_buttontohide", "style.display", value ? "''" : "'none'");
        SetElementProperty("aside_nav", "className", value ? "'aside_nav'" : "'aside_nav_4rows'");
      }
    }

    public void SetDownloadProgressBar(int progress) {
      InvokeScriptMethod("SetDownloadProgressBar", new object[] { progress });
    }

    /// <summary>
    /// Only a relay. Domain, object, method and JSON text are handed unchanged to the page function
    /// that performs the cross-frame call.
    /// </summary>
    public void InvokeObjectMethodOnIFrameDomain(string domain, string objectName, string method, string json) {
      InvokeScriptMethod("callObjectMethodInIframeDomain", new object[] { domain, objectName, method, json });
    }

    public void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json) {
      InvokeScriptMethod("callObjectMethodOnDomain", new object[] { domain, objectName, method, json });
    }

    #region Draging Form
    /// <summary>
    /// Called by page script on a mouse press. The button argument is ignored, so any button starts
    /// a drag.
    /// </summary>
    public void BrowserMouseDown(int X, int Y, int button) {
      _dragMouse = true;
      _mouseX = X;
      _mouseY = Y;
    }

    /// <summary>
    /// Ending the drag on release, and also when the pointer leaves the page, stops the window from
    /// following the pointer after the button is up.
    /// </summary>
    public void BrowserMouseUp(int X, int Y) {
      _dragMouse = false;
    }

    public void BrowserMouseOut(int X, int Y) {
      _dragMouse = false;
    }

    /// <summary>
    /// Moves the form by the pointer's offset from the press point. For example, a press at
    /// (100,20) followed by a move report at (110,25) shifts the form by (10,5). The reported
    /// coordinates are relative to the page, which moves with the form, so the anchor never needs
    /// updating.
    /// </summary>
    public void BrowserMouseMove(int X, int Y) {
      if(_dragMouse) {
        this.Location = new Point(this.Location.X + X - _mouseX, this.Location.Y + Y - _mouseY);
      }
    }
    #endregion

    #region All Button which not defined in UIPages
    /// <summary>
    /// Central click dispatcher for elements the page does not route elsewhere. The id is matched
    /// first in a switch, then in an if/else chain using exact matches and substring matches. The
    /// className check runs after the id handling and also runs when id is null.
    /// </summary>
    public void ElementClicked(string text, string id, string className, string parentClassName) {
      bool returnval = false;
      // A null id skips all id-based handling but still reaches the className check.
      if(id != null) {
        switch(id) {
          case "nav_update":
          case "i_nav_update":
            if(CheckForUpdatesClick != null) {
              CheckForUpdatesClick();
            }
            break;
          case "register_now_naw":
          case "i_nav_register":
            _presenter.RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
            break;
        }

        // Contains matches the prefix anywhere in the id. Replace strips every occurrence, so
        // "settings_General_autoStart" is reported as "autoStart".
        if(id.Contains("settings_General_")) {
          if(OnSettingsClick != null) {
            OnSettingsClick(id.Replace("settings_General_", ""));
          }
        }
        else if(id == "cancelUpdate" && UpdatePageClick != null) {
          UpdatePageClick();
        }
        else if(id == "bottom_register_button") {
          _presenter.RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
        }
        else if(id == "scanAreasStartScan") {
          _presenter.StartButtonClicked();
        }
        else if(id == "button_minimizeApplication") {
          _presenter.MinimizeApplicationClicked();
          
        }
        else if(id.Contains("errorCheckBox")) {
          _presenter.ErrorDetailsCheckBoxClicked(id.Replace("errorCheckBox", ""));
        }
        else if(id == "popupOnClose_CompleteScanButton") {
          if(OnCompleteScanClicked != null) {
            OnCompleteScanClicked();
          }
        }
      }
      if(!returnval) {
        // The className must equal the whole class attribute text, including word order. "button
        // fix hover" matches, but "button hover fix" does not.
        switch(className) {
          case "button fix hover":
            _presenter.FixButtonClicked();
            break;
        }
      }
    }
    #endregion

    #region All Button defined in UIPages
    public void SubmitActivationKey(string key) {
      _presenter.SubmitActivationKeyClicked(key);
    }
    public void SendQuestionForm(string userName, string userEmail, string messageText, string driverName, bool isSpecificMessage) {
      _presenter.SendQuestionForm(userName, userEmail, messageText, driverName, isSpecificMessage);
    }
    public void MainPageNavigateRequest(Pages.Main.Pages page) {
      _presenter.MainPageNavigateRequest(page);
    }
    public void MainPageClicked(Pages.Main.Buttons button) {
      _presenter.MainPageClicked(button);
    }
    public void UpdatePageClicked(Pages.Update.Buttons button) {
      _presenter.UpdatePageClicked(button);
    }
    public void OverviewPageClicked(Pages.Overview.Buttons button) {
      _presenter.OverviewPageClicked(button);
    }
    /// <summary>
    /// Resetting the four group flags before forwarding means the next fix-progress display treats
    /// every group as selected.
    /// </summary>
    public void HomePageClicked(Pages.Home.Buttons button) {
      if(button == Pages.Home.Buttons.Rescan) {
        #region For Scaning
        chkSystemError = true;
        chkJunkFiles = true;
        chkStartupError = true;
        chkDllError = true;
        #endregion
      }
      _presenter.HomePageClicked(button);
    }
    public void RegisterFlowPopupClicked(Popups.RegisterFlow.Buttons button) {
      _presenter.RegisterFlowPopupClicked(button);
    }
    public void SystemScanPageClicked(Pages.SystemScan.Buttons button) {
      _presenter.SystemScanPageClicked(button);
    }
    public void DriverSelectedClicked(string deviceName, string category) {
      _presenter.DriverSelectedClicked(deviceName, category);
    }
    public void AboutPageClicked(Pages.AboutPage.Buttons button) {
      _presenter.AboutPageClicked(button);
    }
    public void UpdateDriverClicked(string name, string category) {
      _presenter.UpdateDriverClicked(name, category);
    }
    public void IgnoreDriverClicked(string name, string category) {
      _presenter.IgnoreDriverClicked(name, category);
    }
    public void DriverFeedback(string name, string category, DriverFeedbackType feedbackType, string comment) {
      _presenter.DriverFeedback(name, category, feedbackType, comment);
    }
    public void UpdateDriverPopupClicked(Popups.UpdateDrivers.Buttons button) {
      // Forwards to the presenter's UpdateDriverClicked overload that takes a popup button. It
      // does not call UpdateDriverClicked(name, category).
      _presenter.UpdateDriverClicked(button);
    }
    public void ActivationLightboxClicked() {
      _presenter.ActivationLightboxClicked();
    }

    #region PopUp Register Button
    /// <summary>
    /// Raises an event instead of calling the presenter, so the paste happens only when something
    /// subscribes to PopupRegisterPasteLicense.
    /// </summary>
    public void PasteLicenseKeyClicked() {
      if(PopupRegisterPasteLicense != null) {
        PopupRegisterPasteLicense();
      }
    }
    #endregion
    #endregion

    #region Show message box
    /// <summary>
    /// Page script reaches the presenter's message box through this method.
    /// </summary>
    public void ShowMessageBox(string message, string title) {
      _presenter.ShowMessageBox(message, title);
    }
    #endregion
    #endregion


    #region Public Methods
    /// <summary>
    /// Returns quietly when there is no window handle yet, because BeginInvoke needs one.
    /// BeginInvoke queues the work on the UI thread, so any thread may call this. The window is
    /// made visible and restored from minimized, and it is also forced to the foreground when force
    /// is true.
    /// </summary>
    public void ShowWindowInFront(Boolean force = true) {
      if(!this.IsHandleCreated) {
        return;
      }
      this.BeginInvoke((Action) (() => {
        this.Visible = true;
        this.Activate();
        this.Focus();
        this.Show();
        this.WindowState = FormWindowState.Normal;

        if(force) {
          WindowFocus.ForceWindowToForeground(this.Handle);
        }
      }));
    }

    /// <summary>
    /// Example: group 2 with value 5 writes "5" to "resultsErrGroup2" and "Invalid Entries Found"
    /// to "resultsSprite2". A value of 0 or below writes "No Invalid Entries".
    /// </summary>
    public void UpdateErrorGroupValue(int groupId, int value) {
      SetElementValue("resultsErrGroup" + groupId, value.ToString());
      if(value > 0) {
        SetElementValue("resultsSprite" + groupId, "Invalid Entries Found");
      }
      else {
        SetElementValue("resultsSprite" + groupId, "No Invalid Entries");
      }
    }

    

    /// <summary>
    /// The selector starts with '#' because setSprite takes a CSS selector, while SetElementValue
    /// takes a bare id.
    /// </summary>
    public void UpdateErrorGroupProgress(int groupId, int progress) {
      StartSprite("#resultsSprite" + groupId, progress, "down");
    }

    /// <summary>
    /// Strips the " Invalid Entries" suffix and compares what remains with "0". So "0 Invalid
    /// Entries" takes the zero branch, and "12 Invalid Entries" shows its full text in the other
    /// branch. Each ShowPopup call first runs the page's HideAllPopups, so the order of these calls
    /// matters for any element that function affects.
    /// </summary>
    public void UpdateTotalErrors(string value) {
      string total = value.Replace(" Invalid Entries", "");
      if(total == "0") {
        SetElementValue("buttonsZeroErrors", "<b>Congratulations!</b> No Invalid Entry Found");
        ShowPopup("div_ZeroError", true);
        ShowPopup("bigButtonFix", false);
        // Which label appears in the zero case depends on the license: unlicensed shows the
        // up-to-date label, licensed hides it.
        if(islicenceStatusValid() == false) {
          ShowPopup("bigAreaLable_uptodate", true);
        }
        else {
          ShowPopup("bigAreaLable_uptodate", false);
        }
        ShowPopup("labelBigButtonFix", false);
      }
      else {
        SetElementValue("buttonsTotalErrors", value);
        SetElementValue("totalErrorsFixed", value);
        ShowPopup("div_ZeroError", false);
        ShowPopup("bigButtonFix", true);
        ShowPopup("bigAreaLable_uptodate", false);
      }
    }

    /// <summary>
    /// Returns the page's answer from OverviewPageSync as text. The result is null when the script
    /// call throws.
    /// </summary>
    public string UpdateProgressColor(string value , string type) {
      return SetProgressBarColor(value , type);
    }

    public void UpdateProgressSection(string status) {
      SetElementValue("progressInfo", status);
    }

    public void UpdateLastIssueFound(string issue) {
      SetElementValue("progressInfoLastIssueFound", issue);
    }
    
    public void UpdateSystemStatus(string status) {
      SetElementValue("summaryStatus", status);
    }

    /// <summary>
    /// Integer division makes the red meter start at 306 errors: 306/17 is 18, but 305/17 is 17.
    /// Zero gives green, and every other count below 306, including negatives, gives red2. The
    /// digit span is rebuilt before the count is written, because the last write targets the
    /// "summaryErrorspan" element that the previous line creates.
    /// </summary>
    public void MeterStatusChange(int NoOfError) {
      
      if((NoOfError / 17) >= 18) {
        SetElementValue("MeterImage", "<span class='meter-red' id='speedMeter'></span>");
      }
      else if(NoOfError == 0) {
        SetElementValue("MeterImage", "<span class='meter-green' id='speedMeter'></span>");
      }
      else {
        SetElementValue("MeterImage", "<span class='meter-red2' id='speedMeter'></span>");
      }
      SetElementValue("MegerErrorDigit", "<span class='' id='summaryErrorspan'>&ndash;</span>");
      SetElementValue("summaryErrorspan", NoOfError.ToString());
    }

    /// <summary>
    /// Matches exact status strings, including the bold markup and the trailing space in "Scan
    /// Completed ". The stopped and completed statuses leave the meter as it is.
    /// </summary>
    void UpdateSpeedMeter(string status) {
      if(status == "<b>Scan Paused</b>") {
        SetElementValue("MeterImage", "<span class='meter-pause' id='speedMeter'></span>");
      }
      else if(status == "<b>Scan Stopped</b>") {
      }
      else if(status == "<b>Scan Completed </b>") {
      }
      else if(status == "<b>Scanning Now</b>") {
        SetElementValue("MeterImage", "<span class='meter' id='speedMeter'></span>");
      }
    }

    public void UpdateSystemLastScanTime(string time) {
      SetElementValue("summaryLastScanTime", time);
    }
    public void UpdateThreatsDetected(int value) {
      SetElementValue("summaryThreats", value.ToString());
    }
    public void UpdateTotalIssuesCorrected(int value) {
      SetElementValue("summaryCorrected", value.ToString());
    }

    public void UpdateResultSprite(int groupId) {
      SetElementValue("resultsSprite" + groupId, "Invalid Entries Fixed");
    }

    /// <summary>
    /// Zero additionally shows the zero-error element and hides the corrected element. A nonzero
    /// value leaves those two display styles as they were.
    /// </summary>
    public void UpdateSummaryTotalIssues(int value) {
      SetElementValue("summaryErrors", value.ToString());
      SetElementValue("summaryErrorspan", value.ToString());
      if(value == 0) {
        SetElementValue("summaryZeroError", value.ToString());
        SetElementProperty("summaryZeroError", "style.display", "''");
        SetElementProperty("summaryCorrected1", "style.display", "'none'");
      }
    }

    /// <summary>
    /// Replaces the whole class attribute, so any other class on the button is dropped. For
    /// example, false gives 'button start disabled'.
    /// </summary>
    public void EnableStartButton(Boolean state) {
      SetElementProperty("buttonsStart", "className", "'button start" + (state ? "" : " disabled") + "'");
    }

    public void EnableStopButton(Boolean state) {
      SetElementProperty("buttonsStop", "className", "'button stop" + (state ? "" : " disabled") + "'");
    }

    public void ShowPopupWait(bool show, int errorCount) {
      ShowPopup("popupWait", show);
    }

    public void EnablePauseButton(Boolean state) {
      SetElementProperty("buttonsPause", "className", "'button pause" + (state ? "" : " disabled") + "'");
    }

    /// <summary>
    /// The values carry no inner quotes here, unlike SetElementProperty calls, because this page
    /// function takes a class name with plain values.
    /// </summary>
    public void ShowArticle(bool state) {
      SetElementPropertyByClassName("home", "display", state ? "block" : "hide");
    }

    public void EnableFixButton(Boolean state) {
      SetElementProperty("buttonFix", "className", "'button pause" + (state ? "" : " disabled") + "'");
    }
    
    /// <summary>
    /// Showing the fix button also pushes aside_nav down 43px so the menu clears it. Hiding it
    /// resets the margin to 0px.
    /// </summary>
    public void ShowFixButton(Boolean show) {
      SetElementProperty("buttonFix", "style.display", show ? "''" : "'none'");
      SetElementProperty("underfillingbutton", "style.display", show ? "''" : "'none'");
      SetElementProperty("aside_nav", "style.marginTop", show ? "'43px'" : "'0px'");
    }

    /// <summary>
    /// The register button is hidden whatever the argument is.
    /// </summary>
    public void ShowRescanButton(Boolean show) {
      SetElementProperty("rescanButton", "style.display", show ? "''" : "'none'");
      SetElementProperty("registerButton", "style.display", "'none'");
    }

    public void ShowBottomRegisterButton(Boolean show) {
      SetElementProperty("bottom_register_button", "style.display", show ? "''" : "'none'");
    }

    public void ShowStartButton(Boolean show) {
      SetElementProperty("buttonsStart", "style.display", show ? "''" : "'none'");
    }

    public void ShowPauseButton(Boolean show) {
      SetElementProperty("buttonsPause", "style.display", show ? "''" : "'none'");
    }

    public void ShowResumeButton(Boolean show) {
      SetElementProperty("buttonsResume", "style.display", show ? "''" : "'none'");
    }

    public void ShowStopButton(Boolean show) {
      SetElementProperty("buttonsStop", "style.display", show ? "''" : "'none'");
    }

    /// <summary>
    /// The button class is chosen only by isScanAgain, independent of whether the button is shown.
    /// </summary>
    public void ShowBigFixButton(Boolean state, bool isScanAgain = false) {
      SetElementProperty("bigButtonFix", "style.display", state ? "''" : "'none'");
      SetElementProperty("labelBigButtonFix", "style.display", state ? "''" : "'none'");
      SetElementProperty("bigButtonFix1", "className", isScanAgain ? "'start-scan_3'" : "'error_now_btn_1'");
    }
    
    /// <summary>
    /// The scan bar takes a string state. The download and fix bars take integer states through the
    /// private helpers below, and the fix variant also sends a length.
    /// </summary>
    public void StartStopScanProgressBar(String state) {
      InvokeScriptMethod("changeScanProgressBarStatus", new object[] { state });
    }

    public void StartStopDownloadProgressBar(Int32 state) {
      StartStopProgressBar("progressBar2", state);
    }

    public void StartStopFixProgressBar(Int32 state , Int32 pLength) {
      StartStopProgressBarRepairing("progressBar3", state , pLength);
    }

    private void StartStopProgressBar(String id, Int32 state) {
      InvokeScriptMethod("StartStopProgressBar", new object[] { id, state });
    }

    private void StartStopProgressBarRepairing(String id, Int32 state , Int32 pLength) {
      InvokeScriptMethod("StartStopProgressBarReparing", new object[] { id, state, pLength });
    }

   
    /// <summary>
    /// Close raises FormClosing. Unless SystemIsShuttingDown is set, the handler cancels the close
    /// and reports CloseApplication to the presenter instead.
    /// </summary>
    public void Exit() {
      Close();
    }

    public void Minimize() {
      WindowState = FormWindowState.Minimized;
    }

    public void LoadHtmlPage(string path) {
      webBrowser1.Navigate(path);
    }

    #region ShowPopups
    /// <summary>
    /// General dimming layer, used by ShowPopup for every id outside its exception list.
    /// </summary>
    private void ShowPopupShadow(Boolean show) {
      SetElementProperty("popupShadow", "style.display", show ? "''" : "'none'");
    }


    private void ShowRegisterShadow(Boolean show) {
      SetElementProperty("popupRegisterShadow", "style.display", show ? "''" : "'none'");
    }

    /// <summary>
    /// Same element as ShowAfterWaitFixAllPopup.
    /// </summary>
    public void ShowRegPopup(Boolean show) {
      ShowPopup("regflw_container", show);
    }

    public void ShowRegPopupShadow(Boolean show) {
      SetElementProperty("regflw_shadow", "style.display", show ? "''" : "'none'");
    }

    public void ShowPopupWait(bool show) {
      ShowPopup("popupWait", show);
    }

    /// <summary>
    /// Same element as ShowPopupRegister, so ShowPopup pairs it with the register shadow.
    /// </summary>
    public void ShowPopupSubmitKey(bool show) {
      ShowPopup("popupRegister", show);
    }


    public void ShowPopupRegisterNow(bool show) {
      ShowPopup("popupRegister0", show);
    }

    public void ShowPopupContinueRegistration(bool show) {
      ShowPopup("popupRegister1", show);
    }
    #endregion

    #region User Wants Us To Fix Them
    public void ClearErrorDetailsTable() {
      InvokeScriptMethod("clearErrorDetailsTable", null);
    }

    public void SetErrorDetailsBody(string value) {
      InvokeScriptMethod("detailsTableAddBody", new object[] { value });
    }

    /// <summary>
    /// Rows get checkboxes named "errorCheckBox" + id. A click on one comes back through
    /// ElementClicked as that id.
    /// </summary>
    public void AddErrorToDetailsTable(bool isChecked, string value, string location, int id) {
      InvokeScriptMethod("detailsTableAddRow", new object[] { isChecked, value, WordWrap(location, 50), id.ToString() });
    }   
    public void UpdateTotalErrorsSelectedDetails(int total) {
       SetElementValue("totalErrorSelectedDetails", total.ToString() + " Items selected for repair");
    }
    /// <summary>
    /// Groups outside 1..5 throw before anything is written. Example: total 8 in group 3 writes
    /// "Startup Issues: &lt;span&gt;8  invalid entries detected. View full details
    /// below&lt;/span&gt;" and a bare "8".
    /// </summary>
    public void UpdateTotalErrorsDetectedDetails(int total, int errorGroup) {
      if(errorGroup < 1 || errorGroup > 5) {
        throw new Exception("Unknown Error Group was passed to 'UpdateTotalErrorsDetectedDetails' method!");
      }
      SetElementValue("totalErrorsDetectedDetails", errorGroups[errorGroup - 1] + " <span>" + total.ToString() + "  invalid entries detected. View full details below</span>");
      SetElementValue("totalErrorsDetectedDetails2", total.ToString());
    }
    public void AddSectionToDetailsTable(string name, string description) {
      InvokeScriptMethod("detailsTableAddSection", new object[] { name, description });
    }
    public void CheckErrorInDetailsTable(int id, bool check) {
      // The id must match the number used when the row was added with AddErrorToDetailsTable.
      SetElementProperty("errorCheckBox" + id.ToString(), "checked", check ? "true" : "''");
    }

    public void CheckAllErrorsInDetailsTable() {
      InvokeScriptMethod("checkAllErrorsInDetailsTable", null);
    }

    public void CheckThreatInDetailsTable(int id, bool check) {
      SetElementProperty("threatDetailsCheckBox" + id.ToString(), "checked", check ? "true" : "''");
    }
    #endregion

    #region Call JavaScript
    /// <summary>
    /// The system values are concatenated into markup as they are. The OS label is built from two
    /// translated phrases around the trimmed OS name. The registered or unregistered configuration
    /// block is then chosen by the current license status.
    /// </summary>
    public void UpdateSystemInfo(string system, string OS, string OSArchitecture, string RAM, string CPU) {
      SetElementValue("system_Info", "<div class=\"system-overview mbt20\"><img src=\"lib/images/system_big.png\" alt = \"\" class=\"com_ico\"></div>" + OS + "</br>" + OSArchitecture + ", " + RAM + ", " + CPU);
      SetElementValue("li_home_scan_OS", "  " +
        ValleMex.Language.translate
        .getLangString("Update ", LanguageCode)
        + OS.Trim() + " "
        + ValleMex.Language.translate.getLangString("Device Drivers", LanguageCode));

      if(islicenceStatusValid() == true) {
        SetElementProperty("NonRegisterd_dr_home_scan_config", "style.display", "'none'");
        SetElementProperty("Registerd_dr_home_scan_config", "style.display", "'block'");
      }
      else {
        SetElementProperty("Registerd_dr_home_scan_config", "style.display", "'none'");
        SetElementProperty("NonRegisterd_dr_home_scan_config", "style.display", "'block'");
      }
    }

    /// <summary>
    /// The same padded total goes into all three register-page placeholders.
    /// </summary>
    public void UpdateTotalErrorsOnRegisterNow(int total) {
      SetElementValue("registerNowTotalErrors1", "&nbsp;" + total.ToString() + "&nbsp;");
      SetElementValue("registerNowTotalErrors2", "&nbsp;" + total.ToString() + "&nbsp;");
      SetElementValue("registerNowTotalErrors3", "&nbsp;" + total.ToString() + "&nbsp;");
    }

    /// <summary>
    /// Both this method and UpdateLicenseKeyInRegister fill the same field, with the key escaped by
    /// ToScriptString.
    /// </summary>
    public void PasteLicenseKeyFromClipboard(string key) {
      SetElementProperty("licenseKeyRegister", "value", ToScriptString(key));
    }

    public void UpdateLicenseKeyInRegister(string key) {
      SetElementProperty("licenseKeyRegister", "value", ToScriptString(key));
    }

    public void UpdateLicenseKeyInAbout(string key) {
      SetElementProperty("licenseKeyAbout", "value", ToScriptString(key));
    }

    /// <summary>
    /// A null urlParams reaches the script as an empty string, because InvokeScriptMethod replaces
    /// null arguments with "".
    /// </summary>
    public void NavigateToTab(string tabName, string urlParams = null) {
      InvokeScriptMethod("navigateToTab", new object[] { tabName, urlParams });
    }
    #endregion
    #endregion

    #region Threat Details Methods

    public bool ThreatDetailsShow {
      set { ShowPopup("popupThreatDetails", value); }
    }

    public UInt32 ThreatDetailsTotalTitle {
      set { SetElementValue("threatDetailsTotalTitle", value.ToString()); }
    }

    public UInt32 ThreatDetailsTotalSubtitle {
      set { SetElementValue("threatDetailsTotalSubtitle", value.ToString()); }
    }

    /// <summary>
    /// Uses DateTime's default ToString, so the text follows the current culture's date format.
    /// </summary>
    public DateTime ThreatDetailsStartTime {
      set { SetElementValue("threatDetailsTime", value.ToString()); }
    }

    /// <summary>
    /// TimeSpan's default form, for example "00:01:30" for ninety seconds.
    /// </summary>
    public TimeSpan ThreatDetailsDuration {
      set { SetElementValue("threatDetailsDuration", value.ToString()); }
    }

    public String ThreatDetailsRunType {
      set { SetElementValue("threatDetailsRunType", value.ToString()); }
    }

    public String ThreatDetailsScanType {
      set { SetElementValue("threatDetailsScanType", value.ToString()); }
    }

    public String ThreatDetailsDefVersion {
      set { SetElementValue("threatDetailsDefVersion", value.ToString()); }
    }

    public UInt32 ThreatDetailsProcess {
      set { SetElementValue("threatDetailsProc", value.ToString()); }
    }

    public UInt32 ThreatDetailsFiles {
      set { SetElementValue("threatDetailsFiles", value.ToString()); }
    }

    public UInt32 ThreatDetailsRegistry {
      set { SetElementValue("threatDetailsRegs", value.ToString()); }
    }

    public UInt32 ThreatDetailsCookies {
      set { SetElementValue("threatDetailsCookies", value.ToString()); }
    }

    public UInt32 ThreatDetailsProcessTraces {
      set { SetElementValue("threatDetailsProcTraces", value.ToString()); }
    }

    public UInt32 ThreatDetailsFilesTraces {
      set { SetElementValue("threatDetailsFilesTraces", value.ToString()); }
    }

    public UInt32 ThreatDetailsRegistryTraces {
      set { SetElementValue("threatDetailsRegsTraces", value.ToString()); }
    }

    public UInt32 ThreatDetailsCookiesTraces {
      set { SetElementValue("threatDetailsCookiesTraces", value.ToString()); }
    }

    /// <summary>
    /// The argument order must match the parameter order of the page's threatDetailsTableAddRow.
    /// The ids are passed as numbers, not text.
    /// </summary>
    public void ThreatDetailsAddThreat(bool isChecked, String recommendedAction, String riskName,
        int id, String riskCategory, int riskTraces, String riskLevelDescription, int riskLevel) {
      InvokeScriptMethod("threatDetailsTableAddRow", new object[] { 
        isChecked, recommendedAction, riskName, id, riskCategory, riskTraces, riskLevelDescription, riskLevel });
    }

    public void ThreatDetailsClearTable() {
      InvokeScriptMethod("clearThreatDetailsTable", null);
    }

    #endregion

    #region Private Methods
    /// <summary>
    /// Every page update goes through here. Calls from other threads are marshalled with Invoke,
    /// which blocks until the UI thread has run the script. A null argument array becomes an empty
    /// one, and null elements become "". Any exception, for example when the document is not loaded
    /// yet or the named function is missing, is logged and swallowed, so callers never see a
    /// failure.
    /// </summary>
    private void InvokeScriptMethod(String name, object[] args) {
      EmptyDelegate del = () => {
        webBrowser1.Document.InvokeScript(name, args == null ? new object[0] : Array.ConvertAll(args, a => a ?? ""));
      };
      try {
        if(InvokeRequired) {
          Invoke(del);
        }
        else {
          del();
        }
      }
      catch(Exception ex) { Logger.Report_Error(ex, "WebForm \nInvokeScriptMethod"); }
    }
    /// <summary>
    /// Runs on the calling thread with the arguments unchanged. A failure, including a null script
    /// result, is logged and gives null.
    /// </summary>
    private String InvokeScriptMethodWithReturnValue(String name, object[] args) {
      try {
        return webBrowser1.Document.InvokeScript(name, args).ToString();
      }
      catch(Exception ex) { Logger.Report_Error(ex, "WebForm \nInvokeScriptMethod"); }
      return null;
    }
    /// <summary>
    /// The same progress value is sent for both of setSprite's progress parameters.
    /// </summary>
    private void StartSprite(String spriteId, Int32 progress, String direction) {
      InvokeScriptMethod("setSprite", new object[] { spriteId, progress, progress, direction });
    }

    private void SetElementValue(String id, String value) {
      InvokeScriptMethod("SetElementInnerHtml", new object[] { id, value });
    }

    private void SetElementProperty(String id, String property, String value) {
      InvokeScriptMethod("SetElementProperty", new object[] { id, property, value });
    }

    private static String ToScriptString(String value) {
      StringBuilder sb = new StringBuilder("'");
      if(value != null) {
        foreach(char c in value) {
          if(c == '\\' || c == '\'' || c == '"') {
            sb.Append('\\').Append(c);
          }
          else if(c < 0x20 || c == '\u2028' || c == '\u2029' || c == '<' || c == '>') {
            sb.AppendFormat("\\u{0:x4}", (int) c);
          }
          else {
            sb.Append(c);
          }
        }
      }
      return sb.Append('\'').ToString();
    }

    private void SetElementPropertyByClassName(String id, String property, String value) {
      InvokeScriptMethod("SetElementPropertyByClassName", new object[] { id, property, value });
    }
    /// <summary>
    /// Despite its name, this method only reads a value from the page's OverviewPageSync function.
    /// </summary>
    private String SetProgressBarColor(String id , String type) {
      return InvokeScriptMethodWithReturnValue("OverviewPageSync", new object[] { id , type });
    }

    /// <summary>
    /// ScriptErrorsSuppressed hides the browser's error dialogs, so the page reports its errors
    /// here and they are passed to the presenter.
    /// </summary>
    public void OnJavaScriptError(string error) {
      _presenter.NotifyJSError(error);
    }

    public void EnableZeroError() {
    }

    /// <summary>
    /// Lets the page report its own load. It feeds the same presenter method as
    /// WebBrowser_DocumentCompleted.
    /// </summary>
    public void OnCompleteLoading(string path) {
      _presenter.NavigateCompleted(path);
    }
    public bool checkIsScannerOrFixedStatus(string selectedTab) {
       return _presenter.IsAllowedNavigationToPage();
    }

    /// <summary>
    /// Needs at least four entries, because indexing happens before the script call and its
    /// exception handling. Entries past the fourth are ignored.
    /// </summary>
    public void AddDisableClassToTable(bool[] disabledAreas) {
      InvokeScriptMethod("addDisableclassToDisableArea", new object[] {
        disabledAreas[0], disabledAreas[1], disabledAreas[2], disabledAreas[3]
      });
    }
    #region show popup methods

    /// <summary>
    /// Always hides all popups first, then chooses a shadow. The register-flow container and
    /// popupRegister get their own shadows, the other listed ids get none, and every other id gets
    /// the general popupShadow. For example, "popupUpdates_Wait" shows popupShadow, while
    /// "div_ZeroError" touches no shadow.
    /// </summary>
    public void ShowPopup(string id, bool visible) {
      HideAllPopups();

      if(id != "div_ZeroError" &&
         id != "div_after_fix" &&
         id != "zero_error_div" &&
         id != "fix_error_div" &&
         id != "popupRegister" &&
         id != "popupErrorDetails" &&
         id != "popupThreatDetails" &&
         id != "popupFixDetails" &&
         id != "zeroErrorsScreen" &&
         id != "fixErrorsComplete" &&
         id != "fixErrorsWaiting" &&
         id != "regflw_container"
         ) {
        ShowPopupShadow(visible);
      }
      else if(id == "regflw_container") {
        ShowRegPopupShadow(visible);
      }
      else if(id == "popupRegister") {
        ShowRegisterShadow(visible);
      }
      SetElementProperty(id, "style.display", visible ? "''" : "'none'");
    }
    #endregion

    /// <summary>
    /// Outside a shutdown, closing is cancelled and handed to the presenter as CloseApplication.
    /// During a shutdown, the scanner is stopped and the application exits.
    /// </summary>
    private void WebForm_FormClosing(object sender, FormClosingEventArgs e) {
      if(SystemIsShuttingDown) {
        e.Cancel = false;
        _presenter.KillScanner();
        Application.Exit();
      }
      else { e.Cancel = true; _presenter.MainPageClicked(Pages.Main.Buttons.CloseApplication); }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// Order matters here. InitializeComponent creates the browser. Reading Handle forces the
    /// window handle to exist so device notification can be registered. ObjectForScripting is set
    /// before navigation so the page can call back. The presenter is created after navigation
    /// starts. The Visible true/false pair creates and shows the window once, then hides it.
    /// </summary>
    public WebForm() {
      InitializeComponent();
      RegisterUsbDeviceNotification(this.Handle);
      this.FormBorderStyle = FormBorderStyle.None;
      DoubleBuffered = true;
      this.Icon = Resources.Icon;

      // Browser shortcuts are off, so copy, paste and select-all are redone in CheckShortcutKey.
      webBrowser1.WebBrowserShortcutsEnabled  = false;
      webBrowser1.IsWebBrowserContextMenuEnabled = false;
      // Browser script-error dialogs are suppressed. Errors reach the presenter only if the page
      // reports them through OnJavaScriptError.
      webBrowser1.ScriptErrorsSuppressed      = true;
      webBrowser1.ObjectForScripting          = this;
      webBrowser1.Navigate(new Uri(UIPages.MainContainer));
      // Navigation is asynchronous, so attaching the handler right after Navigate still catches
      // the completion.
      webBrowser1.DocumentCompleted += WebBrowser_DocumentCompleted;

      _presenter = new Presenter(this);

      this.webBrowser1.PreviewKeyDown += new PreviewKeyDownEventHandler(CheckShortcutKey);

      #region for splash sceen

      Visible = true;
      Visible = false;
      #endregion

      FormClosing += WebForm_FormClosing;

      SystemIsShuttingDown = false;
    }

    /// <summary>
    /// DocumentCompleted also fires for frames. Only a completed browser whose event URL path
    /// equals the top-level URL path is reported, so frame loads are filtered out.
    /// </summary>
    public void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e) {
      WebBrowser webBrowser = (WebBrowser) sender;
      if(webBrowser.ReadyState != WebBrowserReadyState.Complete) {
        return;
      }
      if(e.Url.AbsolutePath != (sender as WebBrowser).Url.AbsolutePath) {
        return;
      }
      _presenter.NavigateCompleted(e.Url.AbsolutePath);
    }
    #endregion

    /// <summary>
    /// True only for LicenseStatus.Valid; every other status counts as unlicensed.
    /// </summary>
    public bool islicenceStatusValid() {
      if(_presenter.getLicense().Status != Licensing.LicenseStatus.Valid) {
        return false;
      }
      else {
        return true;
      }
    }
    /// <summary>
    /// This function word wraps the text only if the text length is greater then the max length.
    /// </summary>
    public static String WordWrap(String the_string, Int32 width) {
      // Splits the text on CRLF and breaks any line longer than width at its last whitespace,
      // using BreakLine. Every output line, including the last, ends with CRLF. Example with width
      // 5: "abc def ghi" becomes "abc\r\ndef\r\nghi\r\n". Empty input gives an empty string, and
      // width below 1 returns the input unchanged.
      Int32 pos, next;
      StringBuilder sb = new StringBuilder();

      // Lucidity check
      if(width < 1) {
        return the_string;
      }

      // Parse each line of text
      for(pos = 0; pos < the_string.Length; pos = next) {
        // Find end of line
        int eol = the_string.IndexOf("\r\n", pos);

        // Without another CRLF, the current line runs to the end of the text.
        if(eol == -1) {
          next = eol = the_string.Length;
        }
        else {
          next = eol + "\r\n".Length;
        }

        // Copy this line of text, breaking into smaller lines as needed
        if(eol > pos) {
          do {
            int len = eol - pos;

            if(len > width) {
              len = BreakLine(the_string, pos, width);
            }

            sb.Append(the_string, pos, len);
            sb.Append("\r\n");

            // Trim whitespace following break
            pos += len;

            // Skips the whitespace at a break so continuation lines do not start with spaces.
            while(pos < eol && Char.IsWhiteSpace(the_string[pos])) {
              pos++;
            }
          }
          while(eol > pos);
        }
        else {
          sb.Append("\r\n"); // Empty line
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Locate position to break the given line so as to avoid
    /// breaking words
    /// </summary>
    private static int BreakLine(string text, int pos, int max) {
      // Find last whitespace in line
      int i = max - 1;
      // Scans back from the last character that fits. With no whitespace in range, for example
      // "abcdefgh" with max 5, the word is cut hard at max.
      while(i >= 0 && !Char.IsWhiteSpace(text[pos + i]))
        i--;
      if(i < 0)
        return max;

      // Find start of whitespace
      while(i >= 0 && Char.IsWhiteSpace(text[pos + i]))
        i--;

      // Return length of text before whitespace
      return i + 1;
    }

    /// <summary>
    /// The custom messages are compared against values defined in SingleInstance. All messages,
    /// handled or not, continue on to base.WndProc at the end.
    /// </summary>
    protected override void WndProc(ref Message m) {
      if(m.Msg == SingleInstance.WM_SHOWFIRSTINSTANCE) {
        this.ShowWindowInFront();
      }
      else if (m.Msg == SingleInstance.WM_SCHEDULEDSCAN) {
        // The presenter gets false for a scheduled scan and true for the daily-secret message.
        _presenter.StartScanOnLaunch(false);
      }
      else if(m.Msg == SingleInstance.WM_DAILYSECRETSCAN) {
        _presenter.StartScanOnLaunch(true);
      }
      const int WM_QUERYENDSESSION = 0x0011;

      // The flag is set before default processing, so a close that follows during the shutdown
      // passes the FormClosing check.
      if(m.Msg == WM_QUERYENDSESSION) {
        this.SystemIsShuttingDown = true;
      }
                if (m.Msg == WmDeviceChange)
                {
                    // Only device arrival is reported; the data behind LParam is read as a
                    // DEV_BROADCAST_DEVICEINTERFACE once its header's device type says it is one.
                    if (m.WParam == (IntPtr)DbtDeviceArrival)
                    {
                        // Offset 4 is DeviceType, because Size occupies bytes 0 to 3. Checking it
                        // before PtrToStructure keeps other broadcast header types from being read
                        // as this struct.
                        if (m.LParam != IntPtr.Zero && Marshal.ReadInt32(m.LParam, 4) == DbtDevtypDeviceInterface)
                        {
                            DEV_BROADCAST_DEVICEINTERFACE hdr =
                              (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(
                                m.LParam,
                                typeof(DEV_BROADCAST_DEVICEINTERFACE));

                            if (DeviceDetectedEvent != null)
                            {
                                // Subscribers receive the interface name copied from the header.
                                DeviceDetectedEvent(_getDeviceUniqueId(hdr));
                            }
                        }
                    }
                }
      base.WndProc(ref m);
    }

    /// <summary>
    /// Modifiers must be exactly Control, so Ctrl+Shift+C does not copy. Delete triggers the page's
    /// text-area handler whatever the modifiers are.
    /// </summary>
    private void CheckShortcutKey(object sender, PreviewKeyDownEventArgs e) {
      

      if(e.Modifiers == Keys.Control) {
        if(e.KeyCode == Keys.C) {
          webBrowser1.Document.ExecCommand("Copy", false, null);
        }
        else if(e.KeyCode == Keys.V) {
          webBrowser1.Document.ExecCommand("Paste", false, null);
        }
        else if(e.KeyCode == Keys.A) {
          webBrowser1.Document.ExecCommand("SelectAll", false, null);
        }
      }

      if(e.KeyValue == (int) Keys.Delete) {       
        InvokeScriptMethod("emptySelectedTextArea",null);
      }
    }

    /// <summary>
    /// The count is compared as text, so only "0" takes the zero branch. In the nonzero branch the
    /// count fills both total elements and TotalSelectedIssues becomes the progress label. Each
    /// ShowPopup call first hides all popups, so the order of these calls matters.
    /// </summary>
    public void UpdateTotalIssues(string value, string TotalSelectedIssues) {        
      if(value == "0") {
        SetElementValue("TotalOptimizerErrors1", "");
        SetElementValue("labelOptimizerResultSection", "No invalid entries are found");
        SetElementProperty("TotalOptimizerErrors1", "style.display", "''");
        SetElementProperty("TotalOptimizerErrors", "style.display", "'none'");
        SetElementProperty("buttonsTotalOptimizerErrors", "style.display", "'none'");
        ShowPopup("zero_error_div", true);
        ShowPopup("optimizer_error_div", false);
        ShowPopup("fix_error_div", false);
        SetElementProperty("divOptProgressImgRed", "style.display", "'none'");
        SetElementProperty("divOptProgressImgGreen", "style.display", "''");
        SetElementValue("LabelScanProgressOptimizer", "");
      }
      else {
        SetElementValue("labelOptimizerResultSection", "Invalid entries found");
        SetElementValue("TotalOptimizerErrors", value);
        SetElementValue("buttonsTotalOptimizerErrors", value);
        SetElementProperty("TotalOptimizerErrors1", "style.display", "'none'");
        SetElementProperty("TotalOptimizerErrors", "style.display", "''");
        SetElementProperty("buttonsTotalOptimizerErrors", "style.display", "''");
        ShowPopup("zero_error_div", false);
        ShowPopup("optimizer_error_div", true);
        SetElementProperty("imgtestdd", "src", "lib/images/home/progress/red_bar.png");
        SetElementProperty("divOptProgressImgGreen", "style.display", "'none'");
        SetElementProperty("divOptProgressImgRed", "style.display", "''");
        SetElementValue("LabelScanProgressOptimizer", TotalSelectedIssues);
      }
    }

    public bool ShowOptimizerWindow {
      set { ShowPopup("main_optimizer_div", value); }
    }

    /// <summary>
    /// Writes the same overview markup into both the normal and the fixing views.
    /// </summary>
    public void UpdateSystemInformation(string system, string OS, string OSArchitecture, string RAM, string CPU) {
      SetElementValue("systemInfo", "<img src = \"lib/images/system.png\" height=\"auto\" alt = \"\" class=\"com_ico float-l mR15\" style=\" margin-top:15px;\"><span> <h1>System Overview</h1>" + OS + "</br> " + OSArchitecture + ", " + RAM + ", <br>" + CPU + "</span>");
      SetElementValue("systemInfoFixing", "<img src = \"lib/images/system.png\" height=\"auto\" alt = \"\" class=\"com_ico float-l mR15\" style=\" margin-top:15px;\"><span> <h1>System Overview</h1>" + OS + "</br> " + OSArchitecture + ", " + RAM + ", <br>" + CPU + "</span>");
    }

    public bool ShowOptimizerErrorDiv {
      set { ShowPopup("Optimizer_Error_Div", value); }
    }

    public bool ShowOptimizerZeroErrorDiv {
      set { ShowPopup("Optimizer_ZeroError_Div", value); }
    }

    public void UpdateIssueListOnOptimizerUI(string stringHTML) {
      SetElementValue("optimized-pc-items", stringHTML);
    }

    /// <summary>
    /// A total of 0 or below shows the no-error notice and unchecks the select-all box. Otherwise
    /// the count appears in the message, and the box is checked only when every item is
    /// fix-enabled; for example, 5 of 5 checks it and 4 of 5 does not. The loader is hidden in
    /// every case.
    /// </summary>
    public void Update_Optimizer_Notification_div(int total, int FixEnabledCount) {
      if(total <= 0) {
        SetElementProperty("homeNotificationNoError", "style.display", "''");
        SetElementProperty("homeNotificationDivError", "style.display", "'none'");
        SetElementProperty("chkStartupItemsList", "checked", "false");
      }
      else {
        SetElementProperty("homeNotificationDivError", "style.display", "''");
        SetElementProperty("homeNotificationNoError", "style.display", "'none'");
        SetElementValue("PcSpeedLabelError", "We found " + total + " items that can help speed up your PC for better performance");
        if(total == FixEnabledCount)
          SetElementProperty("chkStartupItemsList", "checked", "true");
        else
          SetElementProperty("chkStartupItemsList", "checked", "false");
      }
      SetElementProperty("ReFreshloader", "style.display", "'none'");
    }

    public void OnSelectionCheckBoxChanged(int isChecked) {
      _presenter.SelectionCheckBoxChanged(isChecked);
    }

    public void OnRefreshButtonClick() {
      _presenter.OptimizerReScan();
    }

    /// <summary>
    /// A modal confirmation blocks until answered. Yes shows the loader, logs the click and starts
    /// the presenter's speed-up, while any other answer only hides the loader.
    /// </summary>
    public void OneClickSpeedUp() {
      DialogResult dialogResult = MessageBox.Show("Are your sure you want to clean all the unsafe entries?", "Driver Whiz", MessageBoxButtons.YesNo);
      if(dialogResult == DialogResult.Yes) {
        SetElementProperty("ReFreshloader", "style.display", "'block'");
        Logger.Report_Custom("Optimizer- click OneClickSpeedUp button", Trackers.Links.OptimizerOneClickSpeedUpBtnClickTracker);
        _presenter.OneClickSpeedUp();
      }
      else {
        SetElementProperty("ReFreshloader", "style.display", "'none'");
      }
    }

    /// <summary>
    /// Below 1 shows a warning and hides the loader. Exactly 1 uses the singular confirmation and
    /// more than 1 the plural. Yes goes to the presenter's FixButtonClicked, the same path the fix
    /// button uses.
    /// </summary>
    public void OptimizerDeleteButtonClicked(int numberOfChecked){

      if(numberOfChecked < 1) {
        MessageBox.Show("Please select atleast one entry for this action.", "Driver Whiz", MessageBoxButtons.OK);
        SetElementProperty("ReFreshloader", "style.display", "'none'");
      }
      else {
        string msg = "";
        if(numberOfChecked > 1)
          msg = "Are your sure you want to delete the selected startup entries?";
        else
          msg = "Are your sure you want to delete the selected startup entry?";

        DialogResult dialogResult = MessageBox.Show(msg, "Driver Whiz", MessageBoxButtons.YesNo);
        if(dialogResult == DialogResult.Yes) {
          SetElementProperty("ReFreshloader", "style.display", "'block'");
          Logger.Report_Custom("Optimizer- click Delete button", Trackers.Links.OptimizerDeleteBtnClickTracker);
          _presenter.FixButtonClicked();
        }
        else {
          SetElementProperty("ReFreshloader", "style.display", "'none'");
        }
      }
    }

    public event Action<String> ShowBalloonTip;

    private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e) {

    }

        /// <summary>
        /// Builds the interface filter, sets Size from the marshalled size including the
        /// 255-character name, copies it to unmanaged memory, registers the window and frees the
        /// buffer right after the call.
        /// </summary>
        public static void RegisterUsbDeviceNotification(IntPtr windowHandle) {
            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface =
                new DEV_BROADCAST_DEVICEINTERFACE {
                    DeviceType = DbtDevtypDeviceInterface,
                    Reserved = 0,
                    ClassGuid = GuidDevinterfaceUSBDevice,
                    Name = String.Empty
                };

            devBroadcastDeviceInterface.Size = Marshal.SizeOf(devBroadcastDeviceInterface);

            IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.Size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, 0);
            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
        }

        /// <summary>
        /// Uses the static handle, so it removes whichever registration was made most recently.
        /// </summary>
        public static void UnregisterUsbDeviceNotification() {
            UnregisterDeviceNotification(notificationHandle);
        }

        public event Action<String> DeviceDetectedEvent;

        /// <summary>
        /// Returns the marshalled name unchanged as the device identifier.
        /// </summary>
        private String _getDeviceUniqueId(DEV_BROADCAST_DEVICEINTERFACE dvi) {
            return dvi.Name;
        }

    /// <summary>
    /// Disposes the designer container, then lets the Form dispose its controls.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if(disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Purple is both the back color and the transparency key, so purple areas of the window become
    /// see-through. The browser fills the whole 900×622 client area with its scroll bars off, and
    /// the constructor later replaces the icon set here.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebForm));
      this.webBrowser1 = new System.Windows.Forms.WebBrowser();
      this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
      this.SuspendLayout();
      this.BackColor = System.Drawing.Color.Purple;
      this.TransparencyKey = System.Drawing.Color.Purple;
      // 
      // webBrowser1
      // 
      this.webBrowser1.AllowWebBrowserDrop = false;
      this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.webBrowser1.Location = new System.Drawing.Point(0, 0);
      this.webBrowser1.Name = "webBrowser1";
      this.webBrowser1.ScrollBarsEnabled = false;
      this.webBrowser1.Size = new System.Drawing.Size(900, 622);
      this.webBrowser1.TabIndex = 0;
      // 
      // backgroundWorker1
      // 
      this.backgroundWorker1.WorkerReportsProgress = true;
      this.backgroundWorker1.WorkerSupportsCancellation = true;
      // 
      // WebForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoSize = true;
      this.ClientSize = new System.Drawing.Size(900, 622);
      this.ControlBox = false;
      this.Controls.Add(this.webBrowser1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "WebForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "NorleZo";
      this.ResumeLayout(false);
    }

    }
  #endregion
}
