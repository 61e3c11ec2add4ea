using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using CustomActionManaged;
using System.Linq;

namespace CustomActionManaged
{
    public static partial class CustomActions
    {
        /// <summary>
        /// Suffix separating the installer filename from the components of direct linking
        /// </summary>
        private const string DirectLinkingDataSeparator = "-ARGS";

        /// <summary>
        /// Moves or renames a file. With DelayUntilReboot and a null lpNewFileName
        /// the file is deleted on the next restart.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(
            string lpExistingFileName,
            string lpNewFileName,
            MoveFileFlags dwFlags);

        /// <summary>
        /// Bit flags that can be OR-combined and are passed straight to MoveFileEx, so their values
        /// must match the Win32 flag values; only DelayUntilReboot is used in this file.
        /// </summary>
        [Flags]
        internal enum MoveFileFlags
        {
            /// <summary>
            /// No flag
            /// </summary>
            None = 0,
            /// <summary>
            /// If a file named the same as the value of lpNewFileName already exists,
            /// the function overwrites the current contents of lpNewFileName
            /// with the contents of lpExistingFileName.
            /// </summary>
            ReplaceExisting = 1,
            /// <summary>
            /// Lets a move to another volume be carried out as a copy followed by a delete.
            /// </summary>
            CopyAllowed = 2,
            /// <summary>
            /// The move or deletion is not performed until the system is restarted.
            /// </summary>
            DelayUntilReboot = 4,
            /// <summary>
            /// The function does not return until the file is actually moved on the disk.
            /// </summary>
            WriteThrough = 8,
            /// <summary>
            /// This flag and FailIfNotTrackable are not referenced by any method in this file.
            /// </summary>
            CreateHardlink = 16,
            FailIfNotTrackable = 32
        }

        /// <summary>
        /// Reads one key from CustomActionData and turns any exception into a logged empty string,
        /// so callers test the result with IsNullOrEmpty instead of catching; an empty value and a
        /// failed read look the same to them.
        /// </summary>
        private static string GetCustomActionData(Session SessionData, string PropertyName)
        {
            string result = string.Empty;
            try
            { 
                result = SessionData.CustomActionData[PropertyName];
            }
            catch (Exception e)
            {
                result = string.Empty;
                SessionData.Log("Failed to get custom action data {0}: {1}", PropertyName, e.Message);
            }
            return result;
        }

        /// <summary>
        /// Writes a session property and only logs a failure, so the caller carries on and cannot
        /// tell whether the write happened.
        /// </summary>
        private static void SetSessionProperty(Session session, string PropertyName, string Value)
        {
            try
            {
                session[PropertyName] = Value;
            }
            catch(Exception e)
            {
                session.Log("Failed to set session property {0}: {1}", PropertyName, e.Message);
            }
        }

        /// <summary>
        /// Builds InstallDir\Launcher\Portal\Binaries\Win64 (or Win32)\binary; for example, "C:\X"
        /// with b64BitFolder true and the default name gives
        /// "C:\X\Launcher\Portal\Binaries\Win64\JalreBexLauncher.exe".
        /// </summary>
        private static string GenerateLauncherPath(string LauncherInstallDir, bool b64BitFolder, string OptionalBinaryName = "JalreBexLauncher.exe")
        {
            // The subpath is relative, so combining it with the install directory nests it rather
            // than replacing it.
            string binaryDestination = Path.Combine("Launcher\\Portal\\Binaries", b64BitFolder ? "Win64" : "Win32");
            string destinationWithInstallDir = Path.Combine(LauncherInstallDir, binaryDestination);
            return Path.Combine(destinationWithInstallDir, OptionalBinaryName);
        }

        /// <summary>
        /// Runs the updater with the RegisterAction mode as its only argument and waits for it. It
        /// returns Failure when the mode or install directory is empty, when no updater binary is
        /// found in either folder, when starting it throws, or when it exits with a nonzero code.
        /// </summary>
        [CustomAction]
        public static ActionResult JalreBexUpdaterAction(Session session)
        {
            bool executionSuccessful = true;

            string InstallDir = GetCustomActionData(session, "InstallDir");
            string Mode = GetCustomActionData(session, "RegisterAction");
            session.Log("Attempting to run updater with {0} action. InstallDir: {1}", Mode, InstallDir);

            // The mode is checked first, so with an empty mode no path is probed at all.
            if (!String.IsNullOrEmpty(Mode))
            {
                bool b64BitOS = CustomEnvironmentInfo.Is64BitOperatingSystem;

                if (!String.IsNullOrEmpty(InstallDir))
                {
                    string launcherFullPath = GenerateLauncherPath(InstallDir, b64BitOS, "JalreBexUpdater.exe");

                    bool fileExists = true;
                    // On a 64-bit OS a missing Win64 binary is retried in the Win32 folder; on a
                    // 32-bit OS the Win32 path was the one already tried, so there is no second
                    // attempt.
                    if (!File.Exists(launcherFullPath))
                    {
                        session.Log("Could not find updater executable at {0}", launcherFullPath);

                        // Try the other variant for 64/32 bit
                        if(b64BitOS)
                        {
                            launcherFullPath = GenerateLauncherPath(InstallDir, false, "JalreBexUpdater.exe");
                            if(!File.Exists(launcherFullPath))
                            {
                                session.Log("Could not find updater executable at fallback path {0}", launcherFullPath);
                                fileExists = false;
                            }
                        }
                        else
                        {
                            fileExists = false;
                        }
                    }

                    if (fileExists)
                    {
                        session.Log("Updater executable found. Path: {0}", launcherFullPath);

                        try
                        {
                            // The mode is lowercased before it is passed, so a mode of "ABC"
                            // reaches the updater as "abc".
                            ProcessStartInfo launcherProcess = new ProcessStartInfo(launcherFullPath, Mode.ToLower());

                            // The loop polls in 100 ms steps with no timeout, so the custom action
                            // blocks for as long as the updater runs.
                            using (Process p = Process.Start(launcherProcess))
                            {
                                while (!p.HasExited)
                                {
                                    p.WaitForExit(100);
                                }

                                session.Log("Updater exited with code: {0}", p.ExitCode);
                                // A nonzero exit code only marks failure; the code itself goes to
                                // the log and nowhere else.
                                if (p.ExitCode != 0)
                                {
                                    executionSuccessful = false;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            session.Log("Failed run updater: {0}", e.Message);
                            executionSuccessful = false;
                        }
                    }
                    else
                    {
                        executionSuccessful = false;
                    }
                }
                else
                {
                    session.Log("Could not find launcher installed directory.");
                    executionSuccessful = false;
                }
            }
            else
            {
                session.Log("Could not determine the action to run for the updater.");
                executionSuccessful = false;
            }

            // Every failure path above only sets the flag, so the summary log line and the Failure
            // result come from this single place.
            if(!executionSuccessful)
            {
                session.Log("Failed to properly run updater.");
                return ActionResult.Failure;
            }

            session.Log("Successfully ran updater.");
            return ActionResult.Success;
        }

        // If the installation path is longer than 29 characters we set a property so the UI can warn the user a restart
        // will be required in order to be able to uninstall the launcher later
        [CustomAction]
        public static ActionResult ValidatePathLength(Session session)
        {
            try
            {
                // WIXUI_INSTALLDIR holds the name of the directory property, not a path, so the
                // path takes a second lookup; for example, if it holds "INSTALLFOLDER", the path
                // is read from session["INSTALLFOLDER"].
                string InstallPathProperty = session["WIXUI_INSTALLDIR"];
                string CurrentInstallPath = session[InstallPathProperty];

                int InstallPathSize = CurrentInstallPath.Length;

                // 237 - 208 evaluates to 29, so a 29-character path sets PATHTOOLONG to "0" and a
                // 30-character path sets it to "1".
                if (InstallPathSize > (237 - 208))
                {
                    session["PATHTOOLONG"] = "1";
                }
                else
                {
                    session["PATHTOOLONG"] = "0";
                }
            }
            catch (Exception e)
            {
                // On an exception PATHTOOLONG is not written and keeps any earlier value; the
                // error text goes into a separate property and the action still succeeds.
                session["VALIDATEPATHLENGTHFAILED"] = string.Format("Failed to properly validate the install path length: {0}", e.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Finds the launcher binary with the same Win64-then-Win32 fallback as the updater action
        /// and runs its uninstall commandlet for all apps, hidden, waiting until it exits. Missing
        /// directory, missing binary, start errors and nonzero exit codes are only logged.
        /// </summary>
        [CustomAction]
        public static ActionResult TriggerLauncherUninstall(Session session)
        {
            bool executionSuccessful = true;

            session.Log("Attempting to trigger launcher uninstall commandlet.");

            string LauncherInstallDir = GetCustomActionData(session, "INSTALLDIR");
            bool b64BitOS = CustomEnvironmentInfo.Is64BitOperatingSystem;

            if (!String.IsNullOrEmpty(LauncherInstallDir))
            {
                session.Log("Found existing launcher install folder {0}", LauncherInstallDir);

                string launcherFullPath = GenerateLauncherPath(LauncherInstallDir, b64BitOS);

                bool fileExists = true;
                if (!File.Exists(launcherFullPath))
                {
                    session.Log("Could not find launcher at {0}", launcherFullPath);

                    if(b64BitOS)
                    {
                        // !b64BitOS is false inside this branch, so this probes the Win32 folder.
                        launcherFullPath = GenerateLauncherPath(LauncherInstallDir, !b64BitOS);
                        if(!File.Exists(launcherFullPath))
                        {
                            session.Log("Could not find launcher at {0}", launcherFullPath);
                            fileExists = false;
                        }
                    }
                    else
                    {
                        fileExists = false;
                    }
                    
                }

                if (fileExists)
                {
                    session.Log("Launhcer found {0}", launcherFullPath);

                    try
                    {
                        ProcessStartInfo launcherProcess = new ProcessStartInfo(launcherFullPath, "-Commandlet=Uninstall -AllApps -Hidden");
                        launcherProcess.WorkingDirectory = LauncherInstallDir; //Sets the working directory so when elevated it doesn't try to launch outside of the install folder.

                        using (Process p = Process.Start(launcherProcess))
                        {
                            while (!p.HasExited)
                            {
                                p.WaitForExit(100);
                            }

                            // Unlike the updater action, the exit code is logged only when it is
                            // nonzero.
                            if (p.ExitCode != 0)
                            {
                                session.Log("Launcher commandlet exited with code: {0}", p.ExitCode);
                                executionSuccessful = false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        session.Log("Failed run commandlet: {0}", e.Message);
                        executionSuccessful = false;
                    }
                }
                else
                {
                    executionSuccessful = false;
                }
            }
            else
            {
                session.Log("Could not find launcher installed directory.");
                executionSuccessful = false;
            }

            if (!executionSuccessful)
            {
                session.Log("Failed to properly run launcher uninstall commandlet.");
            }
            else
            {
                session.Log("Successfully ran launcher uninstall commandlet.");
            }

            return ActionResult.Success; //Always return success
        }

        /// <summary>
        /// Removes the launcher installation tree in his own folder
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveLauncherFolders(Session session)
        {
            bool executionSuccessful = true;

            session.Log("Attempting to remove launcher folders.");

            // Only the Launcher subfolder is deleted recursively; the install directory itself
            // goes only if nothing else is left in it.
            string InstallDir = GetCustomActionData(session, "INSTALLDIR");
            if (!String.IsNullOrEmpty(InstallDir))
            {
                string LauncherFolderPath = Path.Combine(InstallDir, "Launcher");

                // The static session is assigned before the delete helpers run, so they work
                // against this action's session; keep the assignment ahead of those calls.
                InternalUtils.CustomActionSession = session;
                // Only this recursive delete decides the logged outcome; the action returns
                // Success either way.
                executionSuccessful = InternalUtils.SafeDeleteDirectory(LauncherFolderPath, true);

                // Doesn't affect the execution result. If it's not empty it means the user did not choose that folder for installation
                bool deletedRootFolder = InternalUtils.SafeDeleteEmptyDirectory(InstallDir, true);
                if (!deletedRootFolder)
                {
                    session.Log("Did not delete root install directory because it was not empty.");
                }
            }
            else
            {
                session.Log("Could not find launcher installed directory.");
                executionSuccessful = false;
            }

            if (!executionSuccessful)
            {
                session.Log("Failed to properly delete launcher folders.");
            }
            else
            {
                session.Log("Successfully deleted launcher folders.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Copies the chainer executable and its installer library from SourceFolder to DestFolder,
        /// overwriting existing copies. It stops at the first failed copy with Failure, so the
        /// first file may already be in place when the second fails.
        /// </summary>
        [CustomAction]
        public static ActionResult MoveChainerToFolder(Session session)
        {
            session.Log("Preparing to copy chainer files");

            // Replace switch from project setup
            string SourceDirectory = GetCustomActionData(session, "SourceFolder").Replace('/','\\');
            string DestinationDirectory = GetCustomActionData(session, "DestFolder").Replace('/', '\\');

            session.Log("Copying chainer files from directory {0} to directory: {1}", SourceDirectory, DestinationDirectory);

            // Build source path for exe and dll
            string ExePath = System.IO.Path.Combine(SourceDirectory, "InstallChainer.exe");
            string DLLPath = System.IO.Path.Combine(SourceDirectory, "Microsoft.Deployment.WindowsInstaller.dll");

            // Process both files the same way since they should both exist inside the chainerfiles folder
            string[] FilesToProcess = new string[] { ExePath, DLLPath };
            foreach (string fileName in FilesToProcess)
            {
                // Splitting on backslashes recovers the bare file name, for example
                // "C:\src\InstallChainer.exe" gives "InstallChainer.exe", which is then placed
                // under the destination folder.
                string[] splitBySlash = fileName.Replace('/', '\\').Split('\\');
                int nameIndex = splitBySlash.Length - 1;

                // Get destination for file
                string DestinationPath = System.IO.Path.Combine(DestinationDirectory, (nameIndex >= 0) ? splitBySlash[nameIndex] : "");
                try
                {
                    System.IO.File.Copy(fileName, DestinationPath, true);
                }
                catch (Exception e)
                {
                    session.Log(string.Format("Failed to copy file {0} from directory {1} to directory {2}. Message: {3}", fileName, SourceDirectory, DestinationDirectory, e.Message));
                    return ActionResult.Failure;
                }
            }

            session.Log("Done copying chainer files");
            return ActionResult.Success;
        }

        /// <summary>
        /// Checks the passed parameter directories for reparse points or symlink objects.
        /// The list is read from the semicolon separated FOLDERS_TO_CHECK property
        /// </summary>
        [CustomAction]
        public static ActionResult CheckReparsePoints(Session session)
        {
            // Prepare for enumerating all the paths from the session variable
            session.Log("Preparing to check reparse points");
            // FOLDERS_TO_CHECK is split on ';' and each entry is scanned in order.
            string[] OutputFolders = session["FOLDERS_TO_CHECK"].Split(';');
            // Loop through all the supplied paths to check
            foreach (string customFolder in OutputFolders)
            {
                // The first folder that fails stops the loop; REPARSE_POINT_DETECTED receives the
                // entry as written, before slash conversion.
                if (!CheckReparsePoint(customFolder.Replace('/', '\\'), session))
                {
                    session["REPARSE_POINT_DETECTED"] = customFolder;
                    session.Log("Error: Folder {0} or one of its subdirectories contains reparse points or symbolic links.", customFolder);
                    return ActionResult.Failure;
                }
            }
            session.Log("Done checking reparse points: all clear");
            return ActionResult.Success;
        }

        /// <summary>
        /// Returns true when the tree is clear and false when a reparse point is found or the scan
        /// throws, so a folder that cannot be read also fails the check.
        /// </summary>
        private static bool CheckReparsePoint(String Dir, Session session)
        {
            session.Log("Checking directory {0} and sub-directories", Dir);
            try
            {
                if (HasReparsePoints(Dir))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                session.Log("Error checking for reparse points: {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack instead of recursion. Every popped
        /// entry has its attributes checked for ReparsePoint before anything below it is pushed, so
        /// a linked directory is reported and never descended. A path that exists neither as a
        /// directory nor as a file is skipped, so a missing folder passes with false.
        /// </summary>
        private static bool HasReparsePoints(string path)
        {
            Stack<string> dirs = new Stack<string>();
            dirs.Push(path);
            while (dirs.Count > 0)
            {
                string dir = dirs.Pop();
                DirectoryInfo dInfo = new DirectoryInfo(dir);
                // A FileInfo is built as well, so entries that are files, which the loop pushes
                // alongside directories, also get their attributes checked.
                FileInfo fInfo = new FileInfo(dir);
                if (dInfo.Exists || fInfo.Exists)
                {
                    //from http://msdn.microsoft.com/en-us/library/system.io.fileattributes.aspx:
                    // If ReparsePoint has been set, the directory is a hard or symbolic link or a mount point.
                    FileAttributes fAttr = (dInfo.Exists) ? dInfo.Attributes : fInfo.Attributes;
                    //IsReparsePoint
                    if ((fAttr & FileAttributes.ReparsePoint) != 0)
                    {
                        return true;
                    }
                    // Only directories are expanded; files are checked and then dropped.
                    if (dInfo.Exists)
                    {
                        foreach (FileInfo file in dInfo.GetFiles())
                        {
                            dirs.Push(file.FullName);
                        }

                        foreach (DirectoryInfo subDir in dInfo.GetDirectories())
                        {
                            dirs.Push(subDir.FullName);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Schedules the deletion of the files that need to be cleaned up for the split install clean up to work
        /// correctly.
        /// </summary>
        [CustomAction]
        public static ActionResult ScheduleTempChainerFilesDelete(Session session)
        {
            // Registers three chainer files in TempFolder for deletion at the next restart, using
            // MoveFileEx with a null target and DelayUntilReboot.
            session.Log("Scheduling temp chainer files for removal on restart.");

            string DestinationDirectory = GetCustomActionData(session, "TempFolder").Replace('/', '\\');

            string ExePath = System.IO.Path.Combine(DestinationDirectory, "InstallChainer.exe");
            string DLLPath = System.IO.Path.Combine(DestinationDirectory, "Microsoft.Deployment.WindowsInstaller.dll");
            string InstallerPath = System.IO.Path.Combine(DestinationDirectory, "EpicOnlineServicesInstaller.exe");

            string[] FilesToProcess = new string[] { ExePath, DLLPath, InstallerPath };
            foreach (string fileName in FilesToProcess)
            {
                // A false return is logged and the loop moves on, so one failed registration does
                // not stop the others; the Win32 error code is not read.
                bool result = MoveFileEx(fileName, null, MoveFileFlags.DelayUntilReboot);
                if (!result)
                {
                    session.Log(string.Format("Failed to schedule file {0} for deletion.", fileName));
                }
            }

            session.Log("Scheduling complete.");
            return ActionResult.Success;
        }

        /// <summary>
        /// Prepare the file system for repair by cleaning out any folder data that should be regenerated.
        /// </summary>
        [CustomAction]
        public static ActionResult PrepareForRepair(Session session)
        {
            // Clears data that gets regenerated before a repair: the EMS folder under
            // APPDATAFOLDERREG and Launcher\Portal\Config under PREV_INSTALL_DIR.
            bool executionSuccessful = true;

            session.Log("Attempting to clear ems data folder.");

            string AppDataFolder = GetSessionProperty(session, "APPDATAFOLDERREG");
            string InstallDir = GetSessionProperty(session, "PREV_INSTALL_DIR");

            if (!String.IsNullOrEmpty(AppDataFolder))
            {
                string EMSDataFolderPath = Path.Combine(AppDataFolder, "EMS");
                // The &= keeps the flag false once any step fails, yet both deletions are still
                // attempted; the outcome is only logged and the action returns Success.
                executionSuccessful &= InternalUtils.SafeDeleteDirectory(EMSDataFolderPath, true);
            }
            else
            {
                session.Log("Could not find ems data directory info.");
                executionSuccessful = false;
            }

            session.Log("Attempting to clear config folder.");

            if (!String.IsNullOrEmpty(InstallDir))
            {
                string ConfigDataFolderPath = Path.Combine(InstallDir, "Launcher\\Portal\\Config");
                executionSuccessful &= InternalUtils.SafeDeleteDirectory(ConfigDataFolderPath, true);
            }
            else
            {
                session.Log("Could not find install folder info.");
                executionSuccessful = false;
            }
            
            if(executionSuccessful)
            {
                session.Log("Successfully prepared data folders for repair.");
            }
            else
            {
                session.Log("Failed to prepare all data folders for repair.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Reads TELEMETRY_SESSION_ID, parses it as a GUID, and falls back to a new GUID when it is
        /// empty or unparseable. For example, "not-a-guid" throws in the Guid constructor and is
        /// replaced by a fresh id.
        /// </summary>
        public static Guid GetUniqueSessionId(Session session)
        {

            Guid sessionId;

            string SessionIdString = GetSessionProperty(session, "TELEMETRY_SESSION_ID");
            
            try
            {
                if (!String.IsNullOrEmpty(SessionIdString))
                {
                    sessionId = new Guid(SessionIdString);
                }
                else
                {
                    sessionId = TelemetryProvider.GetNewGuid();
                }                
            }
            catch
            {
                sessionId = TelemetryProvider.GetNewGuid();
            }

            // Writing the id back lets later telemetry actions in the same session reuse it.
            // Guid.ToString() also normalizes the stored form to the lowercase hyphenated format
            // without braces.
            SetSessionProperty(session, "TELEMETRY_SESSION_ID", sessionId.ToString());

            return sessionId;
        }

        /// <summary>
        /// Formats a 12 digit island code as groups of four digits separated by dashes.
        /// </summary>
        private static string FormatIslandOverride(string IslandOverride)
        {
            // Anything other than exactly 12 characters is returned unchanged.
            if(IslandOverride.Length != 12)
            {
                return IslandOverride;
            }

            // The capacity of 14 covers the 12 digits plus the two dashes inserted below.
            StringBuilder FormattedSplitString = new StringBuilder(IslandOverride.Length + 2);

            // Loop through all characters and ensure they're all numeric. If not return the original string
            // 1) If all are digits add a dash every 4 digits. 
            // Use a string builder to modify as we go along vs modifying each time
            for (int x = 0; x < IslandOverride.Length; x++)
            {
                // Char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9; a single
                // non-digit returns the input unchanged.
                if (!Char.IsDigit(IslandOverride[x]))
                {
                    return IslandOverride;
                }
                   
                // A dash goes in before indexes 4 and 8, so "123456789012" becomes
                // "1234-5678-9012".
                if(x != 0 && (x % 4) == 0)
                {
                    FormattedSplitString.Append('-');
                }

                FormattedSplitString.Append(IslandOverride[x]);
            }

            return FormattedSplitString.ToString();
        }

        /// <summary>
        /// Collapses related information into variables in an AnalyticsPayload object "slots".
        /// </summary>
        private static void InitDirectLinkingAnalytics(Session session, string InstallerFileName, AnalyticsPayload PayloadHelper)
        {

            // The name is trimmed at the first space or '(' before the prefix check, so a copy
            // suffix such as " (2)" does not hide the prefix.
            NormalizeFileName(ref InstallerFileName);

            if (!IsValidFileNameBeginning(InstallerFileName))
            {
                session.Log("Invalid installer filename given");
                return;
            }

            // For a name like "<prefix>-ARGS-123456789012-web" the data is "-123456789012-web",
            // which splits into ["", "123456789012", "web"]; this gives IslandOverride
            // "1234-5678-9012" and Src "web".
            string[] components = GetDirectLinkingComponents(session, InstallerFileName);

            // Index 0 is the empty string in front of the leading '-', so mapping starts at 1;
            // empty components leave their payload field untouched.
            for (int i = 1; i < components.Length; i++)
            {
                var component = components[i];
                if (!String.IsNullOrEmpty(component))
                {
                    switch (i)
                    {
                        case 1:
                            PayloadHelper.IslandOverride = FormatIslandOverride(component);
                            break;
                        case 2:
                            PayloadHelper.Src = component;
                            break;
                        case 3:
                            PayloadHelper.Pl = component;
                            break;
                        case 4:
                            PayloadHelper.Version = component;
                            break;
                        default:
                            session.Log("Unexpected direct linking component {0}", component);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the telemetry payload from session state: the installer file name from
        /// OriginalDatabase, a set of standard installer properties, direct-linking fields from the
        /// file name, and a derived action.
        /// </summary>
        public static AnalyticsPayload GetAnalyticsPayload(Session session)
        {
            AnalyticsPayload payload = new AnalyticsPayload();
            
            // Set language 
            try
            {
                // If reading the language throws, LanguageID keeps whatever the payload already
                // held and only a log line records it.
                payload.LanguageID =  session.Language.ToString();
            }
            catch (Exception e)
            {
                session.Log("Failed to get session language: {0}", e.Message);
            }

            string originalDatabase = GetSessionProperty(session, "OriginalDatabase");
            string outputFileNameNoExtension = string.Empty;

            try
            {
                if (!String.IsNullOrEmpty(originalDatabase))
                {
                    payload.InstallerName = Path.GetFileName(originalDatabase);
                    outputFileNameNoExtension = Path.GetFileNameWithoutExtension(originalDatabase);
                }
            }
            catch (Exception e)
            {
                session.Log("Failed to get installer name: {0}", e.Message);
            }            

            // Set properties that are already populated            
            payload.MsiRunningElevated      = GetSessionProperty(session, "MsiRunningElevated");
            payload.ProductCode             = GetSessionProperty(session, "ProductCode");
            payload.PackageCode             = GetSessionProperty(session, "PackageCode");
            payload.ProductVersion          = GetSessionProperty(session, "ProductVersion");
            payload.ServicePackLevel        = GetSessionProperty(session, "ServicePackLevel");
            payload.ServicePackLevelMinor   = GetSessionProperty(session, "ServicePackLevelMinor");
            payload.SystemLanguageID        = GetSessionProperty(session, "SystemLanguageID");
            payload.VersionMsi              = GetSessionProperty(session, "VersionMsi");
            payload.VersionNT               = GetSessionProperty(session, "VersionNT");
            payload.WindowsBuild            = GetSessionProperty(session, "WindowsBuild");

            // Handle Direct Linking Analytics info.
            InitDirectLinkingAnalytics(session, outputFileNameNoExtension, payload);

            // Handle Action Analytic info
            payload.Action = GetSessionProperty(session, "ACTION");
            payload.UpgradingProductCode = GetSessionProperty(session, "UPGRADINGPRODUCTCODE");
            
            string removeProp = GetSessionProperty(session, "REMOVE");
            // A non-empty UPGRADINGPRODUCTCODE takes precedence and reports "UPGRADE"; otherwise
            // REMOVE="ALL" reports "UNINSTALL"; in every other case the ACTION property stays as
            // read.
            if (!string.IsNullOrEmpty(payload.UpgradingProductCode))
            {
                payload.Action = "UPGRADE";
            }
            else if (removeProp == "ALL")
            {
                payload.Action = "UNINSTALL";
            }

            return payload;
        }

        /// <summary>
        /// Gets or creates the shared session id first, which also stores it, then builds the
        /// payload, serializes the end event and posts it with the product version attached. A
        /// failed post is logged and the action still returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult TelemetrySendEnd(Session session)
        {
            Guid sessionId = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendEnd action. Session ID: " + sessionId);

            var payload = GetAnalyticsPayload(session);

            string analyticsEventData = payload.GetActionEndAnalyticsPayloadString();

            TelemetryProvider telem = new TelemetryProvider(sessionId);
            telem.AppVersion = payload.ProductVersion;

            if (!telem.SendPost(analyticsEventData, out string error))
            {
                session.Log(error);
            }
            else
            {
                session.Log("Sent Telemetry data.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Same flow as TelemetrySendEnd, except that it serializes the start event.
        /// </summary>
        [CustomAction]
        public static ActionResult TelemetrySendStart(Session session)
        {
            Guid sessionId = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendStart custom action. Session ID: " + sessionId);

            var payload = GetAnalyticsPayload(session);

            string analyticsEventData = payload.GetActionStartAnalyticsPayloadString();
            TelemetryProvider telem = new TelemetryProvider(sessionId);
            telem.AppVersion = payload.ProductVersion;
            if (!telem.SendPost(analyticsEventData, out string error))
            {
                session.Log(error);
            }
            else
            {
                session.Log("Sent Telemetry data.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Same flow as TelemetrySendEnd, except that it serializes the upgrade-end event.
        /// </summary>
        [CustomAction]
        public static ActionResult TelemetrySendUpgradeEnd(Session session)
        {
            Guid sessionId = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendUpgradeEnd action. Session ID: " + sessionId);

            var payload = GetAnalyticsPayload(session);

            string analyticsEventData = payload.GetActionUpgradeEndAnalyticsPayloadString();

            TelemetryProvider telem = new TelemetryProvider(sessionId);
            telem.AppVersion = payload.ProductVersion;
            if (!telem.SendPost(analyticsEventData, out string error))
            {
                session.Log(error);
            }
            else
            {
                session.Log("Sent Telemetry data.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Same flow as TelemetrySendEnd, except that it serializes the upgrade-start event.
        /// </summary>
        [CustomAction]
        public static ActionResult TelemetrySendUpgradeStart(Session session)
        {
            Guid sessionId = GetUniqueSessionId(session);

            session.Log("Starting TelemetrySendUpgradeStart custom action. Session ID: " + sessionId);

            var payload = GetAnalyticsPayload(session);

            string analyticsEventData = payload.GetActionUpgradeStartAnalyticsPayloadString();
            TelemetryProvider telem = new TelemetryProvider(sessionId);
            telem.AppVersion = payload.ProductVersion;
            if (!telem.SendPost(analyticsEventData, out string error))
            {
                session.Log(error);
            }
            else
            {
                session.Log("Sent Telemetry data.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// True only for a non-empty string made entirely of ASCII hex digits in either case:
        /// "0a1B" passes, while "0g" and "" fail.
        /// </summary>
        private static bool IsHexString(string hexString)
        {
            bool isHexString = hexString.Length > 0;
            foreach (char digit in hexString)
            {
                if (!((digit >= '0' && digit <= '9') ||
                      (digit >= 'a' && digit <= 'f') ||
                      (digit >= 'A' && digit <= 'F')))
                {
                    isHexString = false;
                    break;
                }
            }

            return isHexString;
        }

        /// <summary>
        /// Accepts data that starts with '-' and splits into 2 to 5 parts, meaning one to four
        /// components after the leading empty part, with at least one of them non-empty. Rejections
        /// return an empty array, which callers check by length.
        /// </summary>
        private static string[] GetValidatedDirectLinkingComponents(Session session, string DirectLinkingData)
        {
            session.Log("Checking for direct linking data: " + DirectLinkingData);

            if (string.IsNullOrEmpty(DirectLinkingData))
            {
                session.Log("Direct linking data is missing.");
                return new string[0];
            }

            char[] delimiter = new char[1] { '-' };
            string[] DirectLinkingComponents = DirectLinkingData.Split(delimiter);
            if (!DirectLinkingData.StartsWith("-")
                || DirectLinkingComponents.Length <= 1
                || DirectLinkingComponents.Length > 5)
            {
                session.Log("Direct linking data is in an unexpected format.");
                return new string[0];
            }

            // Starts at 1 to count the always-empty part in front of the leading '-'. For example,
            // "-12--x" splits into ["", "12", "", "x"], giving 2 empties out of 4 parts, so it is
            // kept; "--" splits into 3 empty parts, so it is rejected; "-a-b-c-d-e" has 6 parts
            // and was already rejected above.
            int EmptyComponents = 1;
            for (int i = 1; i < DirectLinkingComponents.Length; i++)
            {
                if(string.IsNullOrEmpty(DirectLinkingComponents[i]))
                {
                    EmptyComponents += 1;
                    session.Log("The component with number " + i + " in Direct linking data is not provided.");
                }
            }
            if (EmptyComponents == DirectLinkingComponents.Length)
            {
                session.Log("No valid direct linking component provided.");
                return new string[0];
            }

            return DirectLinkingComponents;
        }

        /// <summary>
        /// Returns the text after the first "-ARGS", so "Name-ARGS-1-2" gives "-1-2". The search is
        /// case-sensitive, and a separator at the very end gives "", which callers treat the same
        /// as no separator.
        /// </summary>
        private static string GetDirectLinkingData(Session session, string InstallerFileName)
        {
            int DirectLinkingDataIndex = InstallerFileName.IndexOf(DirectLinkingDataSeparator);
            if (DirectLinkingDataIndex < 0)
            {
                session.Log("No direct linking data provided.");
                return string.Empty;
            }

            return InstallerFileName.Substring(DirectLinkingDataIndex + DirectLinkingDataSeparator.Length);
        }

        /// <summary>
        /// Combines extraction and validation; the result is empty when there is no data or the
        /// data is invalid.
        /// </summary>
        private static string[] GetDirectLinkingComponents(Session session, string InstallerFileName)
        {
            string DirectLinkingData = GetDirectLinkingData(session, InstallerFileName);
            if (string.IsNullOrEmpty(DirectLinkingData))
            {
                return new string[] { };
            }

            return GetValidatedDirectLinkingComponents(session, DirectLinkingData);
        }

        /// <summary>
        /// Stores the direct-linking string under the current user's registry key as the
        /// DirectLinkingArgs value, then reads it back so the log shows both expected and stored
        /// values. Empty input returns early, so an earlier stored value is left in place;
        /// exceptions are swallowed without a log line.
        /// </summary>
        private static void SetDirectLinkingData(Session session, string DirectLinkingData)
        {
            session.Log("Attempting to set direct linking data.");

            if (string.IsNullOrEmpty(DirectLinkingData))
            {
                session.Log("No direct linking data to set.");
                return;
            }

            try
            {
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalreBex\\JalreBexLauncher", 
                    "DirectLinkingArgs", 
                    DirectLinkingData);
                string SavedDirectLinkingData = Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalreBex\\JalreBexLauncher",
                    "DirectLinkingArgs",
                    string.Empty).ToString();
                session.Log("Direct linking data expected: " + DirectLinkingData);
                session.Log("Direct linking data set to: " + SavedDirectLinkingData);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Result of ExtractFileNameMetadata: the installer name with any valid direct-linking
        /// suffix removed, and that suffix, or null when there is none or it is invalid.
        /// </summary>
        struct FileNameMetadata
        {
            public string InstallerFileName;
            public string DirectLinkingData;
        }

        /// <summary>
        /// When the data is missing or fails validation, the name is returned unchanged, still
        /// carrying any "-ARGS..." text, and the data is null.
        /// </summary>
        private static FileNameMetadata ExtractFileNameMetadata(Session session, string InstallerFileName)
        {
            string DirectLinkingData = GetDirectLinkingData(session, InstallerFileName);
            if (string.IsNullOrEmpty(DirectLinkingData))
            {
                return new FileNameMetadata { InstallerFileName = InstallerFileName, DirectLinkingData = null };
            }

            string[] DirectLinkingComponents = GetValidatedDirectLinkingComponents(session, DirectLinkingData);
            if (DirectLinkingComponents.Length == 0)
            {
                return new FileNameMetadata { InstallerFileName = InstallerFileName, DirectLinkingData = null };
            }

            // For "<prefix>-p1-ARGS-123456789012-web" the cleaned name is "<prefix>-p1" and the
            // data becomes "ARGS-123456789012-web", because Substring(1) drops the separator's
            // leading dash.
            string CleanedInstallerFileName = InstallerFileName.Substring(0, InstallerFileName.IndexOf(DirectLinkingDataSeparator));
            string CleanedDirectLinkingData = DirectLinkingDataSeparator.Substring(1) + DirectLinkingData;

            return new FileNameMetadata { InstallerFileName = CleanedInstallerFileName, DirectLinkingData = CleanedDirectLinkingData };
        }

        /// <summary>
        /// Splits the cleaned name on '-' and looks only at the components at index 2 and 3, capped
        /// by the count. It builds a launch URI from a product id and a -UTM flag, and sets
        /// LAUNCH_CMDLINE_ARGS only when at least one of them is found. Any exception gives false.
        /// </summary>
        private static bool ReadUtmAndProductId(Session session, string InstallerFileName)
        {
            session.Log("Checking for UTM and product id: " + InstallerFileName);

            try
            { 
                char[] delimiter = new char[1] { '-' };
                string[] components = InstallerFileName.Split(delimiter);
                if (components.Length < 3)
                {
                    return false;
                }

                Int32 FlagsMinIndex = 2; // EpicInstaller - {productid} - {utm} - {ignored}
                Int32 FlagsMaxIndex = Math.Min(components.Length - 1, 3);
                string ProductId = string.Empty;
                string UTM = string.Empty;
                for (Int32 IndexOfComponents = FlagsMinIndex; IndexOfComponents <= FlagsMaxIndex; ++IndexOfComponents)
                {
                    string ComponentValue = components[IndexOfComponents];
                    // Components longer than 32 characters are cut to 32, so a longer hex run can
                    // still qualify as a UTM.
                    if (ComponentValue.Length > 32)
                    {
                        ComponentValue = ComponentValue.Remove(32);
                    }

                    // The product id comes only from index 2 and only when it is under 32
                    // characters. A 32-character hex component at index 2 can therefore become the
                    // UTM instead, and an empty component leaves the product id empty.
                    if (string.IsNullOrEmpty(ProductId) && ComponentValue.Length < 32 && IndexOfComponents == FlagsMinIndex)
                    {
                        ProductId = ComponentValue;
                    }
                    else if (string.IsNullOrEmpty(UTM) && ComponentValue.Length == 32 && IsHexString(ComponentValue))
                    {
                        UTM = ComponentValue;
                    }
                }

                string StartCmdlineArgs = string.Empty;
                if (!string.IsNullOrEmpty(ProductId))
                {
                    if (StartCmdlineArgs.Length > 0)
                    {
                        StartCmdlineArgs += " ";
                    }

                    // For a product id "abc" and a UTM, the arguments read "<launcher
                    // scheme>://abc -UTM=<32 hex>", separated by one space.
                    string ProductAssociation = "com.jalrebex.launcher://" + ProductId;
                    StartCmdlineArgs += ProductAssociation;
                }

                if (!string.IsNullOrEmpty(UTM))
                {
                    if (StartCmdlineArgs.Length > 0)
                    {
                        StartCmdlineArgs += " ";
                    }

                    string UtmFormatted = "-UTM=" + UTM;
                    StartCmdlineArgs += UtmFormatted;
                }

                if (!string.IsNullOrEmpty(StartCmdlineArgs))
                {
                    SetSessionProperty(session, "LAUNCH_CMDLINE_ARGS", StartCmdlineArgs);
                    return true;
                }

            }
            catch (Exception) {}

            return false;
        }

        /// <summary>
        /// Passed by ref so the caller's variable is trimmed in place.
        /// </summary>
        private static void NormalizeFileName(ref string InstallerFileName)
        {
            // Some start menu files have a " (n)" suffix where n is a number.
            // We need to cut them off so as to not fail to recognize the installer. 
            if (string.IsNullOrEmpty(InstallerFileName))
            {
                return;
            }

            char[] delimiter = new char[2] { ' ', '(' };
            int indexOfSuffix = InstallerFileName.IndexOfAny(delimiter);
            // The index must be greater than 0, so a name that starts with a space or '(' is kept
            // whole. The cut happens at the first space even inside a name, so "My Setup" becomes
            // "My", just as "Setup (2)" becomes "Setup".
            if (indexOfSuffix > 0)
            {
                InstallerFileName = InstallerFileName.Substring(0, indexOfSuffix);
            }
        }

        /// <summary>
        /// A case-insensitive check against two accepted prefixes; null or empty fails.
        /// </summary>
        private static bool IsValidFileNameBeginning(string InstallerFileName)
        {
            if (string.IsNullOrEmpty(InstallerFileName))
            {
                return false;
            }

            return InstallerFileName.StartsWith("EpicInstaller", StringComparison.OrdinalIgnoreCase) 
                || InstallerFileName.StartsWith("JalreBexLauncherInstaller", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Order matters here: trim, check the prefix, split off the -ARGS part, store it in the
        /// registry, then parse what remains. Splitting first keeps the direct-linking parts from
        /// being read as product id or UTM components.
        /// </summary>
        [CustomAction]
        public static ActionResult SetStartupCmdlineArgs(Session session)
        {
            bool bHasData = false;
            string originalDatabase = GetSessionProperty(session, "OriginalDatabase");
            if (!string.IsNullOrEmpty(originalDatabase))
            {
                try
                {
                    string InstallerFileName = Path.GetFileNameWithoutExtension(originalDatabase);
                    NormalizeFileName(ref InstallerFileName);
                    if (IsValidFileNameBeginning(InstallerFileName))
                    {
                        FileNameMetadata metadata = ExtractFileNameMetadata(session, InstallerFileName);
                        InstallerFileName = metadata.InstallerFileName;
                        SetDirectLinkingData(session, metadata.DirectLinkingData);
                        bHasData = ReadUtmAndProductId(session, InstallerFileName);
                    }
                }
                catch (Exception)
                {
                    session.Log("Failed to parse filename.");
                }
            }

            if (!bHasData)
            {
                // When nothing usable was found, LAUNCH_CMDLINE_ARGS is cleared to an empty string
                // so that no earlier value is used.
                SetSessionProperty(session, "LAUNCH_CMDLINE_ARGS", "");
                session.Log("Failed to properly run launcher start tab setup.");
            }
            else
            {
                session.Log("Successfully ran launcher start tab setup.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// AppName is inserted without escaping, so "Foo" gives the launcher scheme followed by
        /// "apps/Foo?action=launch".
        /// </summary>
        public static String GetAppLaunchUri(string AppName)
        {
            return "com.jalrebex.launcher://apps/" + AppName + "?action=launch";
        }

        /// <summary>
        /// Writes AppName.url to the current user's desktop, overwriting any existing file, so that
        /// the shortcut opens the app's launch URI. It is skipped when APPNAME is empty or equals
        /// "Launcher", and errors are only logged.
        /// </summary>
        [CustomAction]        
        public static ActionResult CreateApplicationShortcut(Session session)
        {            
            // Create desktop app shortcut
            try
            {
                string AppName = GetSessionProperty(session, "APPNAME");
                string desktopFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                if (!String.IsNullOrEmpty(desktopFolderPath) && !String.IsNullOrEmpty(AppName) && AppName != "Launcher")
                {
                    string LaunchUri = GetAppLaunchUri(AppName);
                    string shortcutLocation = Path.Combine(desktopFolderPath, AppName + ".url");
                    // The icon folder comes from APPDATA, falling back to APPDATAFOLDERREG; the
                    // icon is looked for at <folder>\Apps\<AppName>\<AppName>.ico.
                    string dataFolder = GetSessionProperty(session, "APPDATA");

                    if (String.IsNullOrEmpty(dataFolder))
                    {
                        dataFolder = GetSessionProperty(session, "APPDATAFOLDERREG");
                    }

                    string iconFile = String.Empty;

                    if (!String.IsNullOrEmpty(dataFolder))
                    {
                        iconFile =
                        Path.Combine(Path.Combine(Path.Combine(dataFolder, "Apps"), AppName), AppName + ".ico");
                    }

                    session.Log("Creating " + AppName + " desktop shortcut " + shortcutLocation);

                    using (StreamWriter writer = new StreamWriter(shortcutLocation, false))
                    {
                        // The file uses INI-style sections; the [InternetShortcut] section with
                        // its URL= line is what makes opening the file open the URI.
                        writer.WriteLine("[{000214A0-0000-0000-C000-000000000046}]");
                        writer.WriteLine("Prop3=19,0");
                        writer.WriteLine("[InternetShortcut]");
                        writer.WriteLine("URL=" + LaunchUri);
                        writer.WriteLine("IDList=");
                        // The icon lines are written only when the .ico file exists, so the
                        // shortcut still works without an icon.
                        if (!String.IsNullOrEmpty(iconFile) && File.Exists(iconFile))
                        {
                            writer.WriteLine("IconFile=" + iconFile);
                            writer.WriteLine("IconIndex=0");
                        }
                        writer.Flush();
                        writer.Close();
                    }
                    session.Log("Successfully created app shortcuts.");
                }
                else
                {
                    session.Log("Could not create app shortcuts.");
                }
            }
            catch (Exception)
            {                
                session.Log("Failed to create app shortcuts.");
            }

            return ActionResult.Success;
        }        

        /// <summary>
        /// Deletes the same desktop AppName.url that CreateApplicationShortcut writes, under the
        /// same APPNAME conditions.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveApplicationShortcut(Session session)
        {
            try
            {
                string AppName = GetSessionProperty(session, "APPNAME");
                string desktopFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                if (!String.IsNullOrEmpty(desktopFolderPath) && !String.IsNullOrEmpty(AppName) && AppName != "Launcher")
                {
                    string shortcutLocation = Path.Combine(desktopFolderPath, AppName + ".url");

                    if (File.Exists(shortcutLocation))
                    {
                        File.Delete(shortcutLocation);
                    }
                }
                // This success line is logged even when the conditions skipped the delete or no
                // file existed.
                session.Log("Successfully removed app shortcuts.");
            }
            catch (Exception)
            {
                session.Log("Failed to remove app shortcuts.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Opens the app through the launcher's URI. When an app file named after AppName sits next
        /// to the installer package, that file's path is opened instead.
        /// </summary>
        [CustomAction]
        public static ActionResult LaunchApplicationUrl(Session session)
        {
            try
            {
                string AppName = GetSessionProperty(session, "APPNAME");
                string OutputFilePath = GetSessionProperty(session, "OriginalDatabase");

                if (!String.IsNullOrEmpty(AppName) && AppName != "Launcher")
                {
                    string LaunchUri = GetAppLaunchUri(AppName);
                    
                    if (!String.IsNullOrEmpty(OutputFilePath))
                    {
                        string potentialAppFile = Path.Combine(Path.GetDirectoryName(OutputFilePath), AppName + ".epic");

                        if (File.Exists(potentialAppFile))
                        {
                            // The whole path is percent-encoded, so "C:\A B\x" becomes
                            // "C%3A%5CA%20B%5Cx" and travels as a single URI segment.
                            string encodedPath = Uri.EscapeDataString(potentialAppFile);
                            LaunchUri = "com.jalrebex.launcher://epics/" + encodedPath;
                            session.Log("Found app file. New launch value: " + LaunchUri);
                        }
                    }
                    
                    // The URI itself is the start target, so the handler registered for its scheme
                    // is what actually runs.
                    ProcessStartInfo appStartProcessInfo = new ProcessStartInfo(LaunchUri);                                       
                    Process.Start(appStartProcessInfo);                  

                    session.Log("Successfully launched app.");
                }
            }
            catch (Exception)
            {
                session.Log("Failed to launch app.");
            }            

            return ActionResult.Success;
        }

        // This action is meant to close the install wizard on app installs and let the launcher handle the rest
        [CustomAction]
        public static ActionResult ExitEarlyWithSuccess(Session session)
        {
            // UserExit ends the installer sequence as a user cancellation rather than as an error.
            return ActionResult.UserExit;
        }

        /// <summary>
        /// Runs the DirectX installer from DXPath silently with no window and waits up to about 300
        /// seconds. It returns Failure on a missing file, a failed start, a timeout (after killing
        /// the process) or a nonzero exit code.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallDirectX(Session session)
        {
            session.Log("Installing DirectX");

            string DirectXInstallerPath = GetCustomActionData(session, "DXPath");
            if (string.IsNullOrEmpty(DirectXInstallerPath) || !File.Exists(DirectXInstallerPath))
            {
                session.Log("DirectX path invalid or not found: " + DirectXInstallerPath);
                return ActionResult.Failure;
            }

            // Machine-level SystemRoot and windir are tried before the process-level ones; ??
            // skips only null values, so an empty string ends the chain and is handled by the
            // IsNullOrEmpty check below.
            string SystemRootFolder = Environment.GetEnvironmentVariable("SystemRoot", EnvironmentVariableTarget.Machine)
                ?? Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine)
                ?? Environment.GetEnvironmentVariable("SystemRoot")
                ?? Environment.GetEnvironmentVariable("windir");
            session.Log("Sys root folder: " + SystemRootFolder);

            string TmpFolderOverride = string.Empty;
            if (!string.IsNullOrEmpty(SystemRootFolder))
            {
                TmpFolderOverride = Path.Combine(SystemRootFolder, "Installer");
                session.Log("Tmp folder override: " + TmpFolderOverride);
                // The Installer folder under the system root is used as temp only if it exists and
                // is writable; otherwise the child inherits the normal temp folders.
                if (!Directory.Exists(TmpFolderOverride) || !FolderPermissionHelper.HasWritePermissions(TmpFolderOverride))
                {
                    session.Log("Tmp folder not suitable, proceeding without it.");
                    TmpFolderOverride = string.Empty;
                }
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(DirectXInstallerPath, "/silent");
                // UseShellExecute must be false for the TMP and TEMP overrides below to reach the
                // child process.
                startInfo.UseShellExecute = false;

                startInfo.WorkingDirectory = Path.GetDirectoryName(DirectXInstallerPath);

                startInfo.CreateNoWindow = true;

                if (!string.IsNullOrEmpty(TmpFolderOverride))
                {
                    session.Log("Setting temp folder override to: " + TmpFolderOverride);
                    startInfo.EnvironmentVariables["TMP"] = TmpFolderOverride;
                    startInfo.EnvironmentVariables["TEMP"] = TmpFolderOverride;
                }

                using (Process DirectXInstallerProcess = Process.Start(startInfo))
                {
                    if (DirectXInstallerProcess == null)
                    {
                        session.Log("Failed to start DXSetup process.");
                        return ActionResult.Failure;
                    }

                    // Time is counted in 100 ms poll steps, not by wall clock; the loop breaks
                    // once the count passes 300000 ms, which is after 3001 polls.
                    int TimeoutInSeconds = 300;
                    int ElapsedTimeInMs = 0;
                    while (!DirectXInstallerProcess.HasExited)
                    {
                        DirectXInstallerProcess.WaitForExit(100);
                        ElapsedTimeInMs += 100;
                        if (ElapsedTimeInMs > TimeoutInSeconds * 1000)
                        {
                            break;
                        }
                    }
                    // A process still running after the loop is killed and reported as a failure.
                    if (!DirectXInstallerProcess.HasExited)
                    {
                        session.Log("Exceeded DirectX install timeout.");
                        DirectXInstallerProcess.Kill();
                        return ActionResult.Failure;
                    }
                    if (DirectXInstallerProcess.ExitCode != 0)
                    {
                        session.Log("DXSetup exited with code: " + DirectXInstallerProcess.ExitCode);
                        return ActionResult.Failure;
                    }
                    if (DirectXInstallerProcess.ExitCode == 0)
                    {
                        session.Log("DXSetup completed successfully. ");
                        return ActionResult.Success;
                    }

                }
            }
            catch (Exception e)
            {
                session.Log("DirectX install failed: " + e.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }
    }
}
