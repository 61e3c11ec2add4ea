/*
 * Stand-in for XSharper.Core's registry helpers, handing on to Microsoft.Win32.Registry.
 * A path such as HKLM\SOFTWARE\A\ that ends in a backslash names a key; otherwise its last part
 * is a value under the key before it (HKLM\SOFTWARE\A\Name).
 */
using Microsoft.Win32;
using System;

namespace XSharper.Core
{
    public static class Utils
    {
        public static void RegistrySet(string path, object value)
        {
            Split(path, out RegistryKey root, out string keyName, out string valueName);
            using (RegistryKey key = root.CreateSubKey(keyName))
            {
                key.SetValue(valueName, value);
            }
        }

        public static object RegistryGet(string path, object defaultValue)
        {
            Split(path, out RegistryKey root, out string keyName, out string valueName);
            using (RegistryKey key = root.OpenSubKey(keyName))
            {
                return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
            }
        }

        /// <summary>
        /// Null when the key does not exist.
        /// </summary>
        public static string[] RegistryGetSubkeyNames(string path)
        {
            Split(path, out RegistryKey root, out string keyName, out string valueName);
            using (RegistryKey key = root.OpenSubKey(keyName))
            {
                return key?.GetSubKeyNames();
            }
        }

        /// <summary>
        /// Null when the key does not exist.
        /// </summary>
        public static string[] RegistryGetValueNames(string path)
        {
            Split(path, out RegistryKey root, out string keyName, out string valueName);
            using (RegistryKey key = root.OpenSubKey(keyName))
            {
                return key?.GetValueNames();
            }
        }

        /// <summary>
        /// Deletes a key with everything under it, or one value; what is not there is no error.
        /// </summary>
        public static void RegistryDelete(string path)
        {
            Split(path, out RegistryKey root, out string keyName, out string valueName);
            if (valueName.Length == 0)
            {
                root.DeleteSubKeyTree(keyName, false);
                return;
            }
            using (RegistryKey key = root.OpenSubKey(keyName, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        private static void Split(string path, out RegistryKey root, out string keyName, out string valueName)
        {
            int hiveEnd = path.IndexOf('\\');
            int valueStart = path.LastIndexOf('\\') + 1;
            string hive = path.Substring(0, hiveEnd).ToUpperInvariant();
            switch (hive)
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    root = Registry.LocalMachine;
                    break;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    root = Registry.CurrentUser;
                    break;
                default:
                    throw new ArgumentException("Unknown registry hive " + hive);
            }
            keyName = path.Substring(hiveEnd + 1, Math.Max(0, valueStart - hiveEnd - 2));
            valueName = path.Substring(valueStart);
        }
    }
}
