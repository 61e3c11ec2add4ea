/*
 * P/Invoke wrappers over the Win32 registry API that open keys with KEY_WOW64_64KEY, so a 32-bit
 * installer process works in the 64-bit registry view instead of the redirected one. Each method
 * gets a handle, writes a string value or queries one into a 1024-character buffer and closes the
 * handle in finally.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CustomActionManaged
{
    public static class RegistryHelper
    {
        [DllImport("Advapi32.dll")]
        static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out int phkResult);

        [DllImport("Advapi32.dll")]
        static extern uint RegCreateKeyEx(UIntPtr hKey, string lpSubKey,
          IntPtr reserved, string lpClass, int dwOptions, int samDesired,
          IntPtr lpSecurityAttributes, out int phkResult, out IntPtr lpdwDisposition);

        [DllImport("Advapi32.dll")]
        static extern uint RegCloseKey(int hKey);

        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(int hKey, string lpValueName,
        int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RegSetValueEx(int hKey, string lpValueName, int Reserved, uint dwType, string lpData, uint cbData);

        /// <summary>
        /// Predefined Win32 root handles, passed as KeySection.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        /// <summary>
        /// Access masks OR'd per call: QueryValue is KEY_QUERY_VALUE, WriteKey is KEY_WRITE
        /// (standard write rights plus set-value and create-subkey), and WOW64_64Key selects the
        /// 64-bit view.
        /// </summary>
        public static int QueryValue = (0x0001);
        public static int WriteKey = (0x00020000 | 0x0006);
        public static int WOW64_64Key = (0x0100);

        /// <summary>
        /// Creates the key if it is missing, with write access in the 64-bit view, then writes
        /// Data to ValueName as a REG_SZ string; the handle is closed even if a call throws.
        /// </summary>
        public static void SetRegKey64(UIntPtr KeySection, string KeyName, string ValueName, string Data)
        {
            int intKeyHandle = 0;
            try
            {
                IntPtr dispVal;
                uint intRet;
                intRet = RegCreateKeyEx(KeySection, KeyName, IntPtr.Zero, null, 0,
                       WriteKey | WOW64_64Key, IntPtr.Zero, out intKeyHandle, out dispVal);
                // A return of 0 is ERROR_SUCCESS; any other code skips the write.
                if (intRet == 0)
                {
                    // Type 1 is REG_SZ; the size counts the UTF-16 bytes with the terminating null.
                    RegSetValueEx(intKeyHandle, ValueName, 0, 1, Data, (uint)(Data.Length + 1) * 2);
                }
            }
            finally
            {
                // A zero handle means the key was never opened, so there is nothing to close.
                if (intKeyHandle != 0)
                    RegCloseKey(intKeyHandle);
            }
        }
        /// <summary>
        /// Returns null when the key can't be opened, and otherwise the buffer text, which is empty
        /// if the value is missing; lpcbData caps the read at 1024 bytes.
        /// </summary>
        public static string GetRegKey64(UIntPtr KeySection, string KeyName, string ValueName)
        {
            int intKeyHandle = 0;
            String Data = null;

            try
            {
                if (RegOpenKeyEx(KeySection, KeyName, 0, QueryValue | WOW64_64Key, out intKeyHandle) == 0)
                {
                    uint lpType = 0;
                    uint lpcbData = 1024;
                    System.Text.StringBuilder SB = new System.Text.StringBuilder(1024);
                    RegQueryValueEx(intKeyHandle, ValueName, 0, ref lpType, SB, ref lpcbData);

                    Data = SB.ToString();
                }
            }
            finally
            {
                if (intKeyHandle != 0)
                    RegCloseKey(intKeyHandle);
            }
            return Data;
        }

    }
}
