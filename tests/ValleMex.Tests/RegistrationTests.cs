using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ValleMex.GUI.Forms;
using ValleMex.Licensing;
using ValleMex.Trackers;
using ValleMex.UserSettings;
using Xunit;
using static ValleMex.Tests.MainWindow;

namespace ValleMex.Tests
{
    /// <summary>
    /// The registration flows and the About page through the real WebForm, Presenter and License,
    /// against the server stand-in, which refuses every key. Addresses go to a fake xdg-open put on
    /// the child's PATH, which writes them to a file. settings.xml is restored after each test.
    /// </summary>
    [Collection("WebForm")]
    public class RegistrationTests
    {
        [Fact]
        public void EnteredKeyShowsWaitThenRefusalAndStaysUnregistered()
        {
            InChild.Run(typeof(RegistrationTests), nameof(EnteredKeyInChild));
        }

        [Fact]
        public void RegisterAndAboutLinksOpenTheirAddresses()
        {
            InChild.Run(typeof(RegistrationTests), nameof(LinksInChild));
        }

        [Fact]
        public void NoSettingOrStoredKeyMakesTheProgramRegistered()
        {
            InChild.Run(typeof(RegistrationTests), nameof(StoredKeyInChild));
        }

        [Fact]
        public void RegistrationKeyOnTheCommandLineIsRefusedAndChangesNothing()
        {
            InChild.Run(typeof(RegistrationTests), nameof(CommandLineKeyInChild));
        }

        public static void EnteredKeyInChild()
        {
            const string key = "TYPED-KEY-7A3C";
            License license = License.GetInstance();
            string stored = license.Value;
            string refusal = null, emptyRefusal = null;
            int asked = 0;
            WithMainWindow(null,
                () =>
                {
                    GeneralSettings.GetInstance().ShowActivateLightbox.Value = true;
                    // "Enter License Key" opens the key popup, and the install's lightbox is done with.
                    Click("nav_activate");
                    Assert.True(Shown("popupRegister"));
                    Assert.True(Shown("register_state0"));
                    Assert.False(GeneralSettings.GetInstance().ShowActivateLightbox.Value);

                    Clipboard.SetText("PASTED-KEY-0001");
                    Click("licenseKeyRegisterPaste");
                    Assert.Equal("PASTED-KEY-0001", Eval("byId('licenseKeyRegister').value"));

                    Eval("byId('licenseKeyRegister').value = '" + key + "'");
                    Click("licenseKeyRegisterSubmit");
                    // The answer is shown on this thread, so it cannot have come yet.
                    Assert.True(Shown("registerWait"));
                    return true;
                },
                () => CloseRefusal(ref refusal),
                () =>
                {
                    Assert.Equal("The license key is not valid.", refusal);
                    Assert.False(Shown("registerWait"));
                    Assert.Contains("key=" + key, File.ReadAllText(TestNetwork.LogPath));
                    Assert.Equal(LicenseStatus.Invalid, license.Status);
                    Assert.Equal(stored, license.Value);
                    Assert.False(MainWindow.Form.islicenceStatusValid());
                    Assert.True(Shown("register_now_nav"));

                    // An empty key is refused by License without asking the server.
                    asked = CountValidations();
                    Eval("byId('licenseKeyRegister').value = ''");
                    Click("licenseKeyRegisterSubmit");
                    return true;
                },
                () => CloseRefusal(ref emptyRefusal),
                () =>
                {
                    Assert.Equal("The license key is not valid.", emptyRefusal);
                    Assert.Equal(asked, CountValidations());
                    Assert.Equal(LicenseStatus.Invalid, license.Status);
                    return true;
                });
        }

        public static void LinksInChild()
        {
            string opened = null;
            // AboutPage.Buttons by data-btn: GoToHomePage, GetLicenseKey, EulaLink, PrivacyLink, UninstallLink.
            var ids = new[] { "aboutHomePage", "aboutGetLicenseButton", "aboutEula", "aboutPrivacy", "aboutUninstall" };
            WithMainWindow(null,
                () =>
                {
                    opened = FakeXdgOpen();
                    Click("abouttab");
                    return true;
                },
                () => FrameText("aboutPage_ProductVersion") != "",
                () =>
                {
                    Assert.Equal(Utils.Logger.ApplicationVersion, FrameText("aboutPage_ProductVersion"));
                    Assert.Equal("Not registered", FrameText("aboutStatus"));
                    var expected = new[] { Links.ProductPageTracker, Links.RegisterTracker, Links.EulaLink, Links.PrivacyLink, Links.UninstallLink };
                    for (int i = 0; i < ids.Length; i++)
                    {
                        Eval("frameWindow().document.getElementById('" + ids[i] + "').click()");
                        Assert.Equal(expected[i], NextOpened(opened, i + 1));
                    }

                    // Register Now in the navigation opens the registration address.
                    Click("register_now_naw");
                    Assert.Equal(Links.RegisterTracker, NextOpened(opened, ids.Length + 1));

                    // The tray's Help opens the help file beside the pages.
                    MainWindow.Form.Presenter.OpenSupportFile();
                    Assert.Equal(Path.Combine(Application.StartupPath, "WebUI", "en", "support.chm"), NextOpened(opened, ids.Length + 2));
                    return true;
                });
        }

        public static void StoredKeyInChild()
        {
            License license = License.GetInstance();
            bool? heard = null;
            WithMainWindow(
                () =>
                {
                    // Everything settings.xml could say of a registration, and a stored key.
                    GeneralSettings.GetInstance().RegistrationKey.Value = "STORED-KEY-51B0";
                    GeneralSettings.GetInstance().RegistrationDate.Value = DateTime.Now.ToString();
                    Parse("-showActvLighbox=1");
                    Assert.True(GeneralSettings.GetInstance().ShowActivateLightbox.Value);
                    license.ValidateComplete += valid => heard = valid;
                    return true;
                },
                () => heard.HasValue,
                () =>
                {
                    Assert.False(heard);
                    Assert.Contains("key=STORED-KEY-51B0", File.ReadAllText(TestNetwork.LogPath));
                    Assert.Equal(LicenseStatus.Invalid, license.Status);
                    Assert.False(MainWindow.Form.islicenceStatusValid());
                    Assert.True(Shown("register_now_nav"));
                    // The lightbox asked for at install comes up with the main page while unregistered.
                    Assert.True(Shown("popupRegister"));
                    return true;
                });
        }

        public static void CommandLineKeyInChild()
        {
            WithSettingsRestored(() =>
            {
                TestNetwork.EnsureStarted();
                License license = License.GetInstance();
                string settings = File.ReadAllText(SettingsPath);

                Parse("-registrationKey=ABC");

                Assert.Contains("key=ABC", File.ReadAllText(TestNetwork.LogPath));
                Assert.Equal(LicenseStatus.Invalid, license.Status);
                Assert.Equal(settings, File.ReadAllText(SettingsPath));
            });
        }

        private static string SettingsPath
        {
            get { return Path.Combine(Application.StartupPath, "settings.xml"); }
        }

        private static void WithSettingsRestored(Action body)
        {
            string saved = File.ReadAllText(SettingsPath);
            try
            {
                body();
            }
            finally
            {
                File.WriteAllText(SettingsPath, saved);
            }
        }

        private static void Parse(string arg)
        {
            typeof(WebForm).Assembly.GetType("ValleMex.Program")
                .GetMethod("ProcessCommandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { arg } });
        }

        /// <summary>
        /// Before runs before the main window is made, the steps once main.html has loaded (MainWindow.Run).
        /// </summary>
        private static void WithMainWindow(Func<bool> before, params Func<bool>[] steps)
        {
            WithSettingsRestored(() =>
            {
                TestNetwork.EnsureStarted();
                if (before != null)
                    before();
                MainWindow.Run(steps);
            });
        }

        private static string FrameText(string id)
        {
            return Eval("(function (w) { var e = w && w.document.getElementById('" + id + "'); return e ? e.textContent : ''; })(frameWindow())");
        }

        private static int CountValidations()
        {
            return File.ReadAllLines(TestNetwork.LogPath).Count(line => line.Contains("/license/validate"));
        }

        /// <summary>
        /// The refusal's message box: its text is taken and the box closed; true on a later tick,
        /// once the box is gone.
        /// </summary>
        private static bool CloseRefusal(ref string text)
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (box == null)
                return text != null;
            Assert.Equal(Application.ProductName, box.Text);
            text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Close();
            return false;
        }

        /// <summary>
        /// Puts a fake xdg-open first on this process's PATH; it appends each address it gets to the
        /// returned file.
        /// </summary>
        internal static string FakeXdgOpen()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vm-xdg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string opened = Path.Combine(dir, "opened.txt");
            string script = Path.Combine(dir, "xdg-open");
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x '" + script + "'").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
            return opened;
        }

        /// <summary>
        /// The count-th address the fake xdg-open got (it runs on its own, so this waits for it).
        /// </summary>
        internal static string NextOpened(string opened, int count)
        {
            for (int i = 0; i < 100; i++)
            {
                string[] lines = File.Exists(opened) ? File.ReadAllLines(opened) : new string[0];
                if (lines.Length >= count)
                    return lines[count - 1];
                System.Threading.Thread.Sleep(50);
            }
            return null;
        }
    }
}
