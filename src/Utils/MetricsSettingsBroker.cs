/*
 * Reports two privacy choices as one JSON response. One is the welcome-screen choice stored in the
 * logged-on user's registry hive; the other is the device choice that Windows setup records in
 * userchoices.xml. Each becomes Enabled, Disabled or NotSet, and NotSet covers any missing or
 * unrecognised value. The second setup checkbox is trusted only when the SHA-256 hash of its label
 * appears in the cloud setting TelemetryLabelHash.
 */
using GenericTelemetryAddin.PayloadTypes.Vantage.Telemetry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;

namespace GenericTelemetryAddin.Utils
{
    public class MetricsSettingsBroker
    {
        private const string CheckBox3ValueXPath = @"/oobe/oemdata/checkbox3/value";
        private const string CheckBox2ValueXPath = @"/oobe/oemdata/checkbox2/value";
        private const string CheckBox2DescXPath = @"/oobe/oemdata/checkbox2/label";

        private static string UserChoiceXmlPath => Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OOBE", "Info"), "userchoices.xml");

        /// <summary>
        /// An exception while building or serialising gives ErrorCode -1 with no payload.
        /// GetDeviceMetricsSettings catches its own failures, so problems with the setup file show
        /// up as NotSet instead.
        /// </summary>
        public Response GetMetricsSettings()
        {
            try
            {
                MetricsSettingsGetResponse metricsSettings = new MetricsSettingsGetResponse
                {
                    FreMetricsSettings = GetFreMetricsSettings(),
                    DeviceMetricsSettings = GetDeviceMetricsSettings(),
                };

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = metricsSettings.ToJson(),
                    Type = ResponseType.SuccessReply
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurs while GetMetricsSettings. ErrMsg: " + ex.Message);
            }

            return new Response
            {
                ErrorCode = -1,
                ErrorDesc = "Failed to get metrics settings",
            };
        }

        #region Private methods

        /// <summary>
        /// Returns the inner text of the first node matching the XPath. It returns null when the
        /// document, path or node is missing, or when the XPath is invalid.
        /// </summary>
        private static string GetXmlValue(XmlDocument doc, string xpath)
        {
            if (doc == null || string.IsNullOrEmpty(xpath))
            {
                return null;
            }

            try
            {
                var node = doc.SelectSingleNode(xpath);
                return node?.InnerText;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while GetXmlValue. XPATH: " + xpath + ". ErrMsg: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Accepts only "true" or "false" in any letter case; null, empty or any other text means
        /// the checkbox was not set.
        /// </summary>
        private static bool IsSettingsConfigured(string settingsValue)
        {
            return "true".Equals(settingsValue, StringComparison.OrdinalIgnoreCase) ||
                "false".Equals(settingsValue, StringComparison.OrdinalIgnoreCase);
        }

        private MetricsSettings GetDeviceMetricsSettings()
        {
            MetricsSettings metricsSettings = MetricsSettings.NotSet;

            try
            {
                var doc = new XmlDocument();
                doc.Load(UserChoiceXmlPath);

                string metricsSettingString = string.Empty;

                string checkBox3ValueString = GetXmlValue(doc, CheckBox3ValueXPath);
                string checkBox2ValueString = GetXmlValue(doc, CheckBox2ValueXPath);
                // Checkbox 3 wins whenever it holds true or false. Checkbox 2 is looked at only
                // when checkbox 3 is unset.
                if (IsSettingsConfigured(checkBox3ValueString))
                {
                    metricsSettingString = checkBox3ValueString;
                }
                else if (IsSettingsConfigured(checkBox2ValueString))
                {
                    string checkBox2DescString = GetXmlValue(doc, CheckBox2DescXPath);
                    string checkBox2DescHash = GetSha256Hash(checkBox2DescString);
                    // A missing TelemetryLabelHash key throws here and, like a missing XML file,
                    // ends in the catch with NotSet.
                    string telemetryLabelHash = AddinEnvironment.CloudSettings["TelemetryLabelHash"];
                    // The setting can list several hashes separated by spaces, and a match with
                    // any of them, ignoring case, accepts the checkbox 2 value. An empty label is
                    // always rejected.
                    if (!string.IsNullOrEmpty(checkBox2DescString) &&
                        !string.IsNullOrEmpty(telemetryLabelHash) &&
                        telemetryLabelHash.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).Any(x =>
                            x.Trim().Equals(checkBox2DescHash, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        metricsSettingString = checkBox2ValueString;
                    }
                }

                // The initial empty string matches no case, so when no checkbox is accepted the
                // result stays NotSet.
                switch (metricsSettingString?.ToLowerInvariant())
                {
                    case "true":
                        metricsSettings = MetricsSettings.Enabled;
                        break;
                    case "false":
                        metricsSettings = MetricsSettings.Disabled;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while GetDeviceMetricsSettings. ErrMsg: " + ex.Message);
            }

            return metricsSettings;
        }

        private MetricsSettings GetFreMetricsSettings()
        {
            MetricsSettings metricsSettings = MetricsSettings.NotSet;

            var rh = new RegistryHelper();
            var currentUserId = Helper.GetLogonUserId();

            // Reads under HKEY_USERS with the SID from GetLogonUserId instead of through
            // HKEY_CURRENT_USER.
            string subKey = @"HKEY_USERS\" + currentUserId + @"\Software\Evritra\VantageService";
            string value = rh.QueryValue(subKey, "EvritraWelcomeMetrics");

            // Matching ignores case, and a missing value or any other text leaves NotSet.
            switch (value?.ToLowerInvariant())
            {
                case "true":
                    metricsSettings = MetricsSettings.Enabled;
                    break;
                case "false":
                    metricsSettings = MetricsSettings.Disabled;
                    break;
                default:
                    break;
            }

            return metricsSettings;
        }

        /// <summary>
        /// Gives the hash as 64 lowercase hex characters, two per byte from the x2 format. Null or
        /// empty input, or a hashing error, gives an empty string.
        /// </summary>
        private string GetSha256Hash(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                byte[] hashValue = SHA256.Create().ComputeHash(bytes);

                StringBuilder hexString = new StringBuilder();
                foreach (var b in hashValue)
                {
                    hexString.Append(b.ToString("x2"));
                }

                return hexString.ToString();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetSha256Hash. ErrMsg: " + ex.Message);
            }

            return string.Empty;
        }

        #endregion
    }
}
