/*
 * Checks whether a registry or file-system location described by a BBPATH_INFO exists. Registry
 * paths start with a full hive name and are tested first as a value (for final nodes) and then as
 * a key. File-system paths have environment variables expanded and are tested as a file for final
 * nodes, otherwise as a directory.
 */
using System;
using System.IO;

namespace PrideVex
{
    public class BBPATH_INFO
    {
        #region Properties
        public BBPATH_TYPE Type;
        public string Name;
        public string Path;
        public bool IsFinalNode;
        #endregion

        #region Public methods
        /// <summary>
        /// Returns false for a null info and for any Type other than Registry or FileSystem.
        /// </summary>
        public static bool PathExists(BBPATH_INFO info)
        {
            if (info == null)
            {
                return false;
            }

            switch (info.Type)
            {
                case BBPATH_TYPE.Registry:
                    {
                        string path = info.Path;
                        if (info.IsFinalNode)
                        {
                            // A final node is a value named by the path's last part, or a key.
                            int valueIndex = path.LastIndexOf("\\");
                            // For "HKEY_CURRENT_USER\Software\A\B" this reads value "B" under key
                            // "HKEY_CURRENT_USER\Software\A". If that value is absent, the path is
                            // then tried as a key.
                            if (valueIndex >= 0 && Microsoft.Win32.Registry.GetValue(path.Substring(0, valueIndex), path.Substring(valueIndex + 1), null) != null) return true;
                        }

                        Microsoft.Win32.RegistryKey rootKey = null;
                        // The hive is matched by prefix. A path with no recognised hive leaves
                        // rootKey null, breaks out of the switch and returns false.
                        if (path.StartsWith("HKEY_CLASSES_ROOT")) rootKey = Microsoft.Win32.Registry.ClassesRoot;
                        else if (path.StartsWith("HKEY_CURRENT_USER")) rootKey = Microsoft.Win32.Registry.CurrentUser;
                        else if (path.StartsWith("HKEY_LOCAL_MACHINE")) rootKey = Microsoft.Win32.Registry.LocalMachine;
                        else if (path.StartsWith("HKEY_USERS")) rootKey = Microsoft.Win32.Registry.Users;
                        else if (path.StartsWith("HKEY_CURRENT_CONFIG")) rootKey = Microsoft.Win32.Registry.CurrentConfig;

                        if (rootKey != null)
                        {
                            // Strips the hive name, so "HKEY_LOCAL_MACHINE\SOFTWARE\X" becomes
                            // "SOFTWARE\X", opened relative to LocalMachine.
                            int index = path.IndexOf("\\");
                            if (index >= 0)
                            {
                                path = path.Substring(index + 1);
                            }

                            // The key is opened only to test that it exists, and the using block
                            // disposes it.
                            using (var registryKey = rootKey.OpenSubKey(path))
                            {
                                return (registryKey != null);
                            }
                        }
                    }
                    break;

                case BBPATH_TYPE.FileSystem:
                    {
                        // Environment variables are expanded here only, not for registry paths.
                        string path = Environment.ExpandEnvironmentVariables(info.Path);
                        if (info.IsFinalNode) return File.Exists(path);
                        else return Directory.Exists(path);
                    }
            }

            return false;
        }
        #endregion
    }
}
