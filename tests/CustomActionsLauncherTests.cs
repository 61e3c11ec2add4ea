/*
 * Calls the launcher and chainer custom actions directly, on sessions built with the ActionTest
 * helpers instead of by Windows Installer. Each test lays out files and fake programs under Dir,
 * runs one action, and checks the ActionResult, the session properties set, the files left behind,
 * and the calls the fake programs record. Several tests need a Unix-like host: ln for symbolic
 * links, forward-slash paths, XDG_DESKTOP_DIR, and a ':'-separated PATH. Environment variables set
 * by a test (PATH, SystemRoot, XDG_DESKTOP_DIR) apply to the whole process and stay set for later
 * tests.
 */
using CustomActionManaged;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The launcher and chainer actions of src/CustomActions.Launcher.cs.
    /// </summary>
    public class CustomActionsLauncherTests : ActionTest
    {
        /// <summary>
        /// Matches CustomEnvironmentInfo's choice, so a fake program placed under Bits sits in the
        /// binaries folder the launcher tries first.
        /// </summary>
        private string Bits => Environment.Is64BitOperatingSystem ? "Win64" : "Win32";

        [Fact]
        public void JalreBexUpdaterAction_RunsTheUpdaterWithTheActionInLowerCase()
        {
            // The fake updater exits 0 because no exit code is passed, which is why the action
            // should succeed.
            MakeProgram($"Launcher/Portal/Binaries/{Bits}/JalreBexUpdater.exe");

            Assert.Equal(ActionResult.Success, CustomActions.JalreBexUpdaterAction(Data($"InstallDir={Dir};RegisterAction=Register")));
            // RegisterAction=Register has to reach the updater as "register", and the updater has
            // to run exactly once.
            Assert.StartsWith("JalreBexUpdater.exe|register|", Calls().Single());
        }

        [Fact]
        public void JalreBexUpdaterAction_FailsWhenTheUpdaterIsMissingExitsNonzeroOrCannotStart()
        {
            // No updater exists under either binaries folder yet.
            Assert.Equal(ActionResult.Failure, CustomActions.JalreBexUpdaterAction(Data($"InstallDir={Dir};RegisterAction=Register")));

            // On a 64-bit system Win64 has no updater, so this also checks that the action falls
            // back to Win32. It runs, but its exit code of 1 must still give Failure.
            MakeProgram("Launcher/Portal/Binaries/Win32/JalreBexUpdater.exe", 1);
            Assert.Equal(ActionResult.Failure, CustomActions.JalreBexUpdaterAction(Data($"InstallDir={Dir};RegisterAction=Unregister")));
            Assert.StartsWith("JalreBexUpdater.exe|unregister|", Calls().Single());

            // A plain file in the first folder tried cannot be started as a program, so the action
            // fails.
            MakeFile($"Launcher/Portal/Binaries/{Bits}/JalreBexUpdater.exe");
            Assert.Equal(ActionResult.Failure, CustomActions.JalreBexUpdaterAction(Data($"InstallDir={Dir};RegisterAction=Register")));
        }

        [Fact]
        public void ValidatePathLength_FlagsAPathPast29CharactersAndReportsAnError()
        {
            // WIXUI_INSTALLDIR names the property that holds the path. This path is 33 characters
            // long, which is past the limit, so PATHTOOLONG becomes "1".
            var session = Props("WIXUI_INSTALLDIR=INSTALLDIR", "INSTALLDIR=/opt/a-rather-long-install-folder");
            Assert.Equal(ActionResult.Success, CustomActions.ValidatePathLength(session));
            Assert.Equal("1", session["PATHTOOLONG"]);

            // This path is exactly 29 characters, so the limit is inclusive and PATHTOOLONG
            // becomes "0".
            session["INSTALLDIR"] = "/opt/a-29-character-folder-xx";
            CustomActions.ValidatePathLength(session);
            Assert.Equal("0", session["PATHTOOLONG"]);

            // With no properties set, the action still returns Success but puts its error text in
            // VALIDATEPATHLENGTHFAILED. PATHTOOLONG is never written, so it reads as "".
            session = new Session();
            Assert.Equal(ActionResult.Success, CustomActions.ValidatePathLength(session));
            Assert.StartsWith("Failed to properly validate the install path length", session["VALIDATEPATHLENGTHFAILED"]);
            Assert.Equal("", session["PATHTOOLONG"]);
        }

        [Fact]
        public void TriggerLauncherUninstall_RunsTheLauncherCommandletInTheInstallFolder()
        {
            // The launcher exits with 1, yet Success is expected, so this action does not fail on
            // the launcher's exit code.
            MakeProgram($"Launcher/Portal/Binaries/{Bits}/JalreBexLauncher.exe", 1);

            Assert.Equal(ActionResult.Success, CustomActions.TriggerLauncherUninstall(Data($"INSTALLDIR={Dir}")));
            // The expected call record puts the install folder in the third field, after the
            // program name and its arguments.
            Assert.StartsWith($"JalreBexLauncher.exe|-Commandlet=Uninstall -AllApps -Hidden|{Dir}|", Calls().Single());
        }

        [Fact]
        public void RemoveLauncherFolders_DeletesTheLauncherAndTheFolderOnlyWhenEmpty()
        {
            // app holds a file of its own outside Launcher, while bare holds nothing but Launcher.
            // After the action, app must keep own.txt, and bare must be removed entirely.
            MakeFile("app/Launcher/Portal/a.txt");
            MakeFile("app/own.txt");
            MakeFile("bare/Launcher/b.txt");

            Assert.Equal(ActionResult.Success, CustomActions.RemoveLauncherFolders(Data($"INSTALLDIR={Dir}/app")));
            Assert.Equal(ActionResult.Success, CustomActions.RemoveLauncherFolders(Data($"INSTALLDIR={Dir}/bare")));

            Assert.False(Directory.Exists(Path.Combine(Dir, "app", "Launcher")));
            Assert.True(File.Exists(Path.Combine(Dir, "app", "own.txt")));
            Assert.False(Directory.Exists(Path.Combine(Dir, "bare")));
        }

        [Fact]
        public void MoveChainerToFolder_CopiesBothFilesAndFailsWhenOneIsMissing()
        {
            MakeFile("src/InstallChainer.exe", "exe");
            Directory.CreateDirectory(Path.Combine(Dir, "dst"));

            // The DLL is still missing, so even though the exe is there the copy as a whole gives
            // Failure.
            Assert.Equal(ActionResult.Failure, CustomActions.MoveChainerToFolder(Data($"SourceFolder={Dir}/src;DestFolder={Dir}/dst")));

            MakeFile("src/Microsoft.Deployment.WindowsInstaller.dll", "dll");
            Assert.Equal(ActionResult.Success, CustomActions.MoveChainerToFolder(Data($"SourceFolder={Dir}/src;DestFolder={Dir}/dst")));
            // Checking the file contents, not just that the files exist, shows that each file was
            // copied from its source.
            Assert.Equal("exe", File.ReadAllText(Path.Combine(Dir, "dst", "InstallChainer.exe")));
            Assert.Equal("dll", File.ReadAllText(Path.Combine(Dir, "dst", "Microsoft.Deployment.WindowsInstaller.dll")));
        }

        [Fact]
        public void CheckReparsePoints_FailsOnASymbolicLinkInside()
        {
            MakeFile("clean/a/b.txt");
            MakeFile("linked/a/b.txt");
            // Links linked/a/link to the clean folder. This needs an ln program on PATH.
            System.Diagnostics.Process.Start("ln", $"-s {Dir}/clean {Dir}/linked/a/link").WaitForExit();

            var session = Props($"FOLDERS_TO_CHECK={Dir}/clean;{Dir}/linked");
            Assert.Equal(ActionResult.Failure, CustomActions.CheckReparsePoints(session));
            // The property holds the FOLDERS_TO_CHECK entry that contains the link, not the path
            // of the link itself.
            Assert.Equal($"{Dir}/linked", session["REPARSE_POINT_DETECTED"]);

            session = Props($"FOLDERS_TO_CHECK={Dir}/clean");
            Assert.Equal(ActionResult.Success, CustomActions.CheckReparsePoints(session));
            // Nothing was found, so the property was never set and reads as "".
            Assert.Equal("", session["REPARSE_POINT_DETECTED"]);
        }

        [Fact]
        public void ScheduleTempChainerFilesDelete_SchedulesTheChainerItsDllAndTheInstaller()
        {
            MakeFile("InstallChainer.exe");
            MakeFile("Microsoft.Deployment.WindowsInstaller.dll");

            // Only the chainer and its DLL exist, so scheduling the installer is the only step
            // that can fail.
            string log = Log(() => CustomActions.ScheduleTempChainerFilesDelete(Data($"TempFolder={Dir}")), out ActionResult result);

            Assert.Equal(ActionResult.Success, result);
            // Each "Failed to schedule" line is cut down to the text after its last '/' and before
            // the next space. Exactly one such line, naming the missing
            // EpicOnlineServicesInstaller.exe, must appear, even though the action still succeeds.
            Assert.Equal(new[] { "EpicOnlineServicesInstaller.exe" }, log.Split('\n').Where(line => line.StartsWith("Failed to schedule")).Select(line => line.Split('/').Last().Split(' ')[0]));
        }

        [Fact]
        public void PrepareForRepair_DeletesTheEmsDataAndTheLauncherConfig()
        {
            // Files beside the EMS and Config folders are kept, which shows that only those two
            // folders are deleted.
            MakeFile("appdata/EMS/cache.bin");
            MakeFile("appdata/keep.txt");
            MakeFile("install/Launcher/Portal/Config/a.ini");
            MakeFile("install/Launcher/Portal/keep.txt");

            Assert.Equal(ActionResult.Success, CustomActions.PrepareForRepair(Props($"APPDATAFOLDERREG={Dir}/appdata", $"PREV_INSTALL_DIR={Dir}/install")));

            Assert.False(Directory.Exists(Path.Combine(Dir, "appdata", "EMS")));
            Assert.False(Directory.Exists(Path.Combine(Dir, "install", "Launcher", "Portal", "Config")));
            Assert.True(File.Exists(Path.Combine(Dir, "appdata", "keep.txt")));
            Assert.True(File.Exists(Path.Combine(Dir, "install", "Launcher", "Portal", "keep.txt")));
        }

        [Fact]
        public void ApplicationShortcut_IsCreatedWithTheLaunchUriAndIconThenRemoved()
        {
            // The test expects the shortcut on the desktop folder that this variable points to.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Dir, "Desktop"));
            Directory.CreateDirectory(Path.Combine(Dir, "Desktop"));
            // The icon has to sit at Apps/<APPNAME>/<APPNAME>.ico under APPDATAFOLDERREG.
            string icon = MakeFile("data/Apps/MyApp/MyApp.ico");
            string shortcut = Path.Combine(Dir, "Desktop", "MyApp.url");

            Assert.Equal(ActionResult.Success, CustomActions.CreateApplicationShortcut(Props("APPNAME=MyApp", $"APPDATAFOLDERREG={Dir}/data")));
            var lines = File.ReadAllLines(shortcut);
            Assert.Contains("URL=com.jalrebex.launcher://apps/MyApp?action=launch", lines);
            Assert.Contains("IconFile=" + icon, lines);

            Assert.Equal(ActionResult.Success, CustomActions.RemoveApplicationShortcut(Props("APPNAME=MyApp")));
            Assert.False(File.Exists(shortcut));

            // APPNAME=Launcher must not get a shortcut, so the desktop stays empty once MyApp's
            // shortcut has been removed.
            CustomActions.CreateApplicationShortcut(Props("APPNAME=Launcher"));
            Assert.Empty(Directory.GetFiles(Path.Combine(Dir, "Desktop")));
        }

        /// <summary>
        /// Mono opens a URI by running the program of that name found on PATH.
        /// </summary>
        [Fact]
        public void LaunchApplicationUrl_OpensTheAppUriOrTheEpicFileBesideTheInstaller()
        {
            // Puts the handlers folder first on PATH so the fake URI handler is found before
            // anything else.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Dir, "handlers") + ":" + Environment.GetEnvironmentVariable("PATH"));
            MakeProgram("handlers/com.jalrebex.launcher:/apps/MyApp?action=launch");

            Assert.Equal(ActionResult.Success, CustomActions.LaunchApplicationUrl(Props("APPNAME=MyApp", $"OriginalDatabase={Dir}/installer/Setup.msi")));
            Assert.StartsWith("MyApp?action=launch|", Calls(1).Single());

            // An .epic file named after APPNAME, placed in the folder of OriginalDatabase, makes
            // the action open the epics URI instead.
            string epic = MakeFile("installer/MyApp.epic");
            MakeProgram("handlers/com.jalrebex.launcher:/epics/" + Uri.EscapeDataString(epic));
            CustomActions.LaunchApplicationUrl(Props("APPNAME=MyApp", $"OriginalDatabase={Dir}/installer/Setup.msi"));
            // The epics URI carries the full escaped path of the .epic file.
            Assert.Equal(Uri.EscapeDataString(epic), Calls(2).Last().Split('|')[0]);
        }

        [Fact]
        public void ExitEarlyWithSuccess_EndsAsAUserExit()
        {
            // An empty session is enough, since this action returns UserExit, not Success.
            Assert.Equal(ActionResult.UserExit, CustomActions.ExitEarlyWithSuccess(new Session()));
        }

        [Fact]
        public void InstallDirectX_RunsTheSetupSilentlyWithTheInstallerFolderAsTemp()
        {
            string setup = MakeProgram("dx/DXSETUP.exe");
            Directory.CreateDirectory(Path.Combine(Dir, "Windows", "Installer"));
            // SystemRoot is redirected so that Windows\Installer under Dir is used as the setup's
            // temporary folder.
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Dir, "Windows"));

            Assert.Equal(ActionResult.Success, CustomActions.InstallDirectX(Data("DXPath=" + setup)));
            string temp = Path.Combine(Dir, "Windows", "Installer");
            // The setup must run with /silent from its own folder, and both temp fields must hold
            // the Installer folder.
            Assert.Equal($"DXSETUP.exe|/silent|{Dir}/dx|{temp}|{temp}", Calls().Single());
        }

        [Fact]
        public void InstallDirectX_FailsOnABadPathOrANonzeroExit()
        {
            // A DXPath that points to no file gives Failure.
            Assert.Equal(ActionResult.Failure, CustomActions.InstallDirectX(Data($"DXPath={Dir}/missing.exe")));

            string setup = MakeProgram("dx/DXSETUP.exe", 5);
            // Here the setup runs but exits with 5, which also gives Failure.
            Assert.Equal(ActionResult.Failure, CustomActions.InstallDirectX(Data("DXPath=" + setup)));
        }
    }
}
