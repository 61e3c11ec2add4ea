/*
 * Checks that the current user can write into a folder by creating and deleting a uniquely named
 * file there; any failure means no.
 */
using System;
using System.IO;

namespace CustomActionManaged
{
    internal static class FolderPermissionHelper
    {
        public static bool HasWritePermissions(string Folder)
        {
            try
            {
                string probeFile = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
                using (File.Create(probeFile, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
