/*
 * Gathers machine and environment facts: network status, UI language, special folders, the system
 * drive and three machine identifiers for the disk, processor and network card. The identifier
 * getters share one switch, bEmulateCppMode. When it is set, each of them returns the same volume
 * serial number, read through the kernel32 GetVolumeInformation call. When it is clear, each
 * queries WMI or the network stack on its own. Every identifier getter catches its exceptions and
 * returns an empty string instead, so callers must treat "" as "not available".
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;                    // para informacion del equipo
using System.Net.NetworkInformation;        // para la info de red de PC(MAC address)
using System.Reflection;
using System.IO;


namespace Utility
{
    public static class Info
    {
        #region -------------------- Private Atributes --------------------

        // Obtener S/N del HD. La url es:
//https://community.dynamsoft.com/t/c-c-acquire-unique-system-volume-id-from-windows-os/205
        [DllImport("kernel32.dll")]
        private static extern
        long GetVolumeInformation(
            string PathName,
            StringBuilder VolumeNameBuffer,
            uint VolumeNameSize,
            ref uint VolumeSerialNumber,
            ref uint MaximumComponentLength,
            ref uint FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            uint FileSystemNameSize);

        #endregion

        #region -------------------- Public Methods --------------------

        public static bool IsThereInternetConnection()
        {
            // Only local interface state is checked and no host is contacted, so an adapter that
            // is up on a network with no internet access still yields true.
            foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel adapters are skipped so they cannot count as a connection;
                // the first remaining adapter that is Up ends the search.
                if (nif.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nif.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (nif.OperationalStatus == OperationalStatus.Up) return true;
            }
            return false;
        }

        public static string GetISO3Language()
        {
            // Three-letter ISO 639-2 code of the UI culture, e.g. "spa" for Spanish or "eng" for
            // English.
            return System.Globalization.CultureInfo.CurrentUICulture.ThreeLetterISOLanguageName;
        }

        private static string GetApplicationFolder()
        {
            // Directory of the assembly holding this code, which need not be the process working
            // directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static bool CreateFolderIfNotExists(string folder)
        {
            try
            {
                // Returns true both when the folder already existed and when it was created; any
                // exception, such as a null or invalid path or denied access, becomes false.
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static string GetApplicationDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string GetCommonApplicationDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        public static string GetWindowsSystemDrive()
        {
            // Example: a system directory of C:\Windows\system32 gives "C:\".
            return Path.GetPathRoot(Environment.SystemDirectory);
        }

        private static string GetCppSerialNumber()
        {
            //Cpp.
            string serialNumber = "";
            
            uint pdwVolSerialNbr = 0;
            uint pfMaxComponentLength = 0;
            uint pdwFileSystemFlags = 0;

            StringBuilder sbVolumeName = new StringBuilder(256);
            StringBuilder sbFileSystemName = new StringBuilder(256);

            // Drives are tried in the fixed order C:, D:, E:, and the first call that succeeds
            // wins. If all three fail, the empty string set above is returned.
            long hr = GetVolumeInformation(@"C:\", sbVolumeName, 
                            (uint)sbVolumeName.Capacity, ref pdwVolSerialNbr, 
                            ref pfMaxComponentLength, ref pdwFileSystemFlags, 
                            sbFileSystemName, (uint)sbFileSystemName.Capacity);
            // A nonzero low 32 bits means the call succeeded and pdwVolSerialNbr was filled; the
            // serial is printed as a signed int, so 0x80000000 becomes "-2147483648".
            if ((int)hr != 0)
            {
                serialNumber = ((int)pdwVolSerialNbr).ToString();
            }
            else
            {
                hr = GetVolumeInformation(@"D:\", sbVolumeName, 
                            (uint)sbVolumeName.Capacity, ref pdwVolSerialNbr, 
                            ref pfMaxComponentLength, ref pdwFileSystemFlags, 
                            sbFileSystemName, (uint)sbFileSystemName.Capacity);

                if ((int)hr != 0)
                {
                    serialNumber = ((int)pdwVolSerialNbr).ToString();
                }
                else
                {
                    hr = GetVolumeInformation(@"E:\", sbVolumeName, 
                            (uint)sbVolumeName.Capacity, ref pdwVolSerialNbr, 
                            ref pfMaxComponentLength, ref pdwFileSystemFlags, 
                            sbFileSystemName, (uint)sbFileSystemName.Capacity);
                    if ((int)hr != 0)
                        serialNumber = ((int)pdwVolSerialNbr).ToString();
                }
            }

            return serialNumber;
        }
        
        /// <summary>
        /// Recupera el número de serie del disco duro de un ordenador.
        /// </summary>
        /// <returns>Número de serie del disco duro</returns>
        public static string GetHDSerialNumber(bool bEmulateCppMode)
        {
            // In emulation mode the result is the volume serial number of C:, D: or E:, not a
            // property of the disk drive.
            if (bEmulateCppMode)
            {
                return GetCppSerialNumber();
            }
            else
            {
                try
                {
                    string serialNumber = "";
                    ManagementClass m = new ManagementClass("Win32_DiskDrive");

                    foreach (ManagementObject mo in m.GetInstances())
                    {
                        if (serialNumber == "")
                        {
                            try
                            {
                                // A drive whose Signature is missing makes ToString throw; the
                                // empty catch moves on to the next drive, and the first drive that
                                // yields a value ends the loop.
                                serialNumber = mo["Signature"].ToString();
                                break;
                            }
                            catch
                            {
                            }
                        }
                    }
                    return serialNumber;

                }
                catch
                {
                    // Failures of the WMI query itself, e.g. when the service cannot be reached,
                    // end up here.
                    return "";
                }
            }
        }

        /// <summary>
        /// Recupera el identificador del procesador de un ordenador.
        /// </summary>
        /// <returns>Identificador del procesador.</returns>
        public static string GetCPUId(bool bEmulateCppMode)
        {
            // Returns the same volume serial as GetHDSerialNumber and GetMacAddress in emulation
            // mode, so all three identifiers are equal then.
            if (bEmulateCppMode)
            {
                return GetCppSerialNumber();
            }
            else
            {
                try
                {
                    string cpuInfo = string.Empty;
                    ManagementClass mc = new ManagementClass("Win32_Processor");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        // A null ProcessorId on the first processor throws and is caught by the
                        // outer catch, so the method returns "" without trying later processors.
                        if (cpuInfo == string.Empty)
                        {
                            // only return cpuInfo from first CPU
                            cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                        }
                    }

                    return cpuInfo;
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Recupera la versión del sistema operativo.
        /// </summary>
        /// <returns>Versión del sistema operativo.</returns>
        public static string GetOS()
        {
            return Environment.OSVersion.ToString();
        }

        /// <summary>
        /// Recupera el número de serie de la tarjeta de red del equipo,
        /// en concreto recupera la MAC Address
        /// </summary>
        public static string GetMacAddress(bool bEmulateCppMode)
        {
            // Emulation mode again returns the volume serial, not any network address.
            if (bEmulateCppMode)
            {
                return GetCppSerialNumber();
            }
            else
            {
                try
                {
                    string macAddresses = string.Empty;
                    long maxSpeed = -1;

                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // PhysicalAddress.ToString gives hex digits without separators: 12
                        // characters for a 6-byte address, and an empty string for an interface
                        // without one.
                        string tempMac = nic.GetPhysicalAddress().ToString();
                        // The interface with the highest reported Speed wins, and ties keep the
                        // first one seen. Example: Ethernet at 1000000000 and Wi-Fi at 300000000
                        // gives the Ethernet MAC. Because the test is strict and maxSpeed starts
                        // at -1, an interface reporting -1 is never picked.
                        if (nic.Speed > maxSpeed &&
                            !string.IsNullOrEmpty(tempMac) &&
                             tempMac.Length >= 12) // Mac should be 12 characters long, but must be >=12 for vmware
                        {
                            maxSpeed = nic.Speed;
                            macAddresses = tempMac;
                        }
                    }

                    return macAddresses;
                }
                catch
                {
                    return "";
                }
            }
        }
         
        #endregion
    }
}
