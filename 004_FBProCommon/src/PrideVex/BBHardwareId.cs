/*
 * Derives a machine identifier from WMI hardware data and exposes it as a Guid and as a long, each
 * computed on first read and cached in a static field. Both forms hash the same string: the system
 * product UUID, then the baseboard manufacturer, product and serial, then the system-drive serial,
 * joined with no separator. The Guid uses MD5 and the long folds a SHA-256 digest. Each WMI lookup
 * catches its own failures and returns an empty string, so a missing source changes the id instead
 * of throwing.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using BBLogLibraryCore;

namespace PrideVex
{
    internal class BBHardwareId
    {
        /// <summary>
        /// Guid.Empty doubles as the not-yet-computed marker, so a generated id equal to it would
        /// be recomputed on every read.
        /// </summary>
        private static Guid _value = Guid.Empty;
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

        private static Guid GenerateIdGuid()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Guid result;
            using (var md5 = MD5.Create())
            {
                // MD5 yields exactly 16 bytes, the length the Guid byte-array constructor
                // requires.
                result = new Guid(GenerateId(md5));
            }
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return result;
        }

        /// <summary>
        /// Zero marks the value as not computed, so a folded result of zero would be regenerated on
        /// each read.
        /// </summary>
        private static long _longValue = 0L;
        internal static long LongValue {
            get {
                if (_longValue == 0L) {
                    _longValue = GenerateIdLong();
                }
                return _longValue;
            }
        }

        private static long GenerateIdLong() {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            byte[] hashBytes;
            using (var sha256 = new SHA256CryptoServiceProvider()) {
                hashBytes = GenerateId(sha256);
            }

            // Each long is an 8-byte slice of one combined SHA-256 digest, whatever the names say.
            // Bytes 16 to 23 are not read, and the three slices are XORed into the result.
            long ticksFromDisk = BitConverter.ToInt64(hashBytes, 0);
            long ticksFromCpu = BitConverter.ToInt64(hashBytes, 8);
            long ticksFromBase = BitConverter.ToInt64(hashBytes, 24);
            long result = ticksFromDisk ^ ticksFromCpu ^ ticksFromBase;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return result;
        }

        /// <summary>
        /// Produce a hash of our unique machine IDs.
        /// </summary>
        private static byte[] GenerateId(HashAlgorithm hash)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Order and the lack of separators matter here. Any change, or a source flipping
            // between empty and filled, yields a different hash and so a different id.
            string machineData = csUUID() + baseId() + diskId();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Got val");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
            var encoding = new ASCIIEncoding();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
            // ASCII encoding turns any non-ASCII character into a question mark before hashing.
            byte[] message = encoding.GetBytes(machineData);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
            byte[] result = hash.ComputeHash(message);
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return result;
        }

        /// <summary>
        /// Tries UniqueId, then ProcessorId, then Name, then Manufacturer, stopping at the first
        /// non-empty value. Clock speed is appended only on the Name or Manufacturer path, so a
        /// ProcessorId hit returns that id alone.
        /// </summary>
        private static string cpuId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            //Uses first CPU identifier available in order of preference
            string retVal = identifier("Win32_Processor", "UniqueId");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
            if (retVal == "") //If no UniqueID, use ProcessorID
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                retVal = identifier("Win32_Processor", "ProcessorId");
                if (retVal == "") //If no ProcessorId, use Name
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                    retVal = identifier("Win32_Processor", "Name");
                    if (retVal == "") //If no Name, use Manufacturer
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                        retVal = identifier("Win32_Processor", "Manufacturer");
                    }

                    //Add clock speed for extra security
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                    retVal += identifier("Win32_Processor", "MaxClockSpeed");
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return retVal;
        }

        private static string csUUID()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string retVal = identifier("Win32_ComputerSystemProduct", "UUID");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return retVal;
        }

        private static string baseId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The three properties are trimmed and joined per board, and the first board whose
            // joined text is non-empty wins.
            string result = identifier("Win32_BaseBoard", "Manufacturer", "Product", "SerialNumber");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return result;
        }

        private static string diskId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
                // Walks each physical drive, then its partitions, then their logical disks, to
                // find the drive holding the system directory.
                using (var moc = new System.Management.ManagementClass("Win32_DiskDrive")) {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                    System.Management.ManagementObjectCollection instances = moc.GetInstances();
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                    foreach (System.Management.ManagementObject mo in instances) {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                        foreach (System.Management.ManagementObject partition in mo.GetRelated("Win32_DiskPartition")) {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                            foreach (System.Management.ManagementObject disk in partition.GetRelated("Win32_LogicalDisk")) {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log6");
                                // GetPathRoot gives a form like C:\ and the trim drops the
                                // backslash, so it matches DeviceId values such as C:, compared
                                // case-insensitively.
                                string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory).Trim('\\');
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log7");
                                if (disk["DeviceId"].ToString().ToLower() == root.ToLower()) {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");
                                    // Returns the serial of the physical drive, not the volume. A
                                    // null serial throws here and lands in the catch, which gives
                                    // an empty result.
                                    return mo["SerialNumber"].ToString().Trim();
                                }
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log8");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any WMI or property failure is logged and falls through to the empty return, so
                // hashing still proceeds.
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");

            return "";
        }

        /// <summary>
        /// Return a hardware identifier.
        /// </summary>
        private static string identifier(string wmiClass, params string[] wmiProperties)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
                // Properties are read in the given order and concatenated. A null property makes
                // ToString throw, and the inner catch then skips that instance rather than ending
                // the search.
                var MOC = new System.Management.ManagementClass(wmiClass);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
                System.Management.ManagementObjectCollection instances = MOC.GetInstances();
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
                foreach (System.Management.ManagementObject moItem in instances)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");
                    try
                    {
                        string id = "";
                        foreach (string result in wmiProperties)
                        {
                            id += moItem[result].ToString().Trim();
                        }

                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");
                        // An instance whose properties are all blank is passed over, so the first
                        // instance with any text is returned.
                        if (id != "")
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");

                            return id;
                        }
                    }
                    catch (Exception e)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "In foreach catch block");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures creating the class or enumerating instances are logged here, and the
                // method then returns an empty string, as in the no-match case.
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");

            return "";
        }
    }
}
