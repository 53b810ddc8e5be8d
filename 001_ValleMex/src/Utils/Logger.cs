/*
 * Builds telemetry records and sends them over HTTP on threads started for each report. The static
 * constructor reads the session identity (UUID, click id, sub-source) and the session time once,
 * and every record and query-string property reuses them. Report_Error and the install and custom
 * reports put a JSON payload into a GET query string through AsyncReport. Report sends its payload
 * as a form-encoded POST body through AsyncReportPost. Failures on the sending threads are raised
 * through NotifyLeadsExceptionEvent rather than returned to the caller, while SyncRequest blocks
 * and returns the response body.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using ValleMex.Scanner;
using ValleMex.Language;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ValleMex.UserSettings;
namespace ValleMex.Utils
{
    public static class Logger
    {
        /// <summary>
        /// Only the two thread senders set this as the User-Agent header; SyncRequest leaves the
        /// default.
        /// </summary>
        const string USER_AGENT = "NorleZoDW/4.1";

        /// <summary>
        /// Raised by Report_Error on the caller's thread after the send thread has been started,
        /// carrying the reported exception.
        /// </summary>
        public static event Action<Exception> NotifyExceptionEvent;
        /// <summary>
        /// Raised on the sending thread when a request fails, so handlers run off the UI thread.
        /// </summary>
        public static event Action<Exception> NotifyLeadsExceptionEvent;

        public static DateTime SessionTime { get; private set; }
        public static string UUID { get; private set; }
        public static string ClickID { get; private set; }
        public static string SubSource { get; private set; }
        /// <summary>
        /// Braces are stripped from UUID, language code "bp" is sent as "pt", and subSource is
        /// appended only when non-empty. Example: UUID "{AB-1}", ClickID "7", language "bp", empty
        /// SubSource gives "&amp;uuid=AB-1&amp;clkid=7&amp;bid_lang=pt". Values are not URL-escaped
        /// here.
        /// </summary>
        public static string UUIDAndClickIdWithParamName => $"&uuid={UUID.Replace("{", "").Replace("}", "")}&clkid={ClickID}&bid_lang={(GeneralSettings.GetInstance().Language.Value == "bp" ? "pt" : GeneralSettings.GetInstance().Language.Value)}{(SubSource.Length > 0 ? $"&subSource={SubSource}" : "")}";
        /// <summary>
        /// Same fragment as above, except that the language parameter is named lang instead of
        /// bid_lang.
        /// </summary>
        public static string UUIDAndClickIdWithParamNameForSupportAndProduct => $"&uuid={UUID.Replace("{", "").Replace("}", "")}&clkid={ClickID}&lang={(GeneralSettings.GetInstance().Language.Value == "bp" ? "pt" : GeneralSettings.GetInstance().Language.Value)}{(SubSource.Length > 0 ? $"&subSource={SubSource}" : "")}";
        /// <summary>
        /// Same fragment as UUIDAndClickIdWithParamName, but the UUID is sent under actdesc.
        /// </summary>
        public static string ActDescAndClickIdWithParamName => $"&actdesc={UUID.Replace("{", "").Replace("}", "")}&clkid={ClickID}&bid_lang={(GeneralSettings.GetInstance().Language.Value == "bp" ? "pt" : GeneralSettings.GetInstance().Language.Value)}{(SubSource.Length > 0 ? $"&subSource={SubSource}" : "")}";
        public static string ApplicationVersion => string.Format("{0} Build #{1}", Application.ProductVersion, Trackers.Links.JenkinsBuildNumber);

        static Logger()
        {
            // The setters are private and only assigned here, so these values stay fixed for the
            // life of the process.
            SessionTime = DateTime.Now;

            UUID = RegistryWorker.GetUID();
            ClickID = RegistryWorker.GetClickID();
            SubSource = RegistryWorker.GetSubSource();
        }

        /// <summary>
        /// Reports an exception with simple description and specific data
        /// </summary>
        /// <param name="exception">exception</param>
        /// <param name="source">The source file, method and parameters</param>
        /// <param name="specific_data">Specific data like language, options, etc...</param>
        public static void Report_Error(Exception exception, string source, object specific_data)
        {
            // Everything is inside the try, so reporting never throws back to the caller.
            try
            {
                if (exception == null)
                    return;
                // Thread aborts are not reported at all, and the event below is not raised for
                // them.
                if (exception.GetType() == typeof(ThreadAbortException))
                    return;

                // This changes Source on the caller's exception object, not on a copy.
                if (string.IsNullOrEmpty(exception.Source))
                    exception.Source = "None";
                if (source == null)
                    source = "";

                string specific = "Neutral";

                if (specific_data != null)
                    specific = specific_data.ToString();

                // Strings pick the string overload of RemoveInvalidCharactersFromJSON, where null
                // becomes "empty"; the exception itself picks the object overload, so its ToString
                // text is flattened onto one line. Colons in times become dots, e.g. "10:15:30"
                // becomes "10.15.30". The message is URL-escaped here and then escaped again with
                // the whole JSON.
                JObject json =
                    new JObject(
						new JProperty("log_type", "error"),
                        new JProperty("exception_source", RemoveInvalidCharactersFromJSON(exception.Source)),
                        new JProperty("result", ""),
                        new JProperty("error", RemoveInvalidCharactersFromJSON(source)),
                        new JProperty("app_version", RemoveInvalidCharactersFromJSON(ApplicationVersion)),
						new JProperty("session_time", RemoveInvalidCharactersFromJSON(SessionTime.ToString().Replace(":", "."))),
                        new JProperty("time_stamp", RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", "."))),
                        new JProperty("object_state", RemoveLineBreaksAndQuoteJSON(specific)),
                        new JProperty("exception_data", RemoveInvalidCharactersFromJSON(exception)),
                        new JProperty("exception_message", RemoveInvalidCharactersFromJSON(Uri.EscapeDataString(exception.Message))));


                // The tracker URL must already hold a query string, since "&log=" is appended
                // directly.
                string log_url = string.Format("{0}&log={1}", Trackers.Links.LogUrlTracker, Uri.EscapeDataString(json.ToString()));

                AsyncReport(log_url);

                // Handlers run without waiting for the send to finish.
                if (NotifyExceptionEvent != null)
                    NotifyExceptionEvent(exception);

                // The Exception overload only shows a dialog when the connectivity check in
                // Notifier fails.
                Notifier.DebugError(exception);
            }
            catch (Exception e)
            {
                // The string overload of DebugError shows a message box and then ends the process
                // with exit code 1.
                Notifier.DebugError(e.Message);
            }
        }

        public static void Report_Error(Exception exception, string source)
        {
            Report_Error(exception, source, null);
        }

        /// <summary>
        /// Report simple actions
        /// </summary>
        /// <param name="source">Source file, method and parameters</param>
        /// <param name="description">Description of the action</param>
        /// <param name="success">Succeed or not</param>
        /// <param name="specific_data">specific_data specific_data like scan options</param>
        /// <param name="infected_files">Infected files drivers id</param>
        public static void Report(string source, string description, bool success, object specific_data, object infected_files = null)
        {
            try
            {
                // Empty or null source and description are sent as "unknown".
                if (String.IsNullOrEmpty(source))
                    source = "unknown";
                if (String.IsNullOrEmpty(description))
                    description = "unknown";

                string successcontent = "success";

                if (!success)
                    successcontent = "failure";

                string specific = "Neutral";

                if (specific_data != null)
                    specific = specific_data.ToString();

                string infected_files_str = "Neutral";

                if (infected_files != null)
                    infected_files_str = infected_files.ToString();

                // Unlike Report_Error, result holds "success" or "failure", exception_data is
                // empty, and infected_files is added.
                JObject json =
                    new JObject(
						new JProperty("log_type", "simple"),
                        new JProperty("exception_source", RemoveInvalidCharactersFromJSON(source)),
                        new JProperty("result", successcontent),
                        new JProperty("error", RemoveInvalidCharactersFromJSON(description)),
                        new JProperty("app_version", RemoveInvalidCharactersFromJSON(ApplicationVersion)),
						new JProperty("session_time", RemoveInvalidCharactersFromJSON(SessionTime.ToString().Replace(":", "."))),
                        new JProperty("time_stamp", RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", "."))),
						new JProperty("object_state", RemoveLineBreaksAndQuoteJSON(specific)),
                        new JProperty("exception_data", ""),
                        new JProperty("infected_files", RemoveLineBreaksAndQuoteJSON(infected_files_str)));

                // The key is the target URL and the value is the form body "log=<escaped JSON>",
                // which _asyncReportPost writes as the POST body.
                KeyValuePair<string, string> data = new KeyValuePair<string, string>(Trackers.Links.LogUrlTracker, "log=" + Uri.EscapeDataString(json.ToString()));

                // Any failure while building the record is swallowed by the empty catch; failures
                // while sending surface through NotifyLeadsExceptionEvent instead.
                AsyncReportPost(data);
            }
            catch
            { }
        }

        public static void Report(string source, string description, bool success)
        {
            Report(source, description, success, null);
        }
        /// <summary>
        /// Logger when system install.
        /// </summary>
        /// <param name="log_type">type of log.</param>
        public static void Report_Install(string log_type)
        {
            try {
                // The JSON is assembled by hand: log_type is inserted without escaping, and
                // system_info is inserted unquoted, so SystemInfo.ChosenInfo must already be JSON
                // text.
                string json = "{" + string.Format("\"log_type\" : \"{0}\", \"app_version\" : \"{1}\", \"time_stamp\" : \"{2}\", \"system_info\" : {3} ", log_type, RemoveInvalidCharactersFromJSON(ApplicationVersion), RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", ".")), RemoveLineBreaksFromJSON(SystemInfo.ChosenInfo)) + "}";
                // Here the whole JSON is URL-escaped, as in Report_Custom.
                string report = string.Format("{0}&report={1}", Trackers.Links.ReportUrlTracker, Uri.EscapeDataString(json));

                AsyncReport(report);

                // Blocks the calling thread for five seconds after the send thread starts; the
                // request itself is not awaited.
                Thread.Sleep(5000);
            }
            catch (Exception e) {
                Report_Error(e, "Logger \nReport_Install");
            }
        }
        public static void ScanStart()
        {
            try
            {
                // Sends a GET to a fixed tracker URL with no payload; ScanEnd does the same with
                // the completion tracker.
                AsyncReport(Trackers.Links.ScanStartTracker);
            }
            catch (Exception e)
            {
                Report_Error(e, "Logger \nScanStart");
            }
        }
        public static void ScanEnd()
        {
            try
            {
                AsyncReport(Trackers.Links.ScanCompletedTracker);
            }
            catch (Exception e)
            {
                Report_Error(e, "Logger \nScanCompleted");
            }
        }
        /// <summary>
        /// Builds the same payload as Report_Install, but sends it to a tracker URL supplied by the
        /// caller and returns without the five-second wait.
        /// </summary>
        public static void Report_Custom(string log_type, string trackerUrl)
        {
            try {
                string json = "{" + string.Format("\"log_type\" : \"{0}\", \"app_version\" : \"{1}\", \"time_stamp\" : \"{2}\", \"system_info\" : {3} ", log_type, RemoveInvalidCharactersFromJSON(ApplicationVersion), RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", ".")), RemoveLineBreaksFromJSON(SystemInfo.ChosenInfo)) + "}";
                string report = string.Format("{0}&report={1}", trackerUrl, Uri.EscapeDataString(json));

                AsyncReport(report);
            }
            catch (Exception e) {
                Report_Error(e, "Logger \nReport_Custom");
            }
        }
        /// <summary>
        /// Logger requests from server.
        /// </summary>
        /// <param name="_url">request.</param>
        /// <returns></returns>
        public static string SyncRequest(object _url)
        {
            // Returns "" for an empty URL, a null response or any exception, so callers cannot
            // tell a failure from an empty body.
            string log_result = "";

            try
            {
                string url = _url as string;

                if (url == null || url == "")
                    return log_result;

                // Runs on the caller's thread and blocks until a response arrives or the default
                // request timeout expires.
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                if (httpWebResponse == null)
                    return log_result;

                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    log_result = streamReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Notifier.DebugError(e);
            }

            return log_result;
        }

        /// <summary>
        /// Asynchronous Logger Report
        /// </summary>
        /// <param name="url"></param>
        private static void AsyncReport(string url)
        {
            try
            {
                // Each report gets its own new thread, with no pooling or limit. New threads are
                // foreground by default, so pending reports can keep the process alive until they
                // finish.
                Thread request_thread = new Thread(_asyncReport);
                request_thread.Start(url);
            }
            catch (Exception e)
            {
                Notifier.DebugError(e);
            }
        }

        /// <summary>
        /// Asynchronous Logger Report -> see http://www.asp.net/web-api/overview/advanced/calling-a-web-api-from-a-net-client
        /// </summary>
        /// <param name="data"></param>
        private static void AsyncReportPost(object data)
        {
            try
            {
                Thread request_thread = new Thread(_asyncReportPost);
                request_thread.Start(data);
            }
            catch (Exception e)
            {
                Notifier.DebugError(e);
            }
        }

        /// <summary>
        /// Asynchronous Logger Request
        /// </summary>
        /// <param name="_url"></param>
        private static void _asyncReport(object _url)
        {
            try
            {
                string url = _url as string;

                if (url == null || url == "")
                    return;

                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                httpWebRequest.UserAgent = USER_AGENT;

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                if (httpWebResponse == null)
                    return;

                // The body is read to the end and discarded; the using block disposes the reader
                // and its response stream.
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    streamReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // GetResponse throws WebException for error status codes too, so those failures
                // also reach these handlers.
                if (NotifyLeadsExceptionEvent != null)
                    NotifyLeadsExceptionEvent(e);
            }
        }

        /// <summary>
        /// Asynchronous Logger Request -> see http://www.asp.net/web-api/overview/advanced/calling-a-web-api-from-a-net-client
        /// </summary>
        /// <param name="_data"></param>
        private static void _asyncReportPost(object _data)
        {
            try
            {
                // Unboxing cast: anything other than KeyValuePair<string, string> throws
                // InvalidCastException, which the catch below handles.
                KeyValuePair<string, string> kv = (KeyValuePair<string, string>)_data;

                string url = kv.Key;

                if (url == null || url == "")
                    return;

                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.Method = "POST";
                // The value was URL-escaped, so its UTF-8 bytes are plain ASCII.
                byte[] message = System.Text.Encoding.UTF8.GetBytes(kv.Value);

                httpWebRequest.UserAgent = USER_AGENT;

                // The body must be fully written and the stream closed before GetResponse is
                // called.
                Stream postData = httpWebRequest.GetRequestStream();
                postData.Write(message, 0, message.Length);
                postData.Close();

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                if (httpWebResponse == null)
                    return;

                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    streamReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                if (NotifyLeadsExceptionEvent != null)
                    NotifyLeadsExceptionEvent(e);
            }
        }

        static string RemoveInvalidCharactersFromJSON(object data)
        {
            // Null gives "", unlike the string overload, which gives "empty". Otherwise double
            // quotes and CR/LF are removed and backslashes are doubled, e.g. a"b\c becomes ab\\c.
            if (data == null)
                return "";

            return data.ToString().Replace("\"", "").Replace("\n", "").Replace("\r", "").Replace(@"\", @"\\");
        }

        static string RemoveLineBreaksAndQuoteJSON(object data)
        {
            if (data == null)
                return "";

            // Quotes are kept here. A value is wrapped in quotes unless it starts with { or " and
            // ends with } or ". Example: mode=full becomes "mode=full", while {"a":1} is left
            // unchanged.
            string json = data.ToString().Replace("\n", "").Replace("\r", "").Replace(@"\", @"\\").Trim();

            if (String.IsNullOrEmpty(json))
                return "";

            if (json[0] != '{' && json[0] != '"')
                json = '"' + json;

            if (json[json.Length - 1] != '}' && json[json.Length - 1] != '"')
                json = json + '"';

            return json;
        }

        static string RemoveLineBreaksFromJSON(object data)
        {
            if (data == null)
                return "";

            // Quotes are kept so that JSON text can be embedded as-is in the hand-built payloads
            // of Report_Install and Report_Custom.
            return data.ToString().Replace("\n", "").Replace("\r", "").Replace(@"\", @"\\");
        }

        /// <summary>
        /// Convert string to Json Properties.
        /// </summary>
        /// <param name="text">content</param>
        /// <returns></returns>
        static string RemoveInvalidCharactersFromJSON(string text)
        {
            // The compiler picks this overload for arguments typed as string; the object overload
            // handles every other type.
            if (text == null)
                return "empty";

            return text.Replace("\"", "").Replace("\n", "").Replace("\r", "").Replace(@"\", @"\\");
        }
    }
}
