/*
 * Abandons installed items during teardown using a helper executable found in the install
 * directory named in the session's custom data. Teardown requires exactly one helper. For each
 * .egi file sitting in a .egstore folder, it runs the helper with an AbandonArtifact command whose
 * installation ID is the file's base name. A nonzero helper exit falls back to deleting <id>.egi
 * from a machine-wide data folder, while a timeout or launch error counts as failure. Every
 * decision is written to the session log.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CustomActionManaged
{
    class InstallHelperRunner
    {
        private Session InstallerSession;
        /// <summary>
        /// Machine-wide folder under CommonApplicationData where DeleteViaManualWorkaround looks
        /// for &lt;id&gt;.egi files; it is fixed once in the constructor.
        /// </summary>
        private string InstallHelperInstallDataDir;

        public InstallHelperRunner(Session session)
        {
            InstallerSession = session;
            InstallHelperInstallDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicOnlineServices", "InstallHelper", "InstalledItems");
        }

        /// <summary>
        /// Returns Failure when an abandon attempt reports failure and Success otherwise, including
        /// when no .egi files exist; a missing helper throws instead of returning.
        /// </summary>
        public ActionResult Teardown()
        {
            bool bNoErrors = true;
            CustomDataHelper CustomData = new CustomDataHelper(InstallerSession);
            string installDir = CustomData.GetValue("InstallDir");
            string executable = CustomData.GetValue("Executable");

            string[] AllFiles = CustomActions.SafeGetFiles(installDir, "*", SearchOption.AllDirectories, true);
            string InstallHelperExe = FindExecutable(executable, AllFiles);
            // FindExecutable returns null for zero matches and throws for more than one, so
            // exactly one helper must exist anywhere under installDir for teardown to continue.
            if (string.IsNullOrEmpty(InstallHelperExe))
            {
                throw new Exception("Could not find install helper in installation folder");
            }

            string[] AllEgiFiles = CustomActions.SafeGetFiles(installDir, "*.egi", SearchOption.AllDirectories, false);
            foreach (string EgiFile in AllEgiFiles)
            {
                string Id = Path.GetFileNameWithoutExtension(EgiFile);
                // Only files directly inside a .egstore folder are abandoned:
                // C:\Games\X\.egstore\ABC.egi gives Id ABC and matches, while C:\Games\X\ABC.egi
                // is only logged and skipped.
                if (EgiFile.Replace('/', '\\').EndsWith($"\\.egstore\\{Id}.egi"))
                {
                    bNoErrors = AbandonInstallation(InstallHelperExe, Id) && bNoErrors;
                }
                else
                {
                    InstallerSession.Log("Skipping abandoning installation {0} as its EGI file is in non-standard location {1}.", Id, Path.GetDirectoryName(EgiFile));
                }
            }

            if (!bNoErrors)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Returns true when the helper exits with code 0, or when it exits nonzero and the
        /// metadata cleanup succeeds or finds nothing to delete; returns false on timeout or when
        /// starting, waiting on or killing the process throws.
        /// </summary>
        private bool AbandonInstallation(string InstallHelperExe, string InstallationId)
        {
            bool retVal = true;
            string InstallHelperParams = $"-command=\"msgType:AbandonArtifact,installationId:{InstallationId}\"";
            try
            {
                InstallerSession.Log("InstallHelperRunner: Running \"{0}\" \"{1}\"", InstallHelperExe, InstallHelperParams);
                using (Process process = Process.Start(InstallHelperExe, InstallHelperParams))
                {
                    // Waits at most 30000 ms (30 seconds); a helper still running after that is
                    // killed and the item counted as failed, with no metadata cleanup.
                    process.WaitForExit(30000);
                    if (!process.HasExited)
                    {
                        retVal = false;
                        InstallerSession.Log("InstallHelperRunner: Process {0} has timed out and will be killed.", InstallHelperExe);
                        process.Kill();
                    }
                    else if (process.ExitCode != 0)
                    {
                        InstallerSession.Log("InstallHelperRunner: Process {0} {1} exited with nonzero exit code {2}.", InstallHelperExe, InstallHelperParams, process.ExitCode);
                        retVal = DeleteViaManualWorkaround(InstallationId);
                    }
                }
            }
            catch
            {
                retVal = false;
                InstallerSession.Log("InstallHelperRunner: An unexpected error occurred executing {0} with params {1}.", InstallHelperExe, InstallHelperParams);
            }

            return retVal;
        }

        // manual workaround: delete the metadata file of the installation
        private bool DeleteViaManualWorkaround(string InstallationId)
        {
            string MetadataFilePath = Path.Combine(InstallHelperInstallDataDir, InstallationId + ".egi");

            // A missing file counts as success, so a nonzero helper exit with nothing left to
            // clean up still lets Teardown succeed.
            if (!File.Exists(MetadataFilePath))
            {
                InstallerSession.Log("InstallHelperRunner: Skipping deletion of metadata file {0} as not found on disk.", MetadataFilePath);
                return true;
            }

            try
            {
                File.Delete(MetadataFilePath);
                InstallerSession.Log("InstallHelperRunner: Deleted metadata file {0} via manual workaround.", MetadataFilePath);
            }
            catch
            {
                InstallerSession.Log("InstallHelperRunner: Could not delete metadata file {0} using manual workaround.", MetadataFilePath);
                return false;
            }

            return true;
        }

        // search the given files to find the install helper location
        private string FindExecutable(string Executable, string[] AllFiles)
        {
            List<string> MatchingFiles = new List<string>();
            foreach (string FilePath in AllFiles)
            {
                // The leading backslash forces a whole file-name match: for Executable helper.exe,
                // ...\helper.exe matches but ...\myhelper.exe does not.
                if(FilePath.Replace('/', '\\').EndsWith("\\" + Executable))
                {
                    MatchingFiles.Add(FilePath);
                }
            }

            if(MatchingFiles.Count == 0)
            {
                InstallerSession.Log("FindExecutable: Skipping executable {0} as it could not be found in the install location.", Executable);
                return null;
            }
            if(MatchingFiles.Count > 1)
            {
                throw new Exception(string.Format("FindExecutable: Multiple matches found for executable {0}.", Executable));
            }
            return MatchingFiles[0];           
        }
    }
}
