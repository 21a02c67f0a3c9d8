/*
 * Reads, writes and deletes values under one registry subkey, set by a base hive and a subkey
 * path. The hive defaults to HKEY_CURRENT_USER (or HKEY_LOCAL_MACHINE) and the path to "SOFTWARE".
 * Both can be changed through properties after construction, and every operation opens the path
 * again at call time. Failures are caught, reported through m_log.Error and turned into null,
 * false or 0, so no method lets a registry exception reach the caller.
 */
using System;
using Microsoft.Win32;

namespace Utility
{
    public class ModifyRegistry
    {
        private Log m_log;
        private string m_subKey = "SOFTWARE";
        private RegistryKey baseRegistryKey = Registry.CurrentUser;

        public enum REGISTRY_TYPE { LOCALMACHINE, CURRENTUSER };


        public string SubKey
        {
            get { return m_subKey; }
            set { m_subKey = value; }
        }

        public RegistryKey BaseRegistryKey
        {
            get { return baseRegistryKey; }
            set { baseRegistryKey = value; }
        }

        /// <summary>
        /// Chains to the parameterless constructor first so m_log exists before any operation; a
        /// REGISTRY_TYPE value outside the two cases leaves the default HKEY_CURRENT_USER.
        /// </summary>
        public ModifyRegistry(REGISTRY_TYPE type, string i_subKey)
            : this()
        {
            switch (type)
            {
                case REGISTRY_TYPE.LOCALMACHINE:
                    {
                        baseRegistryKey = Registry.LocalMachine;
                        break;
                    }
                case REGISTRY_TYPE.CURRENTUSER:
                    {
                        baseRegistryKey = Registry.CurrentUser;
                        break;
                    }
            }

            m_subKey = i_subKey;
        }

        public ModifyRegistry()
        {
            m_log = new Log("WINREG", "");
        }

        /// <summary>
        /// Lee una clave del registro
        /// </summary>
        public string Read(string KeyName)
        {
            RegistryKey rk = baseRegistryKey.OpenSubKey(m_subKey);
            if (rk == null)
            {
                return null;
            }
            try
            {
                // Value names are uppercased on read and write, so "Path" and "PATH" name the same
                // entry. A missing value gives null; a non-string value such as a DWORD fails the
                // cast, is logged and also gives null.
                return (string) rk.GetValue(KeyName.ToUpper());
            }
            catch (Exception ex)
            {
                m_log.Error("Read. Error: " + ex.ToString());
                return null;
            }
        }
        
        public bool Write(string KeyName, object Value)
        {
            try
            {
                // CreateSubKey makes any missing part of the path, so a write succeeds even before
                // the subkey exists.
                RegistryKey rk = baseRegistryKey.CreateSubKey(m_subKey);
                rk.SetValue(KeyName.ToUpper(), Value);
                return true;
            }
            catch (Exception ex)
            {
                m_log.Error("Write. Error: " + ex.ToString());
                return false;
            }
        }

        public bool DeleteKey(string KeyName)
        {
            try
            {
                // Removes a single value, not a key, using KeyName exactly as given without
                // uppercasing; if the value does not exist, DeleteValue throws and the method logs
                // and returns false.
                using (RegistryKey rk = baseRegistryKey.CreateSubKey(m_subKey))
                {
                    if (rk == null) return true;
                    rk.DeleteValue(KeyName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                m_log.Error("DeleteKey. Error: " + ex.ToString());
                return false;
            }
        }

        public bool DeleteSubKeyTree()
        {
            try
            {
                RegistryKey rk = baseRegistryKey;
                // Removes the subkey with all its children and values; a subkey that is already
                // gone counts as success.
                if (rk.OpenSubKey(m_subKey) != null) rk.DeleteSubKeyTree(m_subKey);
                return true;
            }
            catch (Exception ex)
            {
                m_log.Error("DeleteSubKeyTree. Error: " + ex.ToString());
                return false;
            }
        }

        public int SubKeyCount()
        {
            try
            {
                using (RegistryKey rk = baseRegistryKey.OpenSubKey(m_subKey))
                {
                    // Zero comes back for an empty subkey, for a missing one and after an error
                    // alike, so callers cannot tell these apart.
                    if (rk != null) return rk.SubKeyCount;
                }
                return 0;
            }
            catch (Exception ex)
            {
                m_log.Error("SubKeyCount. Error: " + ex.ToString());
                return 0;
            }
        }

        public int ValueCount()
        {
            try
            {
                using (RegistryKey rk = baseRegistryKey.OpenSubKey(m_subKey))
                {
                    if (rk != null) return rk.ValueCount;
                }

                return 0;

            }
            catch (Exception ex)
            {
                m_log.Error("ValueCount. Error: " + ex.ToString());
                return 0;
            }
        }
    }
}
