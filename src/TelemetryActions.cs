/*
 * Exposes four installer custom actions that each post one analytics event: start, end, upgrade
 * start and upgrade end. Each action resolves a session GUID shared through the
 * TELEMETRY_SESSION_ID property and builds an AnalyticsPayload from installer session properties
 * and the registered package name. It then picks the matching payload string and sends it through
 * a TelemetryProvider tagged with the product version. Send failures are only logged and every
 * action returns Success, so telemetry never fails the installation. Property reads and writes
 * catch and log their errors, falling back to empty strings.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CustomActionManaged
{
    public static class TelemetryActions
    {
        /// <summary>
        /// Win32 MSI call that copies a product's registered property into valueBuf; len holds the
        /// buffer size in characters on input and is updated by the call, and a return of 0 means
        /// success.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property,
            [Out] StringBuilder valueBuf, ref int len);

        [CustomAction]
        public static ActionResult TelemetrySendStart(Session session)
        {
            Guid InGUID = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendStart custom action. Session ID: " + InGUID.ToString());

            AnalyticsPayload Payload = GetAnalyticsPayload(session);
            string Data = Payload.GetActionStartAnalyticsPayloadString();

            string ErrorInfo;
            // The object initializer sets AppVersion after the constructor runs, replacing the
            // default, so the URI and user agent carry ProductVersion; empty Data makes SendPost
            // fail without sending a request.
            if (!new TelemetryProvider(InGUID) { AppVersion = Payload.ProductVersion }.SendPost(Data, out ErrorInfo))
                session.Log(ErrorInfo);
            else
                session.Log("Sent Telemetry data.");

            // Returns Success even when the post failed, so analytics problems never stop the
            // install.
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult TelemetrySendEnd(Session session)
        {
            Guid InGUID = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendEnd action. Session ID: " + InGUID.ToString());

            AnalyticsPayload Payload = GetAnalyticsPayload(session);
            string Data = Payload.GetActionEndAnalyticsPayloadString();

            string ErrorInfo;
            if (!new TelemetryProvider(InGUID) { AppVersion = Payload.ProductVersion }.SendPost(Data, out ErrorInfo))
                session.Log(ErrorInfo);
            else
                session.Log("Sent Telemetry data.");

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult TelemetrySendUpgradeStart(Session session)
        {
            Guid InGUID = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendUpgradeStart custom action. Session ID: " + InGUID.ToString());

            AnalyticsPayload Payload = GetAnalyticsPayload(session);
            string Data = Payload.GetActionUpgradeStartAnalyticsPayloadString();

            string ErrorInfo;
            if (!new TelemetryProvider(InGUID) { AppVersion = Payload.ProductVersion }.SendPost(Data, out ErrorInfo))
                session.Log(ErrorInfo);
            else
                session.Log("Sent Telemetry data.");

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult TelemetrySendUpgradeEnd(Session session)
        {
            Guid InGUID = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendUpgradeEnd custom action. Session ID: " + InGUID.ToString());

            AnalyticsPayload Payload = GetAnalyticsPayload(session);
            string Data = Payload.GetActionUpgradeEndAnalyticsPayloadString();

            string ErrorInfo;
            if (!new TelemetryProvider(InGUID) { AppVersion = Payload.ProductVersion }.SendPost(Data, out ErrorInfo))
                session.Log(ErrorInfo);
            else
                session.Log("Sent Telemetry data.");

            return ActionResult.Success;
        }

        /// <summary>
        /// Reuses the GUID stored in TELEMETRY_SESSION_ID when it parses, otherwise makes a new
        /// one; a missing value or malformed text such as abc both yield a fresh GUID. Writing it
        /// back lets later actions in the same session report under the same ID, as long as the
        /// property write succeeds.
        /// </summary>
        private static Guid GetUniqueSessionId(Session session)
        {
            Guid InGUID;
            string InGUIDString = GetSessionProperty(session, "TELEMETRY_SESSION_ID");
            try
            {
                if (!string.IsNullOrEmpty(InGUIDString))
                {
                    InGUID = new Guid(InGUIDString);
                }
                else
                {
                    InGUID = TelemetryProvider.GetNewGuid();
                }
            }
            catch
            {
                // new Guid throws on malformed text, which lands here instead of failing the
                // action.
                InGUID = TelemetryProvider.GetNewGuid();
            }

            SetSessionProperty(session, "TELEMETRY_SESSION_ID", InGUID.ToString());
            return InGUID;
        }

        /// <summary>
        /// Returns the property value, or an empty string when reading it throws, so no property
        /// lookup ever raises an exception to its caller.
        /// </summary>
        private static string GetSessionProperty(Session session, string PropertyName)
        {
            string Value = string.Empty;
            try
            {
                Value = session[PropertyName];
            }
            catch (Exception e)
            {
                Value = string.Empty;
                session.Log("Failed to get session property {0}: {1}", PropertyName, e.Message);
            }
            return Value;
        }

        /// <summary>
        /// Write errors are logged and ignored, so GetUniqueSessionId still returns its GUID even
        /// when it cannot store it.
        /// </summary>
        private static void SetSessionProperty(Session session, string PropertyName, string Value)
        {
            try
            {
                session[PropertyName] = Value;
            }
            catch (Exception e)
            {
                session.Log("Failed to set session property {0}: {1}", PropertyName, e.Message);
            }
        }

        /// <summary>
        /// Fills the payload field by field, each read guarded so that a failing lookup leaves that
        /// field unset or empty instead of aborting the event.
        /// </summary>
        private static AnalyticsPayload GetAnalyticsPayload(Session session)
        {
            AnalyticsPayload Payload = new AnalyticsPayload();

            try
            {
                Payload.LanguageID = session.Language.ToString();
            }
            catch (Exception e)
            {
                session.Log("Failed to get session language: {0}", e.Message);
            }

            string Database = GetSessionProperty(session, "OriginalDatabase");
            try
            {
                if (!string.IsNullOrEmpty(Database))
                {
                    // The default installer name is the file name of the original database path,
                    // so C:\Temp\setup.msi gives setup.msi.
                    string Installer = Path.GetFileName(Database);

                    // Prefer the package name registered for the product over the database file name
                    string ProductCode = GetSessionProperty(session, "ProductCode");
                    // The buffer starts at 100 characters; any nonzero return, including a package
                    // name too long for the buffer, keeps the database file name.
                    int Capacity = 100;
                    StringBuilder Result = new StringBuilder(Capacity);
                    if (MsiGetProductInfo(ProductCode, "PackageName", Result, ref Capacity) == 0)
                    {
                        Installer = Result.ToString();
                    }

                    Payload.InstallerName = Installer;
                }
            }
            catch (Exception e)
            {
                session.Log("Failed to get installer name: {0}", e.Message);
            }

            Payload.MsiRunningElevated =    GetSessionProperty(session, "MsiRunningElevated");
            Payload.ProductCode =           GetSessionProperty(session, "ProductCode");
            Payload.PackageCode =           GetSessionProperty(session, "PackageCode");
            Payload.ProductVersion =        GetSessionProperty(session, "ProductVersion");
            Payload.ServicePackLevel =      GetSessionProperty(session, "ServicePackLevel");
            Payload.ServicePackLevelMinor = GetSessionProperty(session, "ServicePackLevelMinor");
            Payload.SystemLanguageID =      GetSessionProperty(session, "SystemLanguageID");
            Payload.VersionMsi =            GetSessionProperty(session, "VersionMsi");
            Payload.VersionNT =             GetSessionProperty(session, "VersionNT");
            Payload.WindowsBuild =          GetSessionProperty(session, "WindowsBuild");

            Payload.Action =                GetSessionProperty(session, "ACTION");
            Payload.UpgradingProductCode =  GetSessionProperty(session, "UPGRADINGPRODUCTCODE");
            Payload.UpgradeFound =          GetSessionProperty(session, "UPGRADEFOUND");

            string SkipInstallation = GetSessionProperty(session, "SkipInstallation");
            string RemoveAction = GetSessionProperty(session, "REMOVE");

            // Action precedence is: an upgrading product code or found upgrade first, then
            // REMOVE=ALL, then SkipInstallation=true, otherwise the raw ACTION value stays. So
            // REMOVE=ALL together with UPGRADINGPRODUCTCODE reports UPGRADE, while REMOVE=ALL
            // alone reports UNINSTALL.
            if (!string.IsNullOrEmpty(Payload.UpgradingProductCode) || !string.IsNullOrEmpty(Payload.UpgradeFound))
            {
                Payload.Action = "UPGRADE";
            }
            else if (RemoveAction == "ALL")
            {
                Payload.Action = "UNINSTALL";
            }
            else if (SkipInstallation == "true")
            {
                Payload.Action = "SKIPPED";
            }

            return Payload;
        }
    }
}
