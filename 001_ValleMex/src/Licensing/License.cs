using System;
using System.Threading;
using Newtonsoft.Json;
using ValleMex.Settings;
using ValleMex.Trackers;
using ValleMex.UserSettings;
using ValleMex.Utils;

namespace ValleMex.Licensing
{
    /// <summary>
    /// The licence of this copy. Only the maker's server decides: Validate sends the key there and
    /// takes its ValidationResponse. A key is stored (settings.xml, LicenseInformation/LicenseKey)
    /// only when the server accepts it. No answer or a refusal leaves the status Invalid.
    /// </summary>
    public class License : ILicense
    {
        private static License _this;
        private readonly object _mutex = new object();

        /// <summary>
        /// The stored key.
        /// </summary>
        public readonly PersistentValue _key = GeneralSettings.GetInstance().RegistrationKey;

        public string Value { get { return _key.Value; } }
        public LicenseStatus Status { get; private set; }
        public DateTime ExpirationDate { get; private set; }
        public LicenseType Type { get; private set; }
        public string DiffInMin { get; private set; }

        public event Action<bool> ValidateComplete;

        /// <summary>
        /// The server's validation address.
        /// </summary>
        public static string ValidationUrl
        {
            get { return Links.BaseLogUrl + "/license/validate"; }
        }

        private License()
        {
            Status = LicenseStatus.Invalid;
            Type = LicenseType.Unknown;
            ExpirationDate = DateTime.MinValue;
            DiffInMin = "0";
        }

        public static License GetInstance()
        {
            if (_this == null)
                _this = new License();
            return _this;
        }

        public void Validate(string license, bool async = true, Action<bool> OnValidateComplete = null)
        {
            if (async)
            {
                var thread = new Thread(() => DoValidate(license, OnValidateComplete)) { IsBackground = true };
                thread.Start();
            }
            else
            {
                DoValidate(license, OnValidateComplete);
            }
        }

        /// <summary>
        /// Valid means accepted and not expired. Listeners hear the result after the state is set.
        /// </summary>
        private void DoValidate(string license, Action<bool> onValidateComplete)
        {
            bool isValid = false;
            lock (_mutex)
            {
                ValidationResponse? response = null;
                if (!string.IsNullOrEmpty(license))
                {
                    string postData = "key=" + Uri.EscapeDataString(license.Trim()) + "&uuid=" + Uri.EscapeDataString(Logger.UUID ?? "");
                    var client = new RestClient(ValidationUrl, HttpVerb.POST, postData) { ContentType = "application/x-www-form-urlencoded" };
                    string answer = client.MakeRequest();
                    try
                    {
                        if (!string.IsNullOrEmpty(answer))
                            response = JsonConvert.DeserializeObject<ValidationResponse>(answer);
                    }
                    catch (JsonException)
                    {
                        // Not an answer of the server: the key stays unconfirmed.
                    }
                }

                if (response.HasValue && response.Value.Valid)
                {
                    LicenseType type;
                    Status = response.Value.Expired ? LicenseStatus.Expired : LicenseStatus.Valid;
                    Type = Enum.TryParse(response.Value.Type, true, out type) ? type : LicenseType.Unknown;
                    ExpirationDate = response.Value.ExpireDate;
                    DiffInMin = response.Value.diffInMin ?? "0";
                    _key.Value = license.Trim();
                    isValid = Status == LicenseStatus.Valid;
                }
                else
                {
                    Status = LicenseStatus.Invalid;
                }
            }

            if (onValidateComplete != null)
                onValidateComplete(isValid);
            if (ValidateComplete != null)
                ValidateComplete(isValid);
        }
    }
}
