/*
 * Wraps a tray notification form that hosts a page. Once the page loads, the subclass's ObjectName
 * and JsonData are sent to it under the "Toasters" domain with method "set", and then the form is
 * shown. Button clicks from the page come back through ButtonClicked, which each subclass
 * implements.
 */
#region Import

using ValleMex.GUI.Forms;
using JetBrains.Annotations;

    #endregion

namespace ValleMex.Toasters
{
    #region BaseToaster

    /// <summary>
    /// Hosts one tray form per toaster; subclasses must set ObjectName and JsonData before the page
    /// finishes loading, because that handler sends them.
    /// </summary>
    public abstract class BaseToaster
    {
        #region Members and CTOR

        private readonly TrayNotificationForm _toasterForm;

        protected readonly string Domain = "Toasters";
        protected readonly string MethodName = "set";

        protected string ObjectName;
        protected string JsonData = "";

        protected BaseToaster(string pageToLoad, int width = 0, int height = 0)
        {
            _toasterForm = new TrayNotificationForm(pageToLoad, width, height);
            // The handler reads ObjectName and JsonData when it fires, not when it is attached, so
            // it sends the values a subclass constructor assigns after this base constructor
            // returns.
            _toasterForm.OnPageLoad += () => {
                                           _toasterForm.InvokeObjectMethodOnDomain(Domain, ObjectName, MethodName, JsonData);
                                           Show(800, int.MaxValue, 700);
                                       };
            _toasterForm.ButtonClickedEvent += ButtonClicked;
        }

        #endregion

        protected void Show(int nTimeToShow, int nTimeToStay, int nTimeToHide)
        {
            _toasterForm.Show(nTimeToShow,nTimeToStay,nTimeToHide);
        }

        public void Hide()
        {
            _toasterForm.Hide(false);
        }

        protected abstract void ButtonClicked(int button, string jsonData);


        /// <summary>
        /// Targets the same domain and object as the initial set call but takes any method name, so
        /// the page can be changed after it is shown. ObjectName must already be assigned.
        /// </summary>
        protected void InvokeJsMethod(string methodName, string serializeObject)
        {
            _toasterForm.InvokeObjectMethodOnDomain(Domain, ObjectName, methodName, serializeObject);
        }
    }

    #endregion
}
