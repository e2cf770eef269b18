/*
 * Builds a machine identifier from WMI hardware data and exposes it both as a Guid hashed with MD5
 * and as a long folded from a SHA-256 digest. GenerateId joins three strings in a fixed order: the
 * computer-system product UUID, the first baseboard's manufacturer, product and serial, and the
 * serial of the physical disk that holds the system drive. It then ASCII-encodes the result and
 * hashes it with the algorithm the caller passes in. Each WMI helper logs failures and returns ""
 * instead of throwing, so a source that cannot be read adds nothing rather than stopping the
 * build. Both values are computed on first read and cached in static fields.
 */
using System;
using System.Management;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using BBLogLibraryCore;
using System.IO;

namespace PrideVex
{
    class BBHardwareId
    {
        /// <summary>
        /// Guid.Empty means "not computed yet"; the first read of Value fills this field, and later
        /// reads return the cached Guid for the rest of the process.
        /// </summary>
        static Guid _value = Guid.Empty;

        internal static Guid Value
        {
            get
            {
                if (_value == Guid.Empty)
                {
                    _value = GenerateIdGuid();
                }
                return _value;
            }
        }
        static Guid GenerateIdGuid()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Guid ret;
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // MD5 produces 16 bytes, exactly the length the Guid(byte[]) constructor needs;
                // any other length would throw ArgumentException.
                ret = new Guid(GenerateId(md5));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return ret;
        }

        /// <summary>
        /// Zero means "not computed yet". If the fold in GenerateIdLong ever came out as 0,
        /// LongValue would recompute the id on every read, getting the same 0 each time.
        /// </summary>
        static long _longValue = 0;
        internal static long LongValue
        {
            get
            {
                if (_longValue == 0)
                {
                    _longValue = GenerateIdLong();
                }
                return _longValue;
            }
        }
        static long GenerateIdLong()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            byte[] id;
            using (SHA256 hash = new SHA256CryptoServiceProvider())
            {
                id = GenerateId(hash);
            }
            // A SHA-256 digest is 32 bytes, which is four 8-byte words at offsets 0, 8, 16 and 24.
            // The words at offsets 0, 8 and 24 are read in the platform's byte order.
            long id64_1 = BitConverter.ToInt64(id, 0);
            long id64_2 = BitConverter.ToInt64(id, 8);
            long id64_4 = BitConverter.ToInt64(id, 24);
            // Example of the XOR fold: words 0x0F, 0xF0 and 0xFF give 0x0F^0xF0 = 0xFF, then
            // 0xFF^0xFF = 0. This shows a zero result is possible, which is the case the sentinel
            // in LongValue treats as "not computed".
            long id64 = id64_1 ^ id64_2 ^ id64_4;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return id64;
        }

        static byte[] GenerateId(HashAlgorithm hash)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The parts are joined with no separator, in the order UUID, baseboard, disk. Changing
            // that order, or the set of parts, changes both derived ids for every machine.
            string val = csUUID() + baseId() + diskId();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Got val");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
            // ASCIIEncoding replaces each non-ASCII character with '?', so hardware strings that
            // differ only in such characters encode to the same bytes.
            ASCIIEncoding encoding = new ASCIIEncoding();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
            byte[] bytes = encoding.GetBytes(val);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
            byte[] hashBytes = hash.ComputeHash(bytes);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return hashBytes;
        }

        /// <summary>
        /// Prefers UniqueId, then ProcessorId. Only when both are empty does it fall back to Name,
        /// or to Manufacturer if Name is also empty, and then append MaxClockSpeed.
        /// </summary>
        static string cpuId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            //Uses first CPU identifier available in order of preference
            //Don't get all identifiers, as very time consuming
            string retVal = identifier("Win32_Processor", new string[] { "UniqueId" });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
            if (retVal == "") //If no UniqueID, use ProcessorID
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                retVal = identifier("Win32_Processor", new string[] { "ProcessorId" });
                if (retVal == "") //If no ProcessorId, use Name
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                    retVal = identifier("Win32_Processor", new string[] { "Name" });
                    if (retVal == "") //If no Name, use Manufacturer
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                        retVal = identifier("Win32_Processor", new string[] { "Manufacturer" });
                    }
                    //Add clock speed for extra security
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                    // Trace: UniqueId "", ProcessorId "", Name "N" and MaxClockSpeed "30" give
                    // "N30". If ProcessorId is "P" instead, the result is just "P" with no clock
                    // speed.
                    retVal += identifier("Win32_Processor", new string[] { "MaxClockSpeed" });
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return retVal;
        }


        static string csUUID()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Only one property is read, so the result is the first instance's trimmed UUID, or ""
            // if no instance yields a non-empty value or the query fails.
            string retVal = identifier("Win32_ComputerSystemProduct", new string[] { "UUID" });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return retVal;
        }

        static string baseId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The three values are joined without a separator: "A", "B" and "C" give "ABC". An
            // instance where any of the three is null throws inside identifier and is skipped.
            string retVal = identifier("Win32_BaseBoard", new string[] { "Manufacturer", "Product", "SerialNumber" });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return retVal;
        }

        /// <summary>
        /// Walks each physical disk, then its partitions, then their logical disks through WMI
        /// associations. It returns the trimmed SerialNumber of the first physical disk that has a
        /// logical disk matching the system drive. The result is "" when nothing matches or any
        /// step throws.
        /// </summary>
        static string diskId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
                using (ManagementClass driveClass = new ManagementClass("Win32_DiskDrive"))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                    ManagementObjectCollection driveCollection = driveClass.GetInstances();
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                    foreach (ManagementObject drive in driveCollection)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                        ManagementObjectCollection partitionCollection = drive.GetRelated("Win32_DiskPartition");
                        foreach (ManagementObject partition in partitionCollection)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                            ManagementObjectCollection logicalDriveCollection = partition.GetRelated("Win32_LogicalDisk");
                            foreach (ManagementObject logicalDrive in logicalDriveCollection)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log6");
                                // Example: a system directory on drive X: gives the root "X:\",
                                // which the trim turns into "X:", the same form as a logical
                                // disk's DeviceId. Both sides are lower-cased before the
                                // comparison.
                                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory).Trim('\\');
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log7");
                                if (logicalDrive["DeviceId"].ToString().ToLower() == systemDrive.ToLower())
                                {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");
                                    // A null SerialNumber makes ToString throw; the outer catch
                                    // logs it and the method returns "".
                                    return drive["SerialNumber"].ToString().Trim();
                                }
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log8");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");
            return "";
        }


        /// <summary>
        /// Concatenates the trimmed values of the requested properties for each instance in turn
        /// and returns the first concatenation that is not empty. It returns "" if every instance
        /// is skipped or the class cannot be queried at all.
        /// </summary>
        static string identifier(string wmiClass, params string[] wmiProperties)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
                ManagementClass mc = new ManagementClass(wmiClass);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                //Get all instances of this class, but just get first one it returns
                ManagementObjectCollection moc = mc.GetInstances();
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                foreach (ManagementObject mo in moc)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                    // This try is per instance: if a property is null, ToString throws, and that
                    // instance is logged and skipped while the scan goes on to the next one.
                    try
                    {
                        string s = "";
                        //Add all properties together, for a more unique ID (bit of a long shot)
                        foreach (string wmiProperty in wmiProperties)
                        {
                            s += mo[wmiProperty].ToString().Trim();
                        }
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                        // An instance whose values are all empty strings is also passed over in
                        // favour of the next instance.
                        if (s != "")
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");
                            return s;
                        }
                    }
                    catch (Exception eIn)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "In foreach catch block");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), eIn);
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");
            return "";
        }
    }
}
