/*
 * Deletes files and directory trees with retries, logging through an installer session when one
 * has been stored in CustomActionSession. SafeDeleteDirectory checks the path, and
 * RecursivelyDeleteDirectory removes each file with SafeDeleteFile. It then descends into
 * subdirectories and finally removes the emptied directory with SafeDeleteEmptyDirectory. Each
 * delete is tried up to ten times with 100 ms pauses, and a missing target counts as success.
 */
using System;
using System.IO;
using System.Threading;

namespace CustomActionManaged
{
    internal class InternalUtils
    {
        /// <summary>
        /// Shared by every static method here; while it is null, Log writes nothing.
        /// </summary>
        private static Microsoft.Deployment.WindowsInstaller.Session customActionSession = null;
        public static Microsoft.Deployment.WindowsInstaller.Session CustomActionSession
        {
            get { return InternalUtils.customActionSession; }
            set { InternalUtils.customActionSession = value; }
        }

        private static void Log(string Msg, params object[] Args)
        {
            if ((CustomActionSession != null) && !string.IsNullOrEmpty(Msg))
                CustomActionSession.Log(Msg, Args);
        }

        /// <summary>
        /// Clears ReadOnly first because File.Delete refuses read-only files. An exception counts
        /// as failure only if the file still exists afterwards. Pauses follow every failed attempt
        /// except the tenth, so a file that never goes away costs ten tries and nine 100 ms sleeps
        /// before false is returned.
        /// </summary>
        public static bool SafeDeleteFile(string Path, bool bQuiet = false)
        {
            if (bQuiet == false)
            {
                Log("SafeDeleteFile {0}", Path);
            }

            int MaxRetries = 10;
            int RetryCount = 0;
            bool bSuccess = true;
            Exception LastException = null;

            do
            {
                bSuccess = true;
                try
                {
                    if (File.Exists(Path))
                    {
                        FileAttributes attributes = File.GetAttributes(Path);
                        if ((attributes & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(Path, attributes & ~FileAttributes.ReadOnly);
                        }
                        File.Delete(Path);
                    }
                }
                catch (Exception ex)
                {
                    // Check to see if the file still exists
                    if (File.Exists(Path))
                    {
                        bSuccess = false;
                    }

                    LastException = ex;
                }

                if (bSuccess == false && RetryCount + 1 < MaxRetries)
                {
                    Thread.Sleep(100);
                }

                if (bSuccess == true)
                {
                    break;
                }
            } while (++RetryCount < MaxRetries);

            if (bSuccess == false && LastException != null)
            {
                // This failure line is written even when bQuiet is true; bQuiet only mutes the
                // entry message.
                Log("Failed to delete file {0} in {1} attempts. : {2}", Path, MaxRetries, LastException.Message);
            }

            return bSuccess;
        }

        /// <summary>
        /// Contents go first because SafeDeleteEmptyDirectory uses the non-recursive
        /// Directory.Delete, which fails on a non-empty directory. The first file or subdirectory
        /// that cannot be removed returns false at once, leaving the rest in place. Exceptions from
        /// GetFiles or GetDirectories are not caught here and reach the caller.
        /// </summary>
        private static bool RecursivelyDeleteDirectory(string Path, bool bQuiet = false)
        {
            if (bQuiet == false)
            {
                Log("RecursivelyDeleteDirectory {0}", Path);
            }

            string[] files = Directory.GetFiles(Path);
            foreach (string file in files)
            {
                if (SafeDeleteFile(file, bQuiet) == false)
                {
                    return false;
                }
            }

            string[] dirs = Directory.GetDirectories(Path);
            foreach (string dir in dirs)
            {
                if (RecursivelyDeleteDirectory(dir, bQuiet) == false)
                {
                    return false;
                }
            }

            return SafeDeleteEmptyDirectory(Path, bQuiet);
        }

        /// <summary>
        /// Returns true once the directory is gone, including when it never existed. Unlike
        /// SafeDeleteFile, it sleeps after any failed attempt where the directory remains, the
        /// tenth included.
        /// </summary>
        public static bool SafeDeleteEmptyDirectory(string Path, bool bQuiet = false)
        {
            if (bQuiet == false)
            {
                Log("SafeDeleteEmptyDirectory {0}", Path);
            }

            int MaxRetries = 10;
            int RetryCount = 0;
            bool bExists = true;
            Exception LastException = null;

            do
            {
                bExists = Directory.Exists(Path);
                if (bExists == true)
                {
                    try
                    {
                        Directory.Delete(Path);
                    }
                    catch (Exception ex)
                    {
                        if (Directory.Exists(Path))
                        {
                            Thread.Sleep(100);
                        }

                        bExists = Directory.Exists(Path);
                        LastException = ex;
                    }
                }

                if (bExists == false)
                {
                    break;
                }
            } while (++RetryCount < MaxRetries);

            if (bExists == true && LastException != null)
            {
                Log("Failed to delete directory {0} in {1} attempts. {2}", Path, MaxRetries, LastException.Message);
            }

            return (bExists == false);
        }

        public static bool SafeDeleteDirectory(string Path, bool bQuiet = false)
        {
            if (bQuiet == false)
            {
                Log("SafeDeleteDirectory {0}", Path);
            }

            // An absent path counts as success without entering the recursive walk.
            if (Directory.Exists(Path) == false)
            {
                return true;
            }

            return RecursivelyDeleteDirectory(Path, bQuiet);
        }
    }
}
