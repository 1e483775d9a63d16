/*
 * Reads, writes and deletes string values under HKEY_CURRENT_USER\Software\DeckKeys. Read returns
 * "" for a missing key, a missing value or any exception. Write creates the key when needed and
 * stores null as "". Write and Delete log failures instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace ObdeTor.Addin.Settings
{
    /// <summary>String values kept under the current user's registry key.</summary>
    internal static class DeckKeys
    {
        public const string SubKey = "Software\\DeckKeys";

        public static string Read(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKey, false))
                {
                    if (key == null) return "";
                    object value = key.GetValue(valueName);
                    // Values of other registry types are converted to text, so a DWORD of 5 reads
                    // as "5".
                    return value == null ? "" : Convert.ToString(value);
                }
            }
            catch
            {
                // A registry error therefore looks the same to callers as a value that was never
                // written.
                return "";
            }
        }

        public static void Write(string valueName, string data)
        {
            try
            {
                // CreateSubKey opens the key when it exists and creates it otherwise, with write
                // access.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKey))
                {
                    if (key != null) key.SetValue(valueName, data ?? "", RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                Log.Error("DeckKeys.Write " + valueName, e);
            }
        }

        public static void Delete(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKey, true))
                {
                    // Passing false means deleting a value that does not exist throws no
                    // exception.
                    if (key != null) key.DeleteValue(valueName, false);
                }
            }
            catch (Exception e)
            {
                Log.Error("DeckKeys.Delete " + valueName, e);
            }
        }
    }
}
