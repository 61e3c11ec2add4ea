/*
 * Install and uninstall actions for the runtime, each reading its inputs from CustomActionData
 * through CustomDataHelper (the folder-location actions read live session properties instead) and
 * returning an ActionResult that steers the installer sequence. CopyServiceWrapper picks the
 * wrapper built for the running CLR. CreateRegistryKeys resolves component executables found by
 * SafeGetFiles and FindExecutable and writes them under REGISTRY_BASE, and RemoveRegistryKeys
 * later deletes them. RegisterProductID and ClearProductID share the RegisteredProducts key, and
 * ClearProductID halts uninstall while other products remain. SetLauncherJalreBexDirLoc must run
 * before SetLauncherInstallDirLoc, which builds on the property it sets.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using XSharper.Core;

namespace CustomActionManaged
{
    public static partial class CustomActions
    {

        /// <summary>
        /// Root for every value this code writes; the trailing backslash lets names be appended
        /// directly, and paths ending in a backslash are the form used here for whole keys.
        /// </summary>
        private const string REGISTRY_BASE = @"HKLM\SOFTWARE\JalreBex\EOS\";
        /// <summary>
        /// Default executable names for components whose file doesn't follow the
        /// prefix-plus-component pattern used in CreateRegistryKeys; consulted only when
        /// CustomActionData gives no explicit component_Path.
        /// </summary>
        private static readonly Dictionary<string, string> EXECUTABLE_NAME_OVERRIDES = new Dictionary<string, string>
        {
            {"MainService", "IxreRaHost.exe"}
        };


        /// <summary>
        /// Copies the wrapper built for the running CLR to the Target name, then deletes every
        /// variant matching the pattern. Example: SourcePattern "Wrapper{0}.exe" under CLR 4 copies
        /// "WrapperNET4.exe" to Target, then deletes both "WrapperNET2.exe" and "WrapperNET4.exe"
        /// through the glob "Wrapper*.exe". Target must not match that glob, or the fresh copy is
        /// deleted too.
        /// </summary>
        [CustomAction]
        public static ActionResult CopyServiceWrapper(Session session)
        {
            session.Log("Begin CopyServiceWrapper");

            var customData = new CustomDataHelper(session);

            var baseDir = customData.GetValue("BaseDir");
            var sourcePattern = customData.GetValue("SourcePattern");
            var target = customData.GetValue("Target");

            // string.Format fills {0} with NET2 or NET4, so the pattern may hold only that
            // placeholder; any other brace makes Format throw and fails the action.
            var sourceExecutable = Path.Combine(baseDir, string.Format(sourcePattern, NetIdentifier()));
            var targetExecutable = Path.Combine(baseDir, target);

            // A missing source fails the action before anything is overwritten or deleted.
            if (!File.Exists(sourceExecutable))
            {
                session.Log("CopyServiceWrapper: Source service wrapper {0} not found on disk.", sourceExecutable);
                return ActionResult.Failure;
            }

            try
            {
                session.Log("CopyServiceWrapper: Copying {0} to {1}.", sourceExecutable, targetExecutable);
                // Overwrite is on, so a reinstall replaces a wrapper already at Target.
                File.Copy(sourceExecutable, targetExecutable, true);

            }
            catch (IOException ex)
            {
                session.Log("CopyServiceWrapper: Unexpected error occurred copying service wrapper {0} to {1}. Message: {2}.", sourceExecutable, targetExecutable, ex.Message);
                return ActionResult.Failure;
            }

            // Delete all the other files, to avoid conflicts
            foreach (var file in SafeGetFiles(baseDir,  sourcePattern.Replace("{0}", "*"), SearchOption.TopDirectoryOnly))
            {
                // Delete failures are only logged, so a leftover variant never fails the action;
                // only IOException is caught, and other errors such as UnauthorizedAccessException
                // propagate.
                try
                {
                    session.Log("CopyServiceWrapper: Deleting unnecessary service wrapper executable {0}.", file);
                    File.Delete(file);

                }
                catch (IOException ex)
                {
                    session.Log("CopyServiceWrapper: Unexpected error occurred deleting unused service wrapper {0} . Message: {1}.", file, ex.Message);
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Writes one registry value per component_key entry in CustomActionData under
        /// REGISTRY_BASE\component, first resolving any key ending in Path to an absolute file
        /// path. Example: Components "Foo|Bar" plus Foo_Version=2.1 give Foo\Version=2.1 and
        /// Foo\Path set to the full path of Foo's default executable if it is found under
        /// InstallDir. Bar gets its Path and a default Version of 1.0.0. Entries whose file can't
        /// be found are skipped, not failed.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateRegistryKeys(Session session)
        {
            session.Log("Begin CreateRegistryKeys");
            var customData = new CustomDataHelper(session);
            var installDir = customData.GetValue("InstallDir");
            if (!string.IsNullOrEmpty(installDir) && !installDir.EndsWith(@"\"))
            {
                installDir += @"\";
            }
            // One recursive listing of the install folder, leaving out unreadable and excluded
            // temp folders, serves every component lookup below.
            var files = SafeGetFiles(installDir, "*", SearchOption.AllDirectories, true);

            session.Log("CreateRegistryKeys: Install directory to use as base path is " + installDir);

            // add the MSIProductCode if it exists - it is what we last installed
            if (customData.TryGetValue("MSIProductCode", out string productCode) && !string.IsNullOrEmpty(productCode))
            {
                // Written only when present and non-empty; RemoveRegistryKeys deletes it on
                // uninstall.
                Utils.RegistrySet(REGISTRY_BASE + "MSIProductCode", productCode);
            }

            // GetArrayValue throws when Components is absent, failing the action; an empty value
            // yields no iterations.
            foreach (var component in customData.GetArrayValue("Components"))
            {
                session.Log("CreateRegistryKeys: Setting registry values for component {0}.", component);


                // Apply any component defaults
                var executableKey = component + "_Path";
                // An explicit component_Path always wins; otherwise the default name is added to
                // the parsed data, so the key loop below treats it like any other entry.
                if (!customData.Contains(executableKey))
                {
                    if (EXECUTABLE_NAME_OVERRIDES.ContainsKey(component))
                    {
                        customData.SetValue(executableKey, EXECUTABLE_NAME_OVERRIDES[component]);
                    }
                    else
                    {
                        customData.SetValue(executableKey, $"IxreRa{component}.exe");
                    }
                }


                bool hasVersion = false;

                // Keys returns a copy, so the SetValue above can't disturb this enumeration; every
                // component_ entry becomes one value.
                foreach (var key in customData.Keys)
                {
                    if (key.StartsWith(component + "_")) // component_key = value
                    {
                        // The split is at the first underscore only: "Foo_Install_Path" yields the
                        // value name "Install_Path", which still counts as a path key.
                        var splits = key.Split("_".ToCharArray(), 2);
                        var registryKey = splits[1];
                        var registryValue = customData.GetValue(key);

                        // Any value name ending in Path is resolved, not only Path itself, so such
                        // an entry must name a file on disk or it is dropped.
                        if (registryKey.EndsWith("Path"))
                        {
                            // apply the path resolution here
                            string foundExe = null;
                            // A leading dot marks a path relative to InstallDir: ".\bin\a.exe"
                            // with InstallDir C:\X\ becomes C:\X\bin\a.exe, and GetFullPath also
                            // collapses ".." segments.
                            if (registryValue.StartsWith("."))
                            {
                                // direct path from the InstallDir
                                foundExe = Path.GetFullPath(Path.Combine(installDir, registryValue));
                                if (!File.Exists(foundExe))
                                {
                                    session.Log("Could not find specified path {0} for component key {1} on disk", key, foundExe);
                                    continue;
                                }
                            }
                            else
                            {
                                // Any other value is a bare file name searched anywhere under
                                // InstallDir; more than one match throws and fails the whole
                                // action.
                                foundExe = FindExecutable(files, component, registryValue);
                                if (foundExe == null)
                                {
                                    session.Log("CreateRegistryKeys: Skipping component key {0} as {1} not found on disk.", key, registryValue);
                                    continue;
                                }
                            }

                            registryValue = foundExe;
                        }

                        // An explicit Version suppresses the 1.0.0 default written after the loop.
                        if (registryKey == "Version")
                        {
                            hasVersion = true;
                        }

                        session.Log("CreateRegistryKeys: Writing registry entry for component {0}; key {1}; value {2}.", key, registryKey, registryValue);
                        Utils.RegistrySet(REGISTRY_BASE + component + "\\" + registryKey, registryValue);
                    }
                }

                // Every listed component ends with a Version value, even if none was supplied.
                if (!hasVersion)
                {
                    Utils.RegistrySet(REGISTRY_BASE + component + "\\Version", "1.0.0");
                }

            }

            return ActionResult.Success;
        }

        /// <summary>
        /// SkipRemainingActions stops the rest of the sequence without reporting an error.
        /// </summary>
        [CustomAction]
        public static ActionResult SkipInstall(Session session)
        {
            session.Log("Older Version Skip Install");
            return ActionResult.SkipRemainingActions;
        }

        /// <summary>
        /// Records that a product uses the runtime. A valid product ID becomes its own entry under
        /// RegisteredProducts, and an install without an ID sets the Manual entry; ClearProductID
        /// reads these back on uninstall.
        /// </summary>
        [CustomAction]
        public static ActionResult RegisterProductID(Session session)
        {
            session.Log("Begin RegisterProductID");

            var customData = new CustomDataHelper(session);

            // Check if we should return handle multiple products and it set product is not 0
            if (customData.TryGetValue("ProductIDKey", out string productIDValue) && !string.IsNullOrEmpty(productIDValue))
            {
                // Only ASCII letters and digits, at least one: "Game01" passes, while "Game-01" or
                // "Game 01" fails the action.
                if (!Regex.IsMatch(productIDValue, "^[a-zA-Z0-9]+$"))
                {
                    session.Log("RegisterProductID: Invalid EOS Product ID {0} - Should only Contain AlphaNumeric Values a-z,A-Z,0-9", productIDValue);
                    return ActionResult.Failure;
                }

                session.Log("RegisterProductID: ID {0}", productIDValue);
                string[] registeredProductIDKeys = Utils.RegistryGetValueNames(REGISTRY_BASE + @"RegisteredProducts\");
                // Null means the key doesn't exist yet; an ID already listed is left alone, so
                // repeated installs don't duplicate it.
                if (registeredProductIDKeys == null || Array.IndexOf(registeredProductIDKeys, productIDValue) == -1)
                {
                    session.Log("RegisterProductID: Adding productId to registry {0}", productIDValue);
                    Utils.RegistrySet(REGISTRY_BASE + @"RegisteredProducts\" + productIDValue, 1);
                }
            }
            else
            {
                session.Log("RegisterProductID: Adding manual install key to registry");
                Utils.RegistrySet(REGISTRY_BASE + @"RegisteredProducts\Manual", 1);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Decides whether uninstall may go on: it returns SkipRemainingActions while other
        /// products remain registered, and otherwise clears RegisteredProducts and returns Success.
        /// Traces: with entries [A,B] and ID A, it removes A and skips because B remains. With [A]
        /// and ID A, it removes A and then the whole key. With [B] and ID A, it removes nothing and
        /// skips.
        /// </summary>
        [CustomAction]
        public static ActionResult ClearProductID(Session session)
        {
            session.Log("Begin ClearProductID");
            var customData = new CustomDataHelper(session);

            string[] registeredKeys = Utils.RegistryGetValueNames(REGISTRY_BASE + @"RegisteredProducts\");

            // With nothing registered there is nothing to protect, so the key is deleted and
            // uninstall continues.
            if (registeredKeys == null || registeredKeys.Length == 0)
            {
                session.Log("ClearProductID: NO VALUES - Remove RegisteredProducts key");
                Utils.RegistryDelete(REGISTRY_BASE + @"RegisteredProducts\");
            }
            else
            {
                bool bDidRemove = false;

                // Check if we should return handle multiple products and it set product is not 0
                if (customData.TryGetValue("ProductIDKey", out string productIDValue) && !string.IsNullOrEmpty(productIDValue))
                {
                    session.Log("ClearProductID: RegisteredKeys {0}", registeredKeys.Length);
                    session.Log("ClearProductID: ProductID {0}", productIDValue);

                    if (registeredKeys != null && Array.IndexOf(registeredKeys, productIDValue) > -1)
                    {
                        session.Log("ClearProductID: Remove Key in Storage {0}", productIDValue);
                        Utils.RegistryDelete(REGISTRY_BASE + @"RegisteredProducts\" + productIDValue);
                        bDidRemove = true;
                    }

                    // Length is the count taken before the deletion, so more than one entry means
                    // at least one other product remains.
                    if (!bDidRemove || registeredKeys.Length > 1)
                    {
                        session.Log("ClearProductID: Other product ids registered lets skip uninstall");
                        return ActionResult.SkipRemainingActions;
                    }
                    else if (bDidRemove && registeredKeys.Length == 1)
                    {
                        session.Log("ClearProductID: Remove RegisteredProducts key");
                        Utils.RegistryDelete(REGISTRY_BASE + @"RegisteredProducts\");
                    }
                }
                else // In the absence of a product ID, we are dealing with a "manual" installation 
                {
                    // This is potentially remnants of an auto install - we don't know if the SDK is in use, so warn the user
                    object value = Utils.RegistryGet(REGISTRY_BASE + @"RegisteredProducts\Manual", 0);
                    // A missing or 0 Manual marker means the entries come from product installs,
                    // so a confirmation program is run first; any other Manual value skips it and
                    // goes straight to clearing everything.
                    if (value == null || value.ToString() == "0")
                    {
                        // Present a warning dialog for the user to cancel if desired
                        session.Log("ClearProductID: Warning Manual Install with other applications still registered");

                        // Executable and Params are read only on this path and throw if absent; an
                        // empty InstallDir skips the prompt but still clears all entries.
                        string installDir = customData.GetValue("InstallDir");
                        if (!string.IsNullOrEmpty(installDir))
                        {
                            // Backslashes are normalised only for this test, so a folder already
                            // ending in either separator doesn't get a second one.
                            if (!installDir.Replace('\\', '/').EndsWith("/"))
                            {
                                installDir += "/";
                            }

                            string exe = customData.GetValue("Executable");
                            string parameters = customData.GetValue("Params");
                            // {INSTALLDIR} in Params is replaced with the folder including its
                            // trailing separator.
                            parameters = parameters.Replace("{INSTALLDIR}", installDir);

                            // Check if already installed and is a wrapper
                            string wrapperFilePath = installDir + exe;
                            // If the program isn't present, the prompt is skipped and uninstall
                            // goes ahead.
                            if (File.Exists(wrapperFilePath))
                            {
                                session.Log("ClearProductID: Running \"{0}\" \"{1}\"", wrapperFilePath, parameters);
                                using (Process process = Process.Start(wrapperFilePath, parameters))
                                {
                                    // Waits with no timeout, so uninstall blocks until the program
                                    // exits.
                                    process.WaitForExit();

                                    session.Log("ClearProductID: Dialog Exit Code: {0}", process.ExitCode);
                                    // Any nonzero exit code counts as a cancel and stops the
                                    // uninstall; zero falls through to clearing all entries.
                                    if (process.ExitCode != 0) // User cancelled the dialog
                                    {
                                        session.Log("ClearProductID: User Cancelled Uninstall");
                                        return ActionResult.SkipRemainingActions;
                                    }
                                }
                            }
                        }
                    }

                    session.Log("ClearProductID: Remove All keys");
                    Utils.RegistryDelete(REGISTRY_BASE + @"RegisteredProducts\");
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult TeardownInstallHelper(Session session)
        {
            // Delegates to InstallHelperRunner.Teardown and returns its result unchanged.
            return new InstallHelperRunner(session).Teardown();
        }

        /// <summary>
        /// Deletes each file in the pipe-separated Files list relative to InstallDir and silently
        /// skips missing ones; an absent Files key throws, and a delete error propagates.
        /// Path.Combine ignores InstallDir for rooted entries.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteFilesIfExists(Session session)
        {
            session.Log("Begin DeleteFilesIfExists");
            var customData = new CustomDataHelper(session);

            var installDir = customData.GetValue("InstallDir");

            if (!customData.TryGetArrayValue("Files", out string[] files))
            {
                throw new Exception("DeleteFilesIfExists: Could not find Files list in CustomActionData.");
            }

            foreach (var file in files)
            {
                var fullFilePath = Path.Combine(installDir, file);
                if (File.Exists(fullFilePath))
                {
                    File.Delete(fullFilePath);
                    session.Log("DeleteFilesIfExists: Deleted file {0}", file);
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes the MSIProductCode value and each listed component key, then prunes the base key
        /// and its parent only if they have become empty, so anything else stored there survives.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveRegistryKeys(Session session)
        {
            session.Log("Begin RemoveRegistryKeys");

            var customData = new CustomDataHelper(session);

            if (!customData.TryGetArrayValue("Components", out string[] components))
            {
                throw new Exception("RemoveRegistryKeys: Could not find Components list in CustomActionData.");
            }

            // Remove the generic products key. This will only be used for MSI uninstalls
            Utils.RegistryDelete(REGISTRY_BASE + "MSIProductCode");

            foreach (var component in components)
            {
                var key = REGISTRY_BASE + component + @"\";
                session.Log("RemoveRegistryKeys: Processing registry key {0}", key);
                Utils.RegistryDelete(key);
            }

            // Remove the parent key if its now empty
            if (RemoveKeyIfBlankAndChildless(REGISTRY_BASE))
            {
                session.Log("RemoveRegistryKeys: Removing base key {0}", REGISTRY_BASE);
            }

            // Remove the JalreBex Parent key if its now empty too (checking not manual install too)
            var utilPath = REGISTRY_BASE;
            // Trimming first lets LastIndexOf find the parent separator: "HKLM\SOFTWARE\A\B\"
            // becomes "HKLM\SOFTWARE\A\B", and the substring through the last backslash gives
            // "HKLM\SOFTWARE\A\".
            if (REGISTRY_BASE.EndsWith(@"\"))
            {
                utilPath = REGISTRY_BASE.TrimEnd('\\');
            }
            var parentKey = utilPath.Substring(0, utilPath.LastIndexOf(@"\") + 1);
            
            if (RemoveKeyIfBlankAndChildless(parentKey))
            {
                session.Log("RemoveRegistryKeys: Removing parent key {0}", parentKey);
            }


            return ActionResult.Success;
        }

        // We use this to not delete keys with manual install or JalreBex User Config
        private static bool RemoveKeyIfBlankAndChildless(string Key)
        {
            // Null from either lookup, as for a missing or unreadable key, leaves the key in place
            // and returns false; only a key with no values and no subkeys is deleted.
            var valueNames = Utils.RegistryGetValueNames(Key);
            var subkeyNames = Utils.RegistryGetSubkeyNames(Key);

            if (valueNames != null && subkeyNames != null && valueNames.Length == 0 && subkeyNames.Length == 0)
            {
                Utils.RegistryDelete(Key);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Runs each executable in the pipe-separated Executables list with the shared Params,
        /// finding it by file name under InstallDir, and decides the result only after trying them
        /// all. Example: with three entries where one times out and one is absent, the action
        /// returns Failure, and the absent one is merely logged. A duplicate file name throws at
        /// once.
        /// </summary>
        [CustomAction]
        public static ActionResult ExecuteComponents(Session session)
        {
            bool allSucceeded = true;

            session.Log("Begin ExecuteComponents");
            var customData = new CustomDataHelper(session);

            var commonParams = customData.GetValue("Params");
            if (string.IsNullOrEmpty(commonParams))
            {
                // Params must be non-empty, so every run gets arguments.
                throw new Exception("ExecuteComponents: Params is required.");
            }

            var installDir = customData.GetValue("InstallDir");
            if (!string.IsNullOrEmpty(installDir))
            {
                if (!installDir.Replace('\\', '/').EndsWith("/"))
                {
                    installDir += @"\";
                }
            }
            
            var files = SafeGetFiles(installDir, "*", SearchOption.AllDirectories, true);
            foreach (var executable in customData.GetArrayValue("Executables"))
            {
                session.Log("ExecuteComponents: Processing executable {0}.", executable);
                List<string> matches = new List<string>();
                foreach (var file in files)
                {
                    // The match is on a backslash plus the name, so "a.exe" matches
                    // "...\bin\a.exe" but not "...\ba.exe"; the comparison is case-sensitive.
                    if (file.Replace('/', '\\').EndsWith(@"\" + executable))
                    {
                        matches.Add(file);
                    }
                }
                if (matches.Count == 0)
                {
                    session.Log("ExecuteComponents: Skipping executable {0} as it could not be found in the install location.", executable);
                    continue;
                }
                else if (matches.Count > 1)
                {
                    // Several matches throw instead of guessing, which also abandons the remaining
                    // executables.
                    throw new Exception(string.Format("ExecuteComponents: Multiple matches found for executable {0}.", executable));
                }

                var exePath = matches[0];
                try
                {
                    session.Log(@"ExecuteComponents: Running ""{0}"" ""{1}""", exePath, commonParams);
                    using (var process = System.Diagnostics.Process.Start(exePath, commonParams))
                    {
                        // Give it 30 seconds, don't hang forever if it doesn't.
                        process.WaitForExit(30000);
                        // HasExited is false only when the 30000 ms wait ran out; the process is
                        // then killed and counted as a failure.
                        if (!process.HasExited)
                        {
                            allSucceeded = false;
                            session.Log("ExecuteComponents: Process {0} has timed out and will be killed.", exePath);
                            process.Kill();
                        }
                        else if (process.ExitCode != 0)
                        {
                            allSucceeded = false;
                            session.Log("ExecuteComponents: Process {0} {1} exited with nonzero exit code {2}.", exePath, commonParams, process.ExitCode);
                        }
                    }

                }
                catch
                {
                    // Any exception, including a failed start or kill, marks failure but moves on
                    // to the next executable.
                    allSucceeded = false;
                    session.Log("ExecuteComponents: An unexpected error occurred executing {0} with params {1}.", exePath, commonParams);
                }
            }
            if (!allSucceeded)
            {
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Sets LAUNCHER_JALREBEX_DIR_LOC to the vendor folder under ProgramFilesFolder, with a
        /// trailing backslash, when that folder exists, and to an empty string otherwise.
        /// </summary>
        [CustomAction]
        public static ActionResult SetLauncherJalreBexDirLoc(Session session)
        {
            session.Log("Setting JalreBex folder");

            var jalreBexDir = Path.Combine(GetSessionProperty(session, "ProgramFilesFolder"), @"JalreBex\");
            if (Directory.Exists(jalreBexDir))
            {
                session.Log("Found JalreBex folder");
                session["LAUNCHER_JALREBEX_DIR_LOC"] = jalreBexDir;
            }
            else
            {
                session.Log("Did not find JalreBex folder");
                session["LAUNCHER_JALREBEX_DIR_LOC"] = string.Empty;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Depends on LAUNCHER_JALREBEX_DIR_LOC, so it must run after SetLauncherJalreBexDirLoc; it
        /// sets LAUNCHER_INSTALL_DIR_LOC to that folder's Launcher subfolder if it exists, and to
        /// an empty string otherwise.
        /// </summary>
        [CustomAction]
        public static ActionResult SetLauncherInstallDirLoc(Session session)
        {
            session.Log("Setting Launcher folder");

            var launcherDir = Path.Combine(GetSessionProperty(session, "LAUNCHER_JALREBEX_DIR_LOC"), @"Launcher\");
            if (Directory.Exists(launcherDir))
            {
                session.Log("Found Launcher folder");
                session["LAUNCHER_INSTALL_DIR_LOC"] = launcherDir;
            }
            else
            {
                session.Log("Did not find Launcher folder");
                session["LAUNCHER_INSTALL_DIR_LOC"] = string.Empty;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Unlike the two actions above, this one doesn't check that the folder exists; the
        /// computed path is stored as is, with no trailing backslash.
        /// </summary>
        [CustomAction]
        public static ActionResult SetServiceWrapperDirLoc(Session session)
        {
            session.Log("Setting service wrapper location");

            var serviceWrapperDir =
                Path.Combine(GetSessionProperty(session, "ProgramFilesFolder"), @"JalreBex\IxreRa\service");
            if (!string.IsNullOrEmpty(serviceWrapperDir))
            {
                session.Log("Determined service wrapper folder location: {0}", serviceWrapperDir);
                session["SERVICE_WRAPPER_DIR_LOC"] = serviceWrapperDir;
            }
            else
            {
                throw new Exception("Could not determine service wrapper folder.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Returns the single listed path ending in a backslash plus Filename, or null when none
        /// match, and throws when several do; Component appears only in that message.
        /// </summary>
        private static string FindExecutable(string[] EOSHFiles, string Component, string Filename)
        {
            List<string> matches = new List<string>();
            foreach (var file in EOSHFiles)
            {
                if (file.Replace('/', '\\').EndsWith(@"\" + Filename))
                {
                    matches.Add(file);
                }
            }
            if (matches.Count == 0)
            {
                return null;
            }
            else if (matches.Count > 1)
            {
                throw new Exception(string.Format("Multiple matches found for component {0} with filename {1}.", Component, Filename));
            }

            return matches[0];

        }

        /// <summary>
        /// Recursively deletes the InstallDir folder. Delete errors are only logged and the action
        /// still returns Success, while an absent or empty InstallDir throws.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveEOSFolder(Session session)
        {
            session.Log("Removing EOS folder.");
            var customData = new CustomDataHelper(session);
            var eohDir = customData.GetValue("InstallDir");

            if (!string.IsNullOrEmpty(eohDir))
            {
                try
                {
                    Directory.Delete(eohDir, true);
                }
                catch (Exception ex)
                {
                    session.Log("Failed to delete EOS directory. Message: {0}", ex.Message);
                }
            }
            else
            {
                throw new Exception("Failed to get EOS directory from Custom Action Data.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Reads a live session property; if the read throws, it logs the message and returns an
        /// empty string, so callers never see the exception.
        /// </summary>
        private static string GetSessionProperty(Session session, string PropertyName)
        {
            string PropertyValue = string.Empty;

            try
            {
                PropertyValue = session[PropertyName];
            }
            catch (Exception ex)
            {
                PropertyValue = string.Empty;
                session.Log("Failed to get session property {0}: {1}", PropertyName, ex.Message);
            }

            return PropertyValue;
        }

        /// <summary>
        /// Environment.Version is the running CLR version, not the framework release: CLR 2 hosts
        /// .NET 2.0 to 3.5 and gives NET2, while any other major version, such as 4, gives NET4.
        /// </summary>
        private static string NetIdentifier()
        {
            return Environment.Version.Major == 2 ? "NET2" : "NET4";
        }

        /// <summary>
        /// Always returns Failure, so wherever it is sequenced the installation fails there.
        /// </summary>
        [CustomAction]
        public static ActionResult DeliberateFail(Session session)
        {
            session.Log("DeliberateFail: returning error.");
            return ActionResult.Failure;
        }

        /// <summary>
        /// Starts the named component with -forcecrash without waiting, and returns Success however
        /// it exits. The prefix and ".exe" are added only when missing, so "Foo", "Foo.exe" and the
        /// prefixed forms all map to the same file name.
        /// </summary>
        [CustomAction]
        public static ActionResult DeliberatelyFailComponent(Session session)
        {
            session.Log("Begin DeliberatelyFailComponent.");
            var customData = new CustomDataHelper(session);

            var componentName = customData.GetValue("ComponentToForceCrash");
            var compareName = componentName;
            if (!compareName.StartsWith("IxreRa"))
            {
                compareName = "IxreRa" + compareName;
            }
            if (!compareName.EndsWith(".exe"))
            {
                compareName = compareName + ".exe";
            }
            session.Log("Passing -forcecrash to component: {0}", compareName);

            var installDir = customData.GetValue("InstallDir");
            if (!string.IsNullOrEmpty(installDir) && !installDir.EndsWith(@"\"))
            {
                installDir += @"\";
            }
            var files = SafeGetFiles(installDir, "*", SearchOption.AllDirectories, true);
            var exePath = FindExecutable(files, componentName, compareName);

            if (!File.Exists(exePath))
            {
                session.Log("Could not find component on disk. InstallDir: {0} Calculated Path: {1}", installDir, exePath);
                return ActionResult.Success;
            }
            System.Diagnostics.Process.Start(exePath, "-forcecrash");
            return ActionResult.Success;
        }

        /// <summary>
        /// Lists files matching SearchPattern and walks subfolders itself, so an
        /// UnauthorizedAccessException drops only the folder it came from rather than the whole
        /// search. Directory.GetFiles with AllDirectories would abort instead. Other exceptions,
        /// such as a missing or empty Path, propagate. Each folder's own files come before those of
        /// its subfolders.
        /// </summary>
        public static string[] SafeGetFiles(string Path, string SearchPattern, SearchOption Option, bool bExcludeEpicTempFiles = false)
        {
            var files = new List<string>();
            try
            {
                files.AddRange(Directory.GetFiles(Path, SearchPattern, SearchOption.TopDirectoryOnly));
            }
            catch (UnauthorizedAccessException)
            {
                // note that in this extremely hacky paradigm for custom install/uninstall operations,
                // LogFile object is not part of the class, and everything's a static object.
                // in order to avoid confusion and unnecessary hackery, we're just going to not bother
                // reporting this to the MSI log. the user probably encountered basically the same thing twice.
            }

            if (Option == SearchOption.AllDirectories)
            {
                // Starts empty so an unreadable folder contributes no subfolders.
                var dirs = new string[0];
                try
                {
                    dirs = Directory.GetDirectories(Path, "*", SearchOption.TopDirectoryOnly);
                }
                catch (UnauthorizedAccessException)
                {
                    // see above, comment
                }
                foreach (var dir in dirs)
                {
                    // With the exclusion flag set, subfolders whose names end in ".egstore" or
                    // "managedArtifacts" are skipped together with everything beneath them.
                    if (!bExcludeEpicTempFiles || (!dir.EndsWith(".egstore") && !dir.EndsWith("managedArtifacts")))
                    {
                        files.AddRange(SafeGetFiles(dir, SearchPattern, Option, bExcludeEpicTempFiles));
                    }
                }
            }

            return files.ToArray();
        }
    }
}
