/*
 * Tells the launcher actions which binaries folder to try first: Win64 on a 64-bit operating
 * system, else Win32.
 */
using System;

namespace CustomActionManaged
{
    internal static class CustomEnvironmentInfo
    {
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
