/*
 * Reads string values from the 64-bit view of the HKLM and HKCU hives by calling the Win32
 * registry functions through P/Invoke. Each public method opens the subkey with query access,
 * reads the named value into a fixed buffer, closes the handle and returns the text. It returns an
 * empty string when the key or value cannot be read, so callers test for empty instead of catching
 * errors.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ZetafaxExchange
{
    /// <summary>
    /// Allows the reading of registry keys in 64-bit mode
    /// </summary>
    public class RegKeyReaderX64
    {
        // Microsoft.Win32.RegistryKey.OpenSubKey() does not work in 64-bit mode
        // So this is a work around

        #region RegKey Reader

        private static nuint HKEY_CURRENT_USER = unchecked((nuint)0x80000001L);
        /// <summary>
        /// Along with the HKCU value above, this is a predefined root-key handle of the Win32
        /// registry API, passed as hKey to RegOpenKeyEx in place of an opened key.
        /// </summary>
        private static nuint HKEY_LOCAL_MACHINE = unchecked((nuint)0x80000002L);
        private static int KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// KEY_WOW64_64KEY is combined with KEY_QUERY_VALUE so the key is opened in the 64-bit
        /// registry view rather than the redirected 32-bit view.
        /// </summary>
        private static int KEY_WOW64_64KEY = 0x0100;

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode, SetLastError = true)]
        
        private static extern int RegOpenKeyEx(
            nuint hKey,
            string subKey,
            uint options,
            int sam,
            out nuint phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
        
        private static extern int RegQueryValueEx(
            nuint hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            System.Text.StringBuilder lpData,
            ref int lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]

        private static extern int RegCloseKey(nuint hKey);

        /// <summary>
        /// Retrieve value from HKLM registry key
        /// </summary>
        public static string GetHKLMKeyValue(string key, string valueName)
        {
            nuint hKey = UIntPtr.Zero;
            int ret = RegOpenKeyEx(HKEY_LOCAL_MACHINE, key, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKey);
            if (ret == 0)
            {
                uint type = 0;
                StringBuilder sbData = new StringBuilder(2048);
                // RegQueryValueExW reads lpcbData as a byte count, so this capacity of 2048 lets
                // the call write at most 2048 bytes, or 1024 UTF-16 characters. A longer value
                // makes the call return a non-zero code, and the method then returns empty.
                int size = sbData.Capacity;
                ret = RegQueryValueEx(hKey, valueName, 0, out type, sbData, ref size);
                // The handle is closed before the result is checked, so it is released on both
                // outcomes. The value type returned in type is not checked.
                RegCloseKey(hKey);
                if (ret == 0)
                    return sbData.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Retrieve value from HKCU registry key
        /// </summary>
        public static string GetHKCUKeyValue(string key, string valueName)
        {
            nuint hKey = UIntPtr.Zero;
            // Same steps as GetHKLMKeyValue, only rooted at HKCU.
            int ret = RegOpenKeyEx(HKEY_CURRENT_USER, key, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKey);
            if (ret == 0)
            {
                uint type = 0;
                StringBuilder sbData = new StringBuilder(2048);
                int size = sbData.Capacity;
                ret = RegQueryValueEx(hKey, valueName, 0, out type, sbData, ref size);
                RegCloseKey(hKey);
                if (ret == 0)
                    return sbData.ToString();
            }
            return string.Empty;
        }


        #endregion



    }
}
