/*
 * Edits HKEY_CLASSES_ROOT so that a COM class's CLSID key points to an AppID key with the same
 * GUID, which holds a DllSurrogate value. Enable requires the CLSID key to exist already and
 * throws otherwise. Disable tolerates keys that are missing.
 */
using Microsoft.Win32;
using System;

namespace DcAooConverter
{
    //http://stackoverflow.com/questions/9634187/register-a-net-dll-for-use-via-com
    static class ComRegistrator
    {
        /// <summary>
        /// The CLSID key's default value is copied as the AppID key's default value.
        /// </summary>
        public static void EnableDllSurrogate(Type t, string dllSurrogatePath = "")
        {
            string clsid = GetCLSID(t);
            string productName = "";
            string registryPathClsid = @"CLSID\" + clsid;
            using (RegistryKey pathClsidKey = Registry.ClassesRoot.OpenSubKey(registryPathClsid, true))
            {
                if (pathClsidKey == null)
                {
                    throw new Exception(string.Format("Unable to open reg key {0}", registryPathClsid));
                }

                // The "" default makes a missing default value come back as an empty name instead
                // of null.
                productName = pathClsidKey.GetValue("", "").ToString();
                pathClsidKey.SetValue("AppID", clsid, RegistryValueKind.String);
            }

            var registryPathAppId = @"AppID\" + clsid;
            using (RegistryKey pathAppidKey = Registry.ClassesRoot.CreateSubKey(registryPathAppId))
            {
                if (pathAppidKey == null)
                {
                    throw new Exception(string.Format("Unable to create reg key {0}", registryPathAppId));
                }

                pathAppidKey.SetValue("", productName, RegistryValueKind.String);
                pathAppidKey.SetValue("DllSurrogate", dllSurrogatePath, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Both deletions pass false, so a partly removed or never-written registration raises no
        /// error.
        /// </summary>
        public static void DisableDllSurrogate(Type t)
        {
            string clsid = GetCLSID(t);
            string registryPathClsid = @"CLSID\" + clsid;
            using (RegistryKey pathClsidKey = Registry.ClassesRoot.OpenSubKey(registryPathClsid, true))
            {
                if (pathClsidKey != null)
                {
                    pathClsidKey.DeleteValue("AppID", false);
                }
            }

            var registryPathAppId = @"AppID\" + clsid;
            Registry.ClassesRoot.DeleteSubKeyTree(registryPathAppId, false);
        }

        /// <summary>
        /// Format "B" gives the braced form, such as "{FE1216B5-C452-4AD1-8EEE-E21E30E6F84B}",
        /// which matches the registry key names.
        /// </summary>
        public static string GetCLSID(Type t)
        {
            return t.GUID.ToString("B");
        }
    }
}
