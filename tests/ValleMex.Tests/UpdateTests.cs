/*
 * Drives AppUpdate and the update popup of main.html end to end, each Fact running its body in a
 * child process through InChild.Run. The child bodies start TestNetwork, then hand MainWindow.Run
 * a sequence of lambdas that click popup elements or read which state block is shown, with
 * ShownState mapping the visible updApp_stateN element to N. CheckInChild instead runs its own
 * loopback HTTP listener, points the BaseLogUrl setting at it, and calls AppUpdate directly.
 * WriteInstaller emits a small managed executable that records its command-line switches, so the
 * install step can be checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ValleMex.Settings;
using ValleMex.Updates;
using Xunit;
using static ValleMex.Tests.MainWindow;

namespace ValleMex.Tests
{
    /// <summary>
    /// Updates.AppUpdate and the page controller UI.Pages.Update: the update popup of main.html driven by
    /// clicks in the real WebForm against the server stand-in, which offers updates/&lt;tag&gt;_&lt;version&gt;.exe.
    /// </summary>
    [Collection("WebForm")]
    public class UpdateTests
    {
        [Fact]
        public void UpdateNowChecksDownloadsAndInstalls()
        {
            // The child body is named with nameof, so renaming UpdateNowInChild keeps this call in
            // step.
            InChild.Run(typeof(UpdateTests), nameof(UpdateNowInChild));
        }

        public static void UpdateNowInChild()
        {
            TestNetwork.EnsureStarted();
            string folder = Path.GetDirectoryName(TestNetwork.LogPath);
            string offered = Path.Combine(folder, "updates", "ValleMex_9.1.0.0.exe");
            string record = Path.Combine(folder, "installer-args.txt");
            // AppUpdate is expected to download into the temp folder under the offered file name;
            // step 58 compares the bytes at this path.
            string download = Path.Combine(Path.GetTempPath(), "ValleMex_9.1.0.0.exe");
            try
            {
                MainWindow.Run(
                    // Nothing offered: checking, then up to date
                    () => Click("nav_update") && ShownState() == 0,
                    () => ShownState() == 2,
                    () => Click("updApp_continue") && !Shown("popupUpdate"),
                    () =>
                    {
                        // The installer is written only after the first check, so that check finds
                        // nothing and reports state 2.
                        WriteInstaller(offered, record);
                        return Click("nav_update");
                    },
                    () => ShownState() == 1,
                    () => Click("updApp_download"),
                    () => ShownState() == 4,
                    // The helper stand-in runs the downloaded installer with the switches AppUpdate gives
                    () =>
                    {
                        // The download must be byte-identical to the offered file before
                        // installing.
                        Assert.Equal(File.ReadAllBytes(offered), File.ReadAllBytes(download));
                        return Click("updApp_install") && ShownState() == 5;
                    },
                    () => File.Exists(record) && File.ReadAllText(record) != "",
                    // Install right after a check downloads the update first
                    () =>
                    {
                        // The emitted installer joins its arguments with single spaces, so the
                        // record holds exactly the switches, with /D= followed by the startup
                        // path.
                        Assert.Equal("/S /runprogram /D=" + Application.StartupPath, File.ReadAllText(record));
                        File.Delete(record);
                        // Removing both files lets the next step prove that Install fetches the
                        // update again.
                        File.Delete(download);
                        var updater = new AppUpdate();
                        // Check(false) then Install(false), called outside the popup; the next
                        // step waits until the record and the download reappear.
                        updater.Check(false);
                        updater.Install(false);
                        return true;
                    },
                    () => File.Exists(record) && File.ReadAllText(record) != "" && File.Exists(download),
                    // Server stopped: nothing is read, which the check reports as up to date
                    () =>
                    {
                        // With the server stopped the check reads nothing, and the following step
                        // expects state 2.
                        TestNetwork.Stop();
                        return Click("nav_update");
                    },
                    () => ShownState() == 2);
            }
            finally
            {
                // Runs even when a step fails, so no downloaded installer is left in the temp
                // folder.
                File.Delete(download);
            }
        }

        [Fact]
        public void CancelDuringDownloadRemovesThePartialFile()
        {
            InChild.Run(typeof(UpdateTests), nameof(CancelInChild));
        }

        public static void CancelInChild()
        {
            TestNetwork.EnsureStarted();
            using (var offered = File.Create(Path.Combine(Path.GetDirectoryName(TestNetwork.LogPath), "updates", "ValleMex_9.2.0.0.exe")))
                offered.SetLength(64 << 20);
            string download = Path.Combine(Path.GetTempPath(), "ValleMex_9.2.0.0.exe");
            int progress = 0;
            // MaxValue keeps the last step from finishing until step 119 sets a real deadline.
            DateTime settled = DateTime.MaxValue;
            try
            {
                MainWindow.Run(
                    () => Click("nav_update"),
                    () => ShownState() == 1,
                    () => Click("updApp_download"),
                    () => ShownState() == 3 && int.TryParse(Browser.Document.GetElementById("updApp_progress").InnerText, out progress) && progress > 0,
                    () =>
                    {
                        Assert.InRange(progress, 1, 99);
                        Assert.True(File.Exists(download));
                        // Cancel is clicked while the partial file exists; the next step waits for
                        // it to be removed.
                        return Click("cancelUpdate");
                    },
                    () => !File.Exists(download),
                    // The download has ended: the popup Cancel closed stays closed
                    () =>
                    {
                        // After the file is gone the popup is watched for one more second, and the
                        // final step asserts on each evaluation that it stays closed.
                        settled = DateTime.Now.AddSeconds(1);
                        return true;
                    },
                    () =>
                    {
                        Assert.False(Shown("popupUpdate"));
                        return DateTime.Now > settled;
                    });
            }
            finally
            {
                File.Delete(download);
            }
        }

        [Fact]
        public void CheckReadsTheServersAnswerAndComparesVersions()
        {
            InChild.Run(typeof(UpdateTests), nameof(CheckInChild));
        }

        public static void CheckInChild()
        {
            TestNetwork.EnsureStarted();
            // A server of this test's own, to give answers the stand-in never gives
            string answer = null;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread does not keep the child process alive; the lambda reads answer
            // each time, so later assignments apply to later requests.
            new Thread(() => Answer(listener, () => answer)) { IsBackground = true }.Start();
            // AppUpdate builds its check request from this setting, so the check reaches this
            // listener.
            new PersistentValue("BaseLogUrl", "Trackers").Value = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

            var updater = new AppUpdate();
            bool? available = null;
            Version version = null;
            updater.CheckEnded += (a, v) =>
            {
                available = a;
                version = v;
            };

            answer = "{\"id\":\"ValleMex_9.3.0.0\",\"url\":\"http://127.0.0.1:1/updates/ValleMex_9.3.0.0.exe\",\"tag\":\"ValleMex\","
                + "\"version\":\"9.3.0.0\",\"timestamp\":\"2026-01-02T03:04:05\"}";
            // The assertions right after imply Check(false) raises CheckEnded before it returns.
            updater.Check(false);
            Assert.True(available);
            Assert.Equal(new Version(9, 3, 0, 0), version);
            // webCheckResult is private and read by reflection, so renaming that field breaks this
            // test.
            var read = (CheckResult)typeof(AppUpdate).GetField("webCheckResult", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updater);
            Assert.Equal("ValleMex_9.3.0.0", read.Id);
            Assert.Equal("http://127.0.0.1:1/updates/ValleMex_9.3.0.0.exe", read.Url);
            Assert.Equal("ValleMex", read.Tag);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), read.Timestamp);

            // Only a higher version than the running one is newer; text after a space is dropped;
            // no answer (404) is no newer version; an unreadable version is the check's error
            Version current = updater.CurrentVersion;
            // Each case is the version text served, the expected availability and the expected
            // version. A null text gives a 404 and version 0.0; "soon" gives null. A two-part
            // version equal to the current Major.Minor is not newer, because its undefined Build
            // is -1, below the current Build.
            var cases = new[]
            {
                Tuple.Create("9.3.1 beta", (bool?)true, new Version(9, 3, 1)),
                Tuple.Create(new Version(current.Major, current.Minor, current.Build, current.Revision + 1).ToString(), (bool?)true, new Version(current.Major, current.Minor, current.Build, current.Revision + 1)),
                Tuple.Create(current.ToString(), (bool?)false, current),
                Tuple.Create(new Version(current.Major, current.Minor).ToString(), (bool?)false, new Version(current.Major, current.Minor)),
                Tuple.Create((string)null, (bool?)false, new Version()),
                Tuple.Create("soon", (bool?)false, (Version)null),
            };
            foreach (var c in cases)
            {
                // The timestamp is empty in these answers, so an empty timestamp must not stop the
                // version from being read.
                answer = c.Item1 == null ? null : "{\"id\":\"x\",\"url\":\"u\",\"tag\":\"t\",\"version\":\"" + c.Item1 + "\",\"timestamp\":\"\"}";
                // Reset so a stale value from the previous case cannot pass the assertion.
                available = null;
                updater.Check(false);
                Assert.Equal(c.Item2, available);
                Assert.Equal(c.Item3, version);
            }
        }

        [Fact]
        public void DumpConstantsPrintsTheTrackers()
        {
            string bin = Path.GetDirectoryName(typeof(UpdateTests).Assembly.Location);
            var info = new ProcessStartInfo("mono", "ValleMex.exe /DumpConstants")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = bin
            };
            string output;
            using (var dump = Process.Start(info))
            {
                // Closing standard input means any read of it by the program ends at once.
                dump.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child while the test waits.
                output = dump.StandardOutput.ReadToEnd();
                Assert.True(dump.WaitForExit(60000));
                Assert.Equal(0, dump.ExitCode);
            }
            Assert.Contains("Install helper: stand-in", output);
            Match check = Regex.Match(output, @"Check for updates: (http://[^/]+)/leads/tracker-action\.jsp\?leadTrackerId=8903");
            Assert.True(check.Success, output);
            Assert.Contains(check.Groups[1].Value + "/drivers/update-event.jsp", output);
        }

        /// <summary>
        /// The state of Update.UpdateModel the popup shows, -1 while it is closed.
        /// </summary>
        private static int ShownState()
        {
            // States 0 to 5 are tried in order and the lowest visible one wins; -1 also covers an
            // open popup with no state block shown.
            for (int i = 0; i < 6; i++)
                if (Shown("popupUpdate") && Shown("updApp_state" + i))
                    return i;
            return -1;
        }

        /// <summary>
        /// A managed installer that writes the switches it was started with to record.
        /// </summary>
        private static void WriteInstaller(string path, string record)
        {
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(path));
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(path));
            TypeBuilder type = assembly.DefineDynamicModule(name.Name, Path.GetFileName(path)).DefineType("Installer", TypeAttributes.Public);
            MethodBuilder main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
            ILGenerator il = main.GetILGenerator();
            // Stack order is record, " ", args: Join consumes the last two, leaving record and the
            // joined text as the arguments of WriteAllText.
            il.Emit(OpCodes.Ldstr, record);
            il.Emit(OpCodes.Ldstr, " ");
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(string).GetMethod("Join", new[] { typeof(string), typeof(string[]) }));
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ret);
            type.CreateType();
            // A console entry point makes the saved file a runnable managed executable that takes
            // the installer's switches as args.
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.Save(Path.GetFileName(path));
        }

        /// <summary>
        /// The update check (leadTrackerId=8903) gets the current answer, 404 when it is null; any other
        /// request 200 with no body.
        /// </summary>
        private static void Answer(TcpListener listener, Func<string> answer)
        {
            // Serves one connection at a time until the process ends.
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    // A closed connection yields null, taken as an empty request line that matches
                    // no answer.
                    string request = reader.ReadLine() ?? "";
                    // Skips the headers up to the blank line; any request body is not read.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    string body = request.Contains("leadTrackerId=8903") ? answer() : "";
                    // A null answer becomes a 404 with Content-Length 0; the length counts UTF-8
                    // bytes, not characters.
                    byte[] bytes = Encoding.UTF8.GetBytes((body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
                        + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body ?? "") + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
