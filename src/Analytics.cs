/*
 * Builds one-line JSON analytics event strings from installer and system properties held on an
 * AnalyticsPayload object. Each of the four templates holds ##Name## tokens. Each
 * Get...PayloadString method first strips the template's indentation and line breaks with
 * GetCompactedJsonString. It then replaces each token with the matching property, run through
 * JsonEscape. Every property starts as "N/A", so a payload can be built before all values are set.
 * ActionStartTemplate opens with a SessionStart event and ActionEndTemplate closes with
 * SessionEnd, while the upgrade pair carry only the action events.
 */
namespace CustomActionManaged
{
    public class AnalyticsPayload
    {
        /// <summary>
        /// The V key is filled from the Version property, not ProductVersion. IslandOverride, Src,
        /// Pl and V come from the auto-properties that the constructor defaults.
        /// </summary>
        public const string ActionStartTemplate =
        "{\r\n" +
        "    \"Events\":\r\n" +
        "    [\r\n" +
        "        {\r\n" +
        "            \"EventName\":\"SessionStart\"\r\n" +
        "        },\r\n" +
        "        {\r\n" +
        "            \"EventName\":\"ActionStart\",\r\n" +
        "            \"InstallerName\":\"##InstallerName##\",\r\n" +
        "            \"ProductCode\":\"##ProductCode##\",\r\n" +
        "            \"PackageCode\":\"##PackageCode##\",\r\n" +
        "            \"ProductVersion\":\"##ProductVersion##\",\r\n" +
        "            \"LanguageID\":\"##LanguageID##\",\r\n" +
        "            \"SystemLanguageID\":\"##SystemLanguageID##\",\r\n" +
        "            \"VersionMsi\":\"##VersionMsi##\",\r\n" +
        "            \"VersionNT\":\"##VersionNT##\",\r\n" +
        "            \"WindowsBuild\":\"##WindowsBuild##\",\r\n" +
        "            \"ServicePackLevel\":\"##ServicePackLevel##\",\r\n" +
        "            \"ServicePackLevelMinor\":\"##ServicePackLevelMinor##\",\r\n" +
        "            \"MsiRunningElevated\":\"##MsiRunningElevated##\",\r\n" +
        "            \"Action\":\"##Action##\",\r\n" +
        "            \"IslandOverride\":\"##IslandOverride##\",\r\n" +
        "            \"Src\":\"##Src##\",\r\n" +
        "            \"Pl\":\"##Pl##\",\r\n" +
        "            \"V\":\"##Version##\"\r\n" +
        "        }\r\n" +
        "    ]\r\n" +
        "}";

        /// <summary>
        /// Filled by GetActionEndAnalyticsPayloadString. ActionComplete comes first and a bare
        /// SessionEnd event closes the list, mirroring the SessionStart that opens
        /// ActionStartTemplate.
        /// </summary>
        public const string ActionEndTemplate =
        "{\r\n" +
        "    \"Events\":\r\n" +
        "    [\r\n" +
        "        {\r\n" +
        "            \"EventName\":\"ActionComplete\",\r\n" +
        "            \"ProductCode\":\"##ProductCode##\",\r\n" +
        "            \"PackageCode\":\"##PackageCode##\",\r\n" +
        "            \"ProductVersion\":\"##ProductVersion##\",\r\n" +
        "            \"Action\":\"##Action##\",\r\n" +
        "            \"IslandOverride\":\"##IslandOverride##\",\r\n" +
        "            \"Src\":\"##Src##\",\r\n" +
        "            \"Pl\":\"##Pl##\",\r\n" +
        "            \"V\":\"##Version##\"\r\n" +
        "        },\r\n" +
        "        {\r\n" +
        "            \"EventName\":\"SessionEnd\"\r\n" +
        "        }\r\n" +
        "    ]\r\n" +
        "}";

        /// <summary>
        /// Has no session event and none of the system fields of ActionStartTemplate, but adds
        /// UpgradingProductCode. Filled by GetActionUpgradeStartAnalyticsPayloadString.
        /// </summary>
        public const string ActionUpgradeStartTemplate =
        "{\r\n" +
        "    \"Events\":\r\n" +
        "    [\r\n" +
        "        {\r\n" +
        "            \"EventName\":\"ActionStart\",\r\n" +
        "            \"InstallerName\":\"##InstallerName##\",\r\n" +
        "            \"ProductCode\":\"##ProductCode##\",\r\n" +
        "            \"PackageCode\":\"##PackageCode##\",\r\n" +
        "            \"ProductVersion\":\"##ProductVersion##\",\r\n" +
        "            \"UpgradingProductCode\":\"##UpgradingProductCode##\",\r\n" +
        "            \"Action\":\"##Action##\"\r\n" +
        "        }\r\n" +
        "    ]\r\n" +
        "}";

        /// <summary>
        /// Same fields as ActionUpgradeStartTemplate minus InstallerName, under the ActionComplete
        /// event name. Filled by GetActionUpgradeEndAnalyticsPayloadString.
        /// </summary>
        public const string ActionUpgradeEndTemplate =
        "{\r\n" +
        "    \"Events\":\r\n" +
        "    [\r\n" +
        "        {\r\n" +
        "            \"EventName\":\"ActionComplete\",\r\n" +
        "            \"ProductCode\":\"##ProductCode##\",\r\n" +
        "            \"PackageCode\":\"##PackageCode##\",\r\n" +
        "            \"ProductVersion\":\"##ProductVersion##\",\r\n" +
        "            \"UpgradingProductCode\":\"##UpgradingProductCode##\",\r\n" +
        "            \"Action\":\"##Action##\"\r\n" +
        "        }\r\n" +
        "    ]\r\n" +
        "}";

        /// <summary>
        /// The auto-properties have no initializer, so the constructor gives them the same "N/A"
        /// default the backing fields below use. This way every token gets a non-empty value when a
        /// property is never set.
        /// </summary>
        public AnalyticsPayload()
        {
            IslandOverride = "N/A";
            Src = "N/A";
            Pl = "N/A";
            Version = "N/A";
        }

        private string languageID = "N/A";
        public string LanguageID
        {
            get { return languageID; }
            set { languageID = value; }
        }

        private string systemLanguageID = "N/A";
        public string SystemLanguageID
        {
            get { return systemLanguageID; }
            set { systemLanguageID = value; }
        }

        private string installerName = "N/A";
        public string InstallerName
        {
            get { return installerName; }
            set { installerName = value; }
        }

        private string productCode = "N/A";
        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }

        private string packageCode = "N/A";
        public string PackageCode
        {
            get { return packageCode; }
            set { packageCode = value; }
        }
        
        private string productVersion = "N/A";
        public string ProductVersion
        {
            get { return productVersion; }
            // Appends a dot and GeneratedProjectDefines.Changelist to whatever is assigned, so
            // setting "5.0" stores "5.0." followed by that value. Reading the property and
            // assigning it back appends the suffix a second time, while the "N/A" default is never
            // suffixed.
            set { productVersion = string.Format("{0}.{1}", value, CustomActionManaged.GeneratedProjectDefines.Changelist); }
        }

        private string versionMsi = "N/A";
        public string VersionMsi
        {
            get { return versionMsi; }
            set { versionMsi = value; }
        }

        private string versionNT = "N/A";
        public string VersionNT
        {
            get { return versionNT; }
            set { versionNT = value; }
        }

        private string windowsBuild = "N/A";
        public string WindowsBuild
        {
            get { return windowsBuild; }
            set { windowsBuild = value; }
        }

        private string servicePackLevel = "N/A";
        public string ServicePackLevel
        {
            get { return servicePackLevel; }
            set { servicePackLevel = value; }
        }

        private string servicePackLevelMinor = "N/A";
        public string ServicePackLevelMinor
        {
            get { return servicePackLevelMinor; }
            set { servicePackLevelMinor = value; }
        }

        private string msiRunningElevated = "N/A";
        public string MsiRunningElevated
        {
            get { return msiRunningElevated; }
            set
            {
                // Only the exact string "1" maps to "true"; "0", null, empty or any other value
                // becomes "false", and a never-set property keeps "N/A". Because the stored value
                // is always one of these three plain strings, GetActionStartAnalyticsPayloadString
                // inserts it without JsonEscape.
                if (value == "1")
                    msiRunningElevated = "true";
                else
                    msiRunningElevated = "false";
            }
        }

        private string upgradingProductCode = "N/A";
        public string UpgradingProductCode
        {
            get { return upgradingProductCode; }
            set { upgradingProductCode = value; }
        }
        
        private string upgradeFound = "N/A";
        public string UpgradeFound
        {
            get { return upgradeFound; }
            set { upgradeFound = value; }
        }

        private string action = "N/A";
        public string Action
        {
            get { return action; }
            set { action = value; }
        }

        public string IslandOverride { get; set; }

        public string Src { get; set; }

        public string Pl { get; set; }

        public string Version { get; set; }

        private static string JsonEscape(string Value)
        {
            System.Text.StringBuilder Escaped = new System.Text.StringBuilder();
            foreach (char c in Value ?? "")
                Escaped.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? string.Format("\\u{0:x4}", (int)c) : c.ToString());
            return Escaped.ToString();
        }

        /// <summary>
        /// Deletes every run of four spaces and every CRLF pair, which flattens the indented
        /// templates onto one line: the line "    \"Events\":\r\n" becomes "\"Events\":". It works
        /// on raw text, so four consecutive spaces inside a literal would also vanish. The payload
        /// methods call it on the template before substitution, so property values keep their
        /// spacing.
        /// </summary>
        public string GetCompactedJsonString(string JsonString)
        {
            string JsonData = JsonString.Replace("    ", "");
            JsonData = JsonData.Replace("\r\n", "");
            return JsonData;
        }

        /// <summary>
        /// string.Replace swaps every occurrence of a token. The ## on both sides keeps tokens from
        /// matching inside one another: ##Version## is not found in ##ProductVersion## or
        /// ##VersionMsi##, and ##ServicePackLevel## is not found in ##ServicePackLevelMinor##. As a
        /// result, the order of these replacements does not change how the template's own tokens
        /// are filled.
        /// </summary>
        public string GetActionStartAnalyticsPayloadString()
        {
            string JsonData = GetCompactedJsonString(ActionStartTemplate);
            JsonData = JsonData.Replace("##LanguageID##", JsonEscape(LanguageID));
            JsonData = JsonData.Replace("##SystemLanguageID##", JsonEscape(SystemLanguageID));
            JsonData = JsonData.Replace("##InstallerName##", JsonEscape(InstallerName));
            JsonData = JsonData.Replace("##ProductCode##", JsonEscape(ProductCode));
            JsonData = JsonData.Replace("##PackageCode##", JsonEscape(PackageCode));
            JsonData = JsonData.Replace("##ProductVersion##", JsonEscape(ProductVersion));
            JsonData = JsonData.Replace("##VersionMsi##", JsonEscape(VersionMsi));
            JsonData = JsonData.Replace("##VersionNT##", JsonEscape(VersionNT));
            JsonData = JsonData.Replace("##WindowsBuild##", JsonEscape(WindowsBuild));
            JsonData = JsonData.Replace("##ServicePackLevel##", JsonEscape(ServicePackLevel));
            JsonData = JsonData.Replace("##ServicePackLevelMinor##", JsonEscape(ServicePackLevelMinor));
            JsonData = JsonData.Replace("##MsiRunningElevated##", MsiRunningElevated);
            JsonData = JsonData.Replace("##Action##", JsonEscape(Action));
            JsonData = JsonData.Replace("##IslandOverride##", JsonEscape(IslandOverride));
            JsonData = JsonData.Replace("##Src##", JsonEscape(Src));
            JsonData = JsonData.Replace("##Pl##", JsonEscape(Pl));
            JsonData = JsonData.Replace("##Version##", JsonEscape(Version));
            return JsonData;
        }

        /// <summary>
        /// Fills only the tokens ActionEndTemplate contains. Calling it on the same object used for
        /// the start payload yields the same ProductCode, PackageCode, ProductVersion and Action
        /// values in both events.
        /// </summary>
        public string GetActionEndAnalyticsPayloadString()
        {
            string JsonData = GetCompactedJsonString(ActionEndTemplate);
            JsonData = JsonData.Replace("##ProductCode##", JsonEscape(ProductCode));
            JsonData = JsonData.Replace("##PackageCode##", JsonEscape(PackageCode));
            JsonData = JsonData.Replace("##ProductVersion##", JsonEscape(ProductVersion));
            JsonData = JsonData.Replace("##Action##", JsonEscape(Action));
            JsonData = JsonData.Replace("##IslandOverride##", JsonEscape(IslandOverride));
            JsonData = JsonData.Replace("##Src##", JsonEscape(Src));
            JsonData = JsonData.Replace("##Pl##", JsonEscape(Pl));
            JsonData = JsonData.Replace("##Version##", JsonEscape(Version));
            return JsonData;
        }

        public string GetActionUpgradeStartAnalyticsPayloadString()
        {
            string JsonData = GetCompactedJsonString(ActionUpgradeStartTemplate);
            JsonData = JsonData.Replace("##InstallerName##", JsonEscape(InstallerName));
            JsonData = JsonData.Replace("##ProductCode##", JsonEscape(ProductCode));
            JsonData = JsonData.Replace("##PackageCode##", JsonEscape(PackageCode));
            JsonData = JsonData.Replace("##ProductVersion##", JsonEscape(ProductVersion));
            JsonData = JsonData.Replace("##UpgradingProductCode##", JsonEscape(UpgradingProductCode));
            JsonData = JsonData.Replace("##Action##", JsonEscape(Action));
            return JsonData;
        }

        public string GetActionUpgradeEndAnalyticsPayloadString()
        {
            string JsonData = GetCompactedJsonString(ActionUpgradeEndTemplate);
            JsonData = JsonData.Replace("##ProductCode##", JsonEscape(ProductCode));
            JsonData = JsonData.Replace("##PackageCode##", JsonEscape(PackageCode));
            JsonData = JsonData.Replace("##ProductVersion##", JsonEscape(ProductVersion));
            JsonData = JsonData.Replace("##UpgradingProductCode##", JsonEscape(UpgradingProductCode));
            JsonData = JsonData.Replace("##Action##", JsonEscape(Action));
            return JsonData;
        }
    }
}
