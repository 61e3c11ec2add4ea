/*
 * Drives the telemetry actions of CustomActions and TelemetryActions, and
 * TelemetryProvider.SendPost, against a local server fixture whose address is placed in
 * TELEMETRY_API_SERVER. Each request is read back with NextPost as an array: element 0 holds the
 * query parts such as SessionID and AppVersion, and element 1 holds the JSON body. Sessions are
 * built from an installer file name in OriginalDatabase plus fixed product properties. That lets
 * the tests trace how the name becomes InstallerName and the direct-linking fields. A second class
 * checks how SetStartupCmdlineArgs turns the same kind of file name into launch arguments and a
 * registry value.
 */
using CustomActionManaged;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The telemetry actions of both classes, the installer file name rules and SendPost, against
    /// stubs/TelemetryServer.
    /// </summary>
    public class TelemetryTests : ActionTest, IClassFixture<TelemetryServerFixture>
    {
        /// <summary>
        /// One fixture instance is shared by all tests of this class through IClassFixture.
        /// </summary>
        private readonly TelemetryServerFixture server;

        public TelemetryTests(TelemetryServerFixture server)
        {
            this.server = server;
            // Set in the constructor, which runs once per test, so a test that points the variable
            // elsewhere does not affect the next test.
            Environment.SetEnvironmentVariable("TELEMETRY_API_SERVER", server.Prefix);
        }

        private static Session Installer(string fileName, params string[] properties)
        {
            // Every session gets ProductCode {PC}, ProductVersion 1.2 and language 1033, followed
            // by any extra properties.
            return Props(new[] { $"OriginalDatabase=/downloads/{fileName}", "ProductCode={PC}", "ProductVersion=1.2", "ProductLanguage=1033" }.Concat(properties).ToArray());
        }

        private string[] Send(Func<Session, ActionResult> action, Session session)
        {
            // Each send must succeed before its request is taken from the server.
            Assert.Equal(ActionResult.Success, action(session));
            return server.NextPost();
        }

        [Fact]
        public void CustomActionsTelemetry_PostsEachEventUnderOneSessionId()
        {
            var session = Installer("EpicInstaller-1.0-MyGame-ARGS-123456789012-web-pc-7.msi", "UPGRADINGPRODUCTCODE={OLD}");

            var start = Send(CustomActions.TelemetrySendStart, session);
            // TelemetrySendStart stores the session ID in the session, and the later sends reuse
            // it.
            string sessionId = session["TELEMETRY_SESSION_ID"];
            var end = Send(CustomActions.TelemetrySendEnd, session);
            var upgradeStart = Send(CustomActions.TelemetrySendUpgradeStart, session);
            var upgradeEnd = Send(CustomActions.TelemetrySendUpgradeEnd, session);

            Assert.Contains("\"EventName\":\"ActionStart\",\"InstallerName\":\"EpicInstaller-1.0-MyGame-ARGS-123456789012-web-pc-7.msi\",\"ProductCode\":\"{PC}\"", start[1]);
            Assert.Contains("\"LanguageID\":\"1033\"", start[1]);
            // From ARGS-123456789012-web-pc-7, the twelve digits are grouped in fours as
            // 1234-5678-9012, followed by Src web, Pl pc and V 7.
            Assert.Contains("\"IslandOverride\":\"1234-5678-9012\",\"Src\":\"web\",\"Pl\":\"pc\",\"V\":\"7\"", start[1]);
            Assert.Contains("\"EventName\":\"ActionComplete\"", end[1]);
            Assert.Contains("\"EventName\":\"SessionEnd\"", end[1]);
            Assert.Contains("\"UpgradingProductCode\":\"{OLD}\",\"Action\":\"UPGRADE\"", upgradeStart[1]);
            Assert.Contains("\"EventName\":\"ActionComplete\"", upgradeEnd[1]);
            Assert.DoesNotContain("SessionEnd", upgradeEnd[1]);
            foreach (var post in new[] { start, end, upgradeStart, upgradeEnd })
            {
                // The ID is sent upper-cased inside URL-encoded braces, %7B and %7D.
                Assert.Contains("SessionID=%7B" + sessionId.ToUpper() + "%7D", post[0]);
                // ProductVersion 1.2 is sent padded as 1.2.000000.
                Assert.Contains("AppVersion=1.2.000000", post[0]);
            }
            // The start send also leaves a MachineId value under HKEY_CURRENT_USER.
            Assert.NotNull(Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalreBex\Unreal Engine\Identifiers", "MachineId", null));
        }

        [Fact]
        public void TelemetryActions_PostsEachEventWithTheDatabaseFileName()
        {
            var session = Installer("EpicInstaller-1.0.msi", "ACTION=INSTALL");

            var start = Send(TelemetryActions.TelemetrySendStart, session);
            var end = Send(TelemetryActions.TelemetrySendEnd, session);
            var upgradeStart = Send(TelemetryActions.TelemetrySendUpgradeStart, session);
            var upgradeEnd = Send(TelemetryActions.TelemetrySendUpgradeEnd, session);

            Assert.Contains("\"EventName\":\"ActionStart\",\"InstallerName\":\"EpicInstaller-1.0.msi\"", start[1]);
            Assert.Contains("\"Action\":\"INSTALL\"", start[1]);
            Assert.Contains("\"EventName\":\"ActionComplete\"", end[1]);
            Assert.Contains("\"EventName\":\"SessionEnd\"", end[1]);
            // With no upgrading product code, the field is sent as an empty string.
            Assert.Contains("\"UpgradingProductCode\":\"\"", upgradeStart[1]);
            Assert.DoesNotContain("SessionEnd", upgradeEnd[1]);
            Assert.All(new[] { end, upgradeStart, upgradeEnd }, post => Assert.Contains("%7B" + session["TELEMETRY_SESSION_ID"].ToUpper() + "%7D", post[0]));
        }

        /// <summary>
        /// Precedence: an upgrade code (UPGRADINGPRODUCTCODE or UPGRADEFOUND), then REMOVE=ALL,
        /// then SkipInstallation, then ACTION.
        /// </summary>
        [Theory]
        [InlineData("UPGRADINGPRODUCTCODE={OLD}|REMOVE=ALL", "UPGRADE")]
        [InlineData("UPGRADEFOUND={OLD}", "UPGRADE")]
        [InlineData("REMOVE=ALL|SkipInstallation=true", "UNINSTALL")]
        [InlineData("SkipInstallation=true", "SKIPPED")]
        public void TelemetryActions_ReportsTheActionByPrecedence(string properties, string action)
        {
            var post = Send(TelemetryActions.TelemetrySendStart, Installer("setup.msi", properties.Split('|').Concat(new[] { "ACTION=INSTALL" }).ToArray()));

            Assert.Contains($"\"Action\":\"{action}\"", post[1]);
        }

        /// <summary>
        /// CustomActions reports UPGRADE only for UPGRADINGPRODUCTCODE and UNINSTALL for
        /// REMOVE=ALL; otherwise it reports ACTION, ignoring UPGRADEFOUND and SkipInstallation.
        /// </summary>
        [Theory]
        [InlineData("UPGRADINGPRODUCTCODE={OLD}|REMOVE=ALL", "UPGRADE")]
        [InlineData("REMOVE=ALL", "UNINSTALL")]
        [InlineData("SkipInstallation=true|UPGRADEFOUND={OLD}", "INSTALL")]
        public void CustomActionsTelemetry_ReportsUpgradeAndUninstallOnly(string properties, string action)
        {
            var post = Send(CustomActions.TelemetrySendStart, Installer("setup.msi", properties.Split('|').Concat(new[] { "ACTION=INSTALL" }).ToArray()));

            Assert.Contains($"\"Action\":\"{action}\"", post[1]);
        }

        /// <summary>
        /// Rows show that the launcher prefix and a lower-case prefix are accepted, and that an
        /// island value is grouped only when it is twelve digits. They also show that " (2)" is
        /// dropped before the Src field is read, that empty fields become N/A, and that an extra
        /// field or another prefix yields N/A.
        /// </summary>
        [Theory]
        [InlineData("JalreBexLauncherInstaller-1.0-ARGS-1234.msi", "\"IslandOverride\":\"1234\",\"Src\":\"N/A\"")]
        [InlineData("epicinstaller-1.0-ARGS-12345678901a.msi", "\"IslandOverride\":\"12345678901a\"")]
        [InlineData("EpicInstaller-1.0-ARGS--web (2).msi", "\"IslandOverride\":\"N/A\",\"Src\":\"web\"")]
        [InlineData("EpicInstaller-1.0-ARGS--.msi", "\"IslandOverride\":\"N/A\",\"Src\":\"N/A\"")]
        [InlineData("EpicInstaller-1.0-ARGS-123456789012-a-b-c-d.msi", "\"IslandOverride\":\"N/A\",\"Src\":\"N/A\"")]
        [InlineData("OtherInstaller-1.0-ARGS-123456789012.msi", "\"IslandOverride\":\"N/A\"")]
        public void InstallerFileName_GivesTheDirectLinkingFields(string fileName, string fields)
        {
            var post = Send(CustomActions.TelemetrySendStart, Installer(fileName));

            Assert.Contains(fields, post[1]);
        }

        [Fact]
        public void SendPost_ReportsMissingDataARefusalAndNoServer()
        {
            Assert.False(new TelemetryProvider(Guid.NewGuid()).SendPost("", out string error));
            Assert.Equal("Failed to send analytics event: No data provided", error);

            // A body without an Events array is refused, and the error quotes the status code, its
            // description and the response text.
            Assert.False(new TelemetryProvider(Guid.NewGuid()).SendPost("{\"Other\":1}", out error));
            // Drains the refused request so it is not returned by a later NextPost.
            server.NextPost();
            Assert.Equal("Failed to send analytics event. Code = BadRequest. Desc = Bad Request. Response = Body has no Events array.", error);

            // FreePort gives an address where no server listens, so the error carries no status
            // code.
            Environment.SetEnvironmentVariable("TELEMETRY_API_SERVER", "http://127.0.0.1:" + TelemetryServerFixture.FreePort() + "/");
            Assert.False(new TelemetryProvider(Guid.NewGuid()).SendPost("{\"Events\":[]}", out error));
            Assert.StartsWith("Failed to send analytics event: ", error);
            Assert.DoesNotContain("Code =", error);
        }
    }

    /// <summary>
    /// SetStartupCmdlineArgs: the product id and UTM of the installer file name.
    /// </summary>
    public class StartupCmdlineArgsTests : ActionTest
    {
        /// <summary>
        /// 32 hexadecimal characters, mixing lower and upper case.
        /// </summary>
        private const string Utm = "0123456789abcdef0123456789ABCDEF";

        [Fact]
        public void SetStartupCmdlineArgs_SetsTheLaunchArgsAndStoresTheDirectLinkingArgs()
        {
            var session = Props($"OriginalDatabase=/downloads/EpicInstaller-1.0-MyGame-{Utm}-ARGS-123456789012-web.msi");

            Assert.Equal(ActionResult.Success, CustomActions.SetStartupCmdlineArgs(session));
            // MyGame becomes the launcher URI, and the UTM segment becomes -UTM=<value>.
            Assert.Equal("com.jalrebex.launcher://MyGame -UTM=" + Utm, session["LAUNCH_CMDLINE_ARGS"]);
            // Everything from ARGS onward is stored as DirectLinkingArgs under HKEY_CURRENT_USER.
            Assert.Equal("ARGS-123456789012-web", Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalreBex\JalreBexLauncher", "DirectLinkingArgs", null));
        }

        /// <summary>
        /// Rows show that " (3)" is dropped and that a UTM alone gives only -UTM. A 32-character
        /// segment with the non-hex 'g' is ignored, and a missing product or another prefix gives
        /// an empty string.
        /// </summary>
        [Theory]
        [InlineData("JalreBexLauncherInstaller-1.0-MyGame (3).msi", "com.jalrebex.launcher://MyGame")]
        [InlineData("EpicInstaller-1.0-" + Utm + ".msi", "-UTM=" + Utm)]
        [InlineData("EpicInstaller-1.0-MyGame-0123456789abcdef0123456789abcdeg.msi", "com.jalrebex.launcher://MyGame")]
        [InlineData("EpicInstaller-1.0.msi", "")]
        [InlineData("Setup-1.0-MyGame.msi", "")]
        public void SetStartupCmdlineArgs_FollowsTheFileNameRules(string fileName, string args)
        {
            var session = Props("OriginalDatabase=/downloads/" + fileName);

            CustomActions.SetStartupCmdlineArgs(session);

            Assert.Equal(args, session["LAUNCH_CMDLINE_ARGS"]);
            // None of these names has an ARGS segment, so no DirectLinkingArgs value is written.
            Assert.Null(Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalreBex\JalreBexLauncher", "DirectLinkingArgs", null));
        }
    }
}
