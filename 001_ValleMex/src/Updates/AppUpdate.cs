/*
 * Asks a remote tracker for the newest application version, downloads that installer to the temp
 * folder, and launches an embedded helper with elevation to run it. Check, Download and Install
 * each start a worker thread that takes the same lock, so those workers run one at a time. The
 * last server answer is kept in webCheckResult for later steps to reuse. Cancel only raises a flag
 * that the workers poll and clear when they finish, and callers learn outcomes through CheckEnded,
 * DownloadEnded, DownloadProgress and Result.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ValleMex.Helper;
using ValleMex.Licensing;
using ValleMex.Scanner;
using ValleMex.Trackers;
using ValleMex.UI.Pages;
using ValleMex.UserSettings;
using ValleMex.Utils;
using Optimizer;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace ValleMex.Updates
{
    public class AppUpdate : IUpdate
    {
		/// <summary>
		/// Called with a percentage during the download; returning true stops the download.
		/// </summary>
		public DownloadProgressCallback DownloadProgress;
        #region Public methods
        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdate"/> class.
        /// </summary>
        public AppUpdate()
        {
            Result = new UpdateResult();
        }

        /// <summary>
        /// Checks for latest update on the server.
        /// </summary>
        /// <param name="async">whether check method is called asynchronously</param>
        public void Check(bool async = true)
        {
            // A new Thread is a foreground thread by default, so with async false Join blocks the
            // caller until the work, including its events, has run.
            var thread = new Thread(StartChecking);
            thread.Start();
						
            if (!async)
                thread.Join();
        }

        /// <summary>
        /// Downloads the latest update from the server.
        /// </summary>
        /// <param name="async">whether download method is called asynchronously</param>
        public void Download(bool async = true)
        {
            var thread = new Thread(StartDownloading);
            thread.Start();
						
            if (!async)
                thread.Join();
        }
		
		/// <summary>
        /// Downloads and install the latest update from the server.
        /// </summary>
        /// <param name="async">whether download method is called asynchronously</param>
        public void Install(bool async = true)
        {
            var thread = new Thread(StartInstalling);
            thread.Start();
						
            if (!async)
                thread.Join();
        }

        /// <summary>
        /// Cancels ongoing version check, download or install.
        /// </summary>
        public void Cancel()
        {
            // Only sets a flag; the running worker notices it at its next check, which in
            // DownloadFile happens before every read.
            _cancelRequest = true;
        }
		
		/// <summary>
		/// Runs GetLatestVersion on a new thread without taking _mutex and reports true when the
		/// server version is higher; the answer stays cached in webCheckResult for Download or
		/// Install.
		/// </summary>
		public void IsUpdateAvailable(Action<bool> callback){
			var thread = new Thread(
				() => {
					webCheckResult = GetLatestVersion();
					callback(CurrentVersion < webCheckResult.AvailableVersion);
				});
			thread.Start();
		}

        /// <summary>
        /// Gets current version
        /// </summary>
        public Version CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }	
        /// <summary>
        /// Event invoked when update download is ended.
        /// </summary>
        public event Action<bool> DownloadEnded;

        /// <summary>
        /// Event invoked when script check is ended.
        /// </summary>
        public event Action<bool, Version> CheckEnded;
		
		/// <summary>
        /// Gets update result
        /// </summary>
        public UpdateResult Result { get; private set; }
		#endregion
		
		#region Private methods

        private CheckResult GetLatestVersion()
        {
            var checkResult = new CheckResult();
            // During an automatic update, when ShouldSkipUpdateCheck holds, no request is made and
            // version 0.0.0 is returned, which compares lower than any four-part assembly version,
            // so no update is reported.
            if (Update.IsAutoUpdate && ShouldSkipUpdateCheck())
            {
                return new CheckResult {
                    AvailableVersion = new Version(0, 0, 0),
                    Id = "",
                    Url = "",
                    Tag = "",
                    Timestamp = DateTime.Now
                };
            }
            var restClient = new RestClient(Links.DownloadTracker);
            var result = restClient.MakeRequest();
            if (string.IsNullOrEmpty(result))
            {
                // An empty reply is replaced by a placeholder that matches no key, so the loop
                // below sets nothing.
                result = "dummy_string";
            }
            // The reply is treated as flat JSON: newlines, backslashes, double quotes and braces
            // are stripped and the rest is split on commas, so {"id":"7","version":"2.1.0 beta"}
            // becomes id:7 and version:2.1.0 beta.
            Regex chars_to_replace = new Regex(@"(\n|\r|\\|\""|""|{|})");
            result = chars_to_replace.Replace(result, "");
            var fields = result.Split(',');
            for (int i = 0; i < fields.Length; ++i)
            {
                var field = fields[i];
                // Keys are found by substring in this order, so the first matching key wins, and a
                // value containing a comma is cut at it.
                if (field.Contains("id:"))
                    checkResult.Id = field.Replace("id:", "");
                else if (field.Contains("url:"))
                    checkResult.Url = field.Replace("url:", "");
                else if (field.Contains("tag:"))
                    checkResult.Tag = field.Replace("tag:", "");
                else if (field.Contains("version:"))
                {
                    // Only the text before the first space is parsed, so "2.1.0 beta" yields
                    // 2.1.0; new Version throws on text it cannot parse.
                    string[] version = field.Replace("version:", "").Split(new char[] { ' ' });
                    checkResult.AvailableVersion = new Version(version[0]);
                }
                else if (field.Contains("timestamp:"))
                {
                    DateTime timestamp;
                    // A timestamp that fails to parse leaves DateTime.MinValue instead of
                    // throwing.
                    DateTime.TryParse(field.Replace("timestamp:", ""), out timestamp);
                    checkResult.Timestamp = timestamp;
                }
            }
            return checkResult;
        }
		
		private void StartDownloading()
        {
            lock (_mutex)
            {
                try
                {
                    Result.StartTime = DateTime.Now;
					long fileSizeInBytes;
					
					if (_cancelRequest)
						Result.ExitStatus = UpdateTerminationStatus.Canceled;
					// Reuses the answer from an earlier Check or IsUpdateAvailable and fetches
					// only when none is cached.
					if (webCheckResult == null)
						webCheckResult = GetLatestVersion();
					
					// Example: tag "app" and version 2.1.0 give app_2.1.0.exe in the temp folder.
					webCheckResult.LocalPath = Path.GetTempPath() + webCheckResult.Tag + "_" + webCheckResult.AvailableVersion + ".exe";

					// Wraps the public callback so that a null DownloadProgress means the download
					// is never stopped.
					DownloadProgressCallback downloadProgress = ((progress) =>
					{
						var retVal = false;
						if (DownloadProgress != null)
							retVal = DownloadProgress(progress);
						return retVal;
					});
							
					DownloadFile(webCheckResult.Url, webCheckResult.LocalPath
								, out fileSizeInBytes, downloadProgress);
										
					// The server's Content-Length is kept so IsDownloadValid can compare the file
					// size against it; -1 marks an unknown length or an early return.
					webCheckResult.SizeInBytes = fileSizeInBytes;
					
					// Completed needs no cancel request and a file whose size equals the stored
					// length; a size mismatch is reported as ChecksumError.
					Result.ExitStatus = _cancelRequest ? UpdateTerminationStatus.Canceled : IsDownloadValid() ?
                            UpdateTerminationStatus.Completed : UpdateTerminationStatus.ChecksumError;
                }
                catch (System.Exception ex)
                {
                    Result.ExitStatus = UpdateTerminationStatus.Failed;	
                    Logger.Report_Error(ex, "AppUpdate\nStartDownloding");
                }
                finally
                {
                    // Runs after a failure too, so DownloadEnded fires in every case and passes
                    // true only for Completed.
                    Result.EndTime = DateTime.Now;
                    if (DownloadEnded != null)
                        DownloadEnded(Result.ExitStatus == UpdateTerminationStatus.Completed);
                }

                _cancelRequest = false;
            }
        }
		
		private void StartInstalling()
        {
            lock (_mutex){
				Result.StartTime = DateTime.Now;
                try
                {
					if (_cancelRequest)
						Result.ExitStatus = UpdateTerminationStatus.Canceled;
					// A missing cache or a bad file triggers a fresh check and a download on this
					// same thread; Monitor locks are re-entrant, so StartDownloading does not
					// block on _mutex here.
					if (webCheckResult == null || !IsDownloadValid()){
						webCheckResult = GetLatestVersion();
						StartDownloading();							
					}
					
					// If the file is still not valid, the method ends without launching anything
					// and leaves ExitStatus as the earlier steps set it.
					if (IsDownloadValid()){
						ExtractDuHelper();
						
						// The "runas" verb with UseShellExecute requests elevation; the helper
						// receives the installer path and the startup folder as install target,
						// and this method does not wait for it.
						Process.Start(new ProcessStartInfo() {
							UseShellExecute = true, 
							WorkingDirectory = Environment.CurrentDirectory, 
							FileName = duHelperPath, 
							Verb = "runas",				// "runas" for admin runas
							Arguments = "updateValleMex;setupPath=" + webCheckResult.LocalPath + " /S /runprogram /D=" + Application.StartupPath });						
						
					}										
                }
                catch (System.Exception ex)
                {
                    Result.ExitStatus = UpdateTerminationStatus.Failed;	
                    Logger.Report_Error(ex, "AppUpdate\nStartInstalling");
                }	
				finally
                {
                    Result.EndTime = DateTime.Now;
                   _cancelRequest = false;
                }
			}
		}

		private void StartChecking()
        {
            lock (_mutex)
            {
                try
                {
                    if (_cancelRequest)
                        Result.ExitStatus = UpdateTerminationStatus.Canceled;
						
                    // Overwrites the cached answer, so a later Download or Install uses this
                    // version.
                    webCheckResult = GetLatestVersion();					
                    var updateAvailable = CurrentVersion < webCheckResult.AvailableVersion;
                    if (CheckEnded != null)
                        CheckEnded(updateAvailable, webCheckResult.AvailableVersion);
                    
                }
                catch (System.Exception ex)
                {
                    Logger.Report_Error(ex,"AppUpdate\nStartChecking");
                    // On error, listeners receive false and a null version.
                    if (CheckEnded != null)
                        CheckEnded(false, null);
                }

				_cancelRequest = false;
            }
        }
				
		private void DownloadFile(String url, String localPath, out long sizeInBytes, DownloadProgressCallback downloadProgress) { 
			
            WebRequest webRequest = WebRequest.Create(new Uri(url));			
            long totalReadBytes = 0;
			// Stays -1 when the method returns early, which IsDownloadValid treats as invalid.
			sizeInBytes = -1;
				
			if (_cancelRequest){
				Result.ExitStatus = UpdateTerminationStatus.Canceled;
				return;
			}
			
            if (url == null || url == "")
                return;
            if (localPath == null || localPath == "")
                return;
				
			using (var response = webRequest.GetResponse()){
					sizeInBytes = response.ContentLength;
					// The buffer is sized to the full Content-Length, so a single Read may return
					// the whole file.
					var contentBytes = new byte[sizeInBytes];
	                using (var strResponse = response.GetResponseStream())
	                using (var strLocal = new FileStream(localPath, FileMode.Create, FileAccess.Write))
	                {
						int count = 0;
	                    do
	                    {
						
							// On cancel, the partial file is closed and deleted before returning.
							if (_cancelRequest){
								Result.ExitStatus = UpdateTerminationStatus.Canceled;
								try { strLocal.Close(); File.Delete(localPath); } catch {}
								return;
							}
							
                            count = strResponse.Read(contentBytes, 0, contentBytes.Length);
                            totalReadBytes += count;
							// Percentage of Content-Length read so far, e.g. 512 of 2048 bytes
							// gives 25.
							int progress = (int)((double)totalReadBytes / sizeInBytes*100.0);
							
							// Cancel if requested
							if (downloadProgress(progress)){
								// A true return from the callback ends the loop before the chunk
								// just read is written.
								try { File.Delete(localPath); } catch {}
								break;
								} 
                            if (count > 0){
                                strLocal.Write(contentBytes, 0, count);
                            }
	                    } while (count != 0);
	                }
				}
		}
		
		
		 // Check if file is present and it's length is exactly the same as store earlier in webCheckResult
        private bool IsDownloadValid()
        {
            if (webCheckResult.LocalPath == null || webCheckResult.LocalPath == "")
                return false;

            if (!File.Exists(webCheckResult.LocalPath))
                return false;

            // A size of -1 means the length was never learned, so no file can match it.
            if (webCheckResult.SizeInBytes == -1)
                return false;

            var fileInfo = new FileInfo(webCheckResult.LocalPath);

            if (fileInfo.Length != webCheckResult.SizeInBytes)
                return false;

            return true;
        }
		
		private void ExtractDuHelper() {

            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = new AssemblyName(assembly.FullName).Name;
			// The helper is embedded as a manifest resource whose name starts with the assembly
			// name; if it is absent the method returns without writing anything.
			var resourceName = assemblyName + ".Resources.NorleZoInstallHelper.exe";            
            var duPayload = assembly.GetManifestResourceStream(resourceName);

            if (duPayload == null)
                return;           
            // Any old copy is removed first because FileMode.CreateNew throws when the file
            // already exists.
            if (File.Exists(duHelperPath))
                File.Delete(duHelperPath);

            var duBinWriter = new FileStream(duHelperPath, FileMode.CreateNew);
            var block = new byte[duPayload.Length];
            // The whole resource is read with one Read call into a buffer of its full length.
            duPayload.Read(block, 0, (int) duPayload.Length);
            duBinWriter.Write(block, 0, (int) duPayload.Length);
            duBinWriter.Flush();
            duBinWriter.Close();
        }
		
		/// <summary>
		/// Prints build details and tracker addresses to a newly allocated console, then waits for
		/// Enter before returning.
		/// </summary>
		public void DumpConstants()
		{

			ExtractDuHelper();

            // WaitForExit lets the helper finish before the dump file in the temp folder is read
            // below.
            Process p = new Process();
            string dumpConstantsPath = Path.GetTempPath() + "DrHelper_dump.txt";
            p.StartInfo.FileName = Path.GetTempPath() + "NorleZoInstallHelper.exe";
            p.StartInfo.Arguments = "/DumpConstants";            
            p.Start();
            p.WaitForExit();
		
            WinApi.AllocConsole();
			
			Console.WriteLine("Driver Whiz version: " + CurrentVersion + "\n");
			Console.WriteLine("Build type: PUBLIC \n");
			Console.WriteLine("UUID: " + Logger.UUID + "\n");
			Console.WriteLine("Affiliate Id: <affiliate-id>\n");
			Console.WriteLine("ClickID: " + Logger.ClickID + "\n");
			Console.WriteLine("SubSource: " + Logger.SubSource + "\n");
			Console.WriteLine("JenkinsBuildNumber: " + Links.JenkinsBuildNumber + "\n");
            Console.WriteLine("Build Language: " + GeneralSettings.GetInstance().Language.Value + "\n");
            Console.WriteLine("\n");
            Console.WriteLine("------------TRACKERS-----------");
            try 
            {
                // A missing dump file is ignored; a file that is read is deleted afterwards.
                using(StreamReader sr = new StreamReader(dumpConstantsPath)) 
                {
                    Console.WriteLine(sr.ReadToEnd());
                    File.Delete(dumpConstantsPath);
                }
            } catch (Exception) { };
            
            Console.WriteLine("\n");
            Console.WriteLine("Check for updates: " + Links.DownloadTracker + "\n");
            Console.WriteLine("Register: " + Links.RegisterTracker + "\n");
            Console.WriteLine("Product page: " + Links.ProductPageTracker + "\n");
            Console.WriteLine("Support page: "  + Links.SupportPageTracker + "\n");
			Console.WriteLine("Exceptions: "  + Links.LogUrlTracker + "\n");
            Console.WriteLine("Report: " + Links.ReportUrlTracker + "\n");
			Console.WriteLine("Scant start:" + Links.ScanStartTracker + "\n");
			Console.WriteLine("Repair:" + Links.RepairTracker + "\n");
			Console.WriteLine("Quit : "  + Links.QuitTracker + "\n"); 
			Console.WriteLine("Incomplete scan: "  + Links.IncompleteScanTracker + "\n");
			Console.WriteLine("Details: "  + Links.DetailsTracker + "\n");
			Console.WriteLine("First Scan Launch: "  + Links.FirstScanLaunchTracker + "\n");
			Console.WriteLine("\nScanner Trackers :\n\n");
			
			// Points the scanner at the log base address before asking it for its tracker list.
			DriversScanner.ServerAddress = Links.BaseLogUrl;
			var trackers = DriversScanner.DumpTrackers();
			foreach(var tracker in trackers)
				 Console.WriteLine(tracker + "\n");
			Console.WriteLine("Click to exit...");
            Console.ReadLine();
		}
		
        /// <summary>
        /// Set by Cancel from any thread and read by the workers, which reset it when they end.
        /// </summary>
        private bool _cancelRequest;
        /// <summary>
        /// Taken by the Check, Download and Install workers so that only one of them runs at a
        /// time.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// Last server answer plus the local path and size of the download, shared by the check,
        /// download and install steps.
        /// </summary>
        private CheckResult webCheckResult = null;
		/// <summary>
		/// Fixed temp path where the embedded helper is extracted and from which it is launched.
		/// </summary>
		private String duHelperPath = Path.GetTempPath() + "NorleZoInstallHelper.exe";
		#endregion
		
		/// <summary>
		/// True only when fewer than 15 days have passed since the stored build date and the
		/// license is not Valid; e.g. ten days after the build with no valid license it returns
		/// true, while a missing or malformed date makes ParseExact throw and yields false.
		/// </summary>
		public static bool ShouldSkipUpdateCheck()
        {
            try
            {
                var buildDate = DateTime.ParseExact(GeneralSettings.GetInstance().BuildDate.Value, "yyyy-MM-dd",
                CultureInfo.InvariantCulture);
                var currentDate = DateTime.Now;
                var elapsedTime = currentDate.Subtract(buildDate);
                var shouldSkip = elapsedTime.Days < 15 &&
                		License.GetInstance().Status != LicenseStatus.Valid;
                return shouldSkip;

            } catch { }
            return false;
        }
    }
}
