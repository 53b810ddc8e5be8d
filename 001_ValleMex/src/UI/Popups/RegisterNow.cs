/*
 * Sends the register-now popup's commands to the view's Popups domain under the RegisterNow model,
 * and InitPage must store the view before any other call.
 */
using System.Windows.Forms;
using ValleMex.MVP;
using ValleMex.Utils;
using Newtonsoft.Json;

namespace ValleMex.UI.Popups
{
     class RegisterNow
    {
        public enum State
        {
            AskForRegistration,
            RegistrationSuccesfull,
            TrialRegistrationSuccesfull
        }

        private static IMainView _view;
        

        private const string Domain = "Popups";
        private const string RegisterNowModel = "RegisterNow";
        private const string SetMethod = "set";
        private const string ShowMethod = "show";
        private const string ShowWaitCursorMethod = "showWaitCursor";
       
        

        public static void InitPage(IMainView view)
        {
            _view = view;
        }

        public static void PasteFromClipboard()
        {
            // Reads only plain text from the clipboard and passes it unchanged to the popup's set
            // method.
            var _key = Clipboard.GetText(TextDataFormat.Text);
            _view.InvokeObjectMethodOnDomain(Domain, RegisterNowModel, SetMethod, _key);
        }

        

        public static void Load(State state, bool forced = false)
        {
            // Json.NET writes the enum as its number by default, so AskForRegistration is sent as
            // 0.
            _view.InvokeObjectMethodOnDomain(Domain, RegisterNowModel, ShowMethod, JsonConvert.SerializeObject((state)));
        }

        public static void ShowWaitCursor(bool show)
        {
            // bool.ToString sends "True" or "False".
            _view.InvokeObjectMethodOnDomain(Domain, RegisterNowModel, ShowWaitCursorMethod, show.ToString());
        }
    }
}
