using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrideVex
{
    //https://blogs.msdn.microsoft.com/oldnewthing/20061103-07/?p=29133
    //https://stackoverflow.com/questions/53569978/getting-monitor-name-hardware-id-from-windows-form-application-env?rq=1
    //https://web.archive.org/web/20080209001337/http://www.microsoft.com/whdc/device/display/wddm_timing.mspx
    //https://stackoverflow.com/questions/52831873/getscreenfriendlyname-display-monitor-name
    //https://github.com/dahall/Vanara
    //https://github.com/dahall/Vanara/tree/master/PInvoke/User32
    //https://www.red-gate.com/simple-talk/blogs/measuring-windows-display-resolution/  !!!
    //https://www.red-gate.com/simple-talk/blogs/measuring-windows-display-resolution/
    //https://stackoverflow.com/questions/529730/get-direct3d-device-or-context-from-a-window-handle

    public static class ScreenInterrogatory
    {
        #region Структуры

        /// <summary>
        /// Flags for GetDisplayConfigBufferSizes and QueryDisplayConfig; both calls must get the
        /// same value or the buffer sizes will not match the query.
        /// </summary>
        public enum QUERY_DEVICE_CONFIG_FLAGS : uint
        {
            QDC_ALL_PATHS = 0x00000001,
            QDC_ONLY_ACTIVE_PATHS = 0x00000002,
            QDC_DATABASE_CURRENT = 0x00000004
        }

        /// <summary>
        /// Selects which structure DisplayConfigGetDeviceInfo fills; the header's size field must
        /// match the structure chosen here.
        /// </summary>
        public enum DISPLAYCONFIG_DEVICE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_PREFERRED_MODE = 3,
            DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME = 4,
            DISPLAYCONFIG_DEVICE_INFO_SET_TARGET_PERSISTENCE = 5,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE = 6,
            /// <summary>
            /// The FORCE_UINT32 members keep the enum four bytes wide, matching the native layout.
            /// </summary>
            DISPLAYCONFIG_DEVICE_INFO_FORCE_UINT32 = 0xFFFFFFFF
        }

        public struct DISPLAYCONFIG_2DREGION
        {
            public uint cx;
            public uint cy;
        }

        /// <summary>
        /// Leading header of every DisplayConfigGetDeviceInfo request; size must be the byte size
        /// of the whole request structure, not just the header.
        /// </summary>
        public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public DISPLAYCONFIG_DEVICE_INFO_TYPE type;
            public uint size;
            public LUID adapterId;
            public uint id;
        }

        public enum DISPLAYCONFIG_MODE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1,
            DISPLAYCONFIG_MODE_INFO_TYPE_TARGET = 2,
            DISPLAYCONFIG_MODE_INFO_TYPE_FORCE_UINT32 = 0xFFFFFFFF
        }

        /// <summary>
        /// One entry of the mode array; infoType tells whether modeInfo holds a source or a target
        /// mode.
        /// </summary>
        public struct DISPLAYCONFIG_MODE_INFO
        {
            public DISPLAYCONFIG_MODE_INFO_TYPE infoType;
            public uint id;
            public LUID adapterId;
            public DISPLAYCONFIG_MODE_INFO_UNION modeInfo;
        }

        public enum DISPLAYCONFIG_PIXELFORMAT : uint
        {
            DISPLAYCONFIG_PIXELFORMAT_8BPP = 1,
            DISPLAYCONFIG_PIXELFORMAT_16BPP = 2,
            DISPLAYCONFIG_PIXELFORMAT_24BPP = 3,
            DISPLAYCONFIG_PIXELFORMAT_32BPP = 4,
            DISPLAYCONFIG_PIXELFORMAT_NONGDI = 5,
            DISPLAYCONFIG_PIXELFORMAT_FORCE_UINT32 = 0xffffffff
        }

        public struct DISPLAYCONFIG_RATIONAL
        {
            public uint Numerator;
            public uint Denominator;
        }

        public enum DISPLAYCONFIG_ROTATION : uint
        {
            DISPLAYCONFIG_ROTATION_IDENTITY = 1,
            DISPLAYCONFIG_ROTATION_ROTATE90 = 2,
            DISPLAYCONFIG_ROTATION_ROTATE180 = 3,
            DISPLAYCONFIG_ROTATION_ROTATE270 = 4,
            DISPLAYCONFIG_ROTATION_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_SCALING : uint
        {
            DISPLAYCONFIG_SCALING_IDENTITY = 1,
            DISPLAYCONFIG_SCALING_CENTERED = 2,
            DISPLAYCONFIG_SCALING_STRETCHED = 3,
            DISPLAYCONFIG_SCALING_ASPECTRATIOCENTEREDMAX = 4,
            DISPLAYCONFIG_SCALING_CUSTOM = 5,
            DISPLAYCONFIG_SCALING_PREFERRED = 128,
            DISPLAYCONFIG_SCALING_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_SCANLINE_ORDERING : uint
        {
            DISPLAYCONFIG_SCANLINE_ORDERING_UNSPECIFIED = 0,
            DISPLAYCONFIG_SCANLINE_ORDERING_PROGRESSIVE = 1,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED = 2,
            /// <summary>
            /// INTERLACED and INTERLACED_UPPERFIELDFIRST share the value 2, so a value of 2 cannot
            /// be told apart by name.
            /// </summary>
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_UPPERFIELDFIRST = 2,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_LOWERFIELDFIRST = 3,
            DISPLAYCONFIG_SCANLINE_ORDERING_FORCE_UINT32 = 0xFFFFFFFF
        }

        public struct DISPLAYCONFIG_SOURCE_MODE
        {
            public uint width;
            public uint height;
            public DISPLAYCONFIG_PIXELFORMAT pixelFormat;
            public POINTL position;
        }

        /// <summary>
        /// Unicode charset is required so the fixed-length name fields marshal as UTF-16 wide
        /// chars, 64 and 128 characters long.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS flags;
            public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            public ushort edidManufactureId;
            public ushort edidProductCodeId;
            public uint connectorInstance;
            /// <summary>
            /// ByValTStr with SizeConst fixes the inline buffer length; changing it shifts the size
            /// sent in the header and the call fails.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
        }

        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS
        {
            public uint value;
        }

        public struct DISPLAYCONFIG_TARGET_MODE
        {
            public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
        }

        public enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
        {
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER = 0xFFFFFFFF,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HD15 = 0,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SVIDEO = 1,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPOSITE_VIDEO = 2,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPONENT_VIDEO = 3,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DVI = 4,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HDMI = 5,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_LVDS = 6,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_D_JPN = 8,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDI = 9,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EXTERNAL = 10,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EXTERNAL = 12,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED = 13,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDTVDONGLE = 14,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_MIRACAST = 15,
            /// <summary>
            /// INTERNAL is a high-bit flag; OTHER and FORCE_UINT32 share 0xFFFFFFFF.
            /// </summary>
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_FORCE_UINT32 = 0xFFFFFFFF
        }

        public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
        {
            public UInt64 pixelRate;
            public DISPLAYCONFIG_RATIONAL hSyncFreq;
            public DISPLAYCONFIG_RATIONAL vSyncFreq;
            public DISPLAYCONFIG_2DREGION activeSize;
            public DISPLAYCONFIG_2DREGION totalSize;
            public uint videoStandard;
            public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
        }

        /// <summary>
        /// Private fields still take part in marshalling; they are kept so the struct has the
        /// native field order and size, and removing them breaks the layout.
        /// </summary>
        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            private DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            private DISPLAYCONFIG_ROTATION rotation;
            private DISPLAYCONFIG_SCALING scaling;
            private DISPLAYCONFIG_RATIONAL refreshRate;
            private DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
            /// <summary>
            /// Native BOOL is four bytes; the Bool marshal attribute keeps the field at that width.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)] public bool targetAvailable;
            public uint statusFlags;
        }

        public struct DISPLAYCONFIG_PATH_SOURCE_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint statusFlags;
        }

        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
            public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
            public uint flags;
        }

        /// <summary>
        /// Both modes overlay offset 0, as a native union; read only the member that infoType
        /// names.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DISPLAYCONFIG_MODE_INFO_UNION
        {
            [FieldOffset(0)] public DISPLAYCONFIG_TARGET_MODE targetMode;
            [FieldOffset(0)] public DISPLAYCONFIG_SOURCE_MODE sourceMode;
        }

        /// <summary>
        /// Index values for GetDeviceCaps. DESKTOP* give the physical resolution, HORZRES and
        /// VERTRES the resolution seen by a DPI-unaware process.
        /// </summary>
        private enum DeviceCap : int
        {
            /// <summary>
            /// Horizontal width in pixels
            /// </summary>
            HORZRES = 8,
            /// <summary>
            /// Vertical height in pixels
            /// </summary>
            VERTRES = 10,
            /// <summary>
            /// Vertical height of entire desktop in pixels
            /// </summary>
            DESKTOPVERTRES = 117,
            /// <summary>
            /// Horizontal width of entire desktop in pixels
            /// </summary>
            DESKTOPHORZRES = 118
        }

        /// <summary>
        /// 64-bit adapter identifier split into two halves; it is copied back unchanged, never
        /// interpreted.
        /// </summary>
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        public struct POINTL
        {
            private int x;
            private int y;
        }
        #endregion

        #region Функции

        public const int ERROR_SUCCESS = 0;

        /// <summary>
        ///     The GetDisplayConfigBufferSizes function retrieves the size of the buffers that are required to call the
        ///     QueryDisplayConfig function.
        /// </summary>
        /// <param name="flags">
        ///     Indicate whether to retrieve the configuration information for recently supplied valid modes,
        ///     just valid modes, or all modes. This parameter must be one of the following constants.
        /// </param>
        /// <param name="numPathArrayElements">
        ///     The number of array elements required in the buffer that is pointed to by the pathArray parameter of the
        ///     QueryDisplayConfig function.
        /// </param>
        /// <param name="numModeInfoArrayElements">
        ///     The number of array elements required in the buffer that is pointed to by the modeInfoArray parameter of the
        ///     QueryDisplayConfig function.
        /// </param>
        /// <returns>If the function succeeds, the return value is ERROR_SUCCESS.</returns>
        [DllImport("user32.dll", ExactSpelling = false, SetLastError = false)]
        public static extern int GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS flags,
            out uint numPathArrayElements, out uint numModeInfoArrayElements);

        /// <summary>
        ///     The QueryDisplayConfig function retrieves information about all possible display paths for all display devices, or
        ///     views, in the current setting.
        /// </summary>
        /// <param name="flags">Determines which paths to query.</param>
        /// <param name="numPathArrayElements">
        ///     [in, out] Specifies the number of elements in the array buffer that pathArray points to.
        ///     The caller should always pass in the numPathArrayElements value that was set by the system when it called
        ///     GetDisplayConfigBufferSizes. When the function returns successfully, numPathArrayElements is set to the number of
        ///     valid array elements that the pathArray buffer contains after the function completes.
        /// </param>
        /// <param name="PathInfoArray">
        ///     [out] Pointer to an array of DISPLAYCONFIG_PATH_INFO structures for which the caller allocates the buffer. These
        ///     data structures contain information about one path through the set of available paths in the current setting.
        /// </param>
        /// <param name="numModeInfoArrayElements">
        ///     [in, out] Specifies the number of elements in the array buffer that modeInfoArray points to.
        ///     The caller should always pass in the numModeInfoArrayElements value that was specified when it called
        ///     GetDisplayConfigBufferSizes. When the function returns successfully, numModeInfoArrayElements is set to the number
        ///     of valid array elements that the modeInfoArray buffer contains after the function completes.
        /// </param>
        /// <param name="ModeInfoArray">
        ///     [out] Pointer to an array of DISPLAYCONFIG_MODE_INFO structures for which the caller allocates
        ///     the buffer. These data structures contain information about a source mode and a target mode.
        /// </param>
        /// <param name="currentTopologyId">
        ///     [optional, out] Pointer to a DISPLAYCONFIG_TOPOLOGY_ID typed variable that the caller
        ///     allocates. The topology ID identifies the current topology. This value can be NULL.
        /// </param>
        /// <returns>If the function succeeds, the return value is ERROR_SUCCESS.</returns>
        [DllImport("user32.dll", ExactSpelling = false, SetLastError = false)]
        public static extern int QueryDisplayConfig(
            QUERY_DEVICE_CONFIG_FLAGS flags,
            ref uint numPathArrayElements,
            [Out] DISPLAYCONFIG_PATH_INFO[] PathInfoArray,
            ref uint numModeInfoArrayElements,
            [Out] DISPLAYCONFIG_MODE_INFO[] ModeInfoArray,
            IntPtr currentTopologyId // May be NULL
        );

        /// <summary>
        ///     The DisplayConfigGetDeviceInfo function retrieves display configuration information about the device.
        /// </summary>
        /// <param name="deviceName">[in, out]Pointer to a DISPLAYCONFIG_DEVICE_INFO_HEADER structure.</param>
        /// <returns>
        ///     If the function succeeds, the return value is ERROR_SUCCESS. If either the DISPLAYCONFIG_DEVICE_INFO_HEADER
        ///     structure that is pointed to by requestPacket is NULL or the function fails, the return value is an error code.
        /// </returns>
        [DllImport("user32.dll", ExactSpelling = false)]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName);

        #region DeviceCaps

        [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateDC(string lpszDriver, string lpszDeviceName, string lpszOutput,
            IntPtr devMode);

        [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DeleteDC(IntPtr hDC);

        [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetDeviceCaps(IntPtr hDC, int nIndex);

        /// <summary>
        ///     The GetDC function retrieves a handle to a display device context (DC) for the client area of a specified window or
        ///     for the entire screen.
        /// </summary>
        /// <param name="hWnd">A handle to the window whose DC is to be retrieved. If this value is NULL, GetDC retrieves the DC for the entire screen.</param>
        /// <returns>
        ///     The handle to the DC for the specified window's client area indicates success. NULL indicates failure.On
        ///     Windows Vista and later, this function can return NULL if called from a session in a different desktop integrity
        ///     level. Extended error status is not available.
        /// </returns>
        [DllImport("user32.dll", SetLastError = false)]
        public static extern IntPtr GetDC(IntPtr hWnd);

        /// <summary>
        ///     The ReleaseDC function releases a device context (DC), freeing it for use by other applications.The effect of the
        ///     ReleaseDC function depends on the type of DC. It frees only common and window DCs. It has no effect on class or
        ///     private DCs.
        /// </summary>
        /// <param name="hWnd">A handle to the window whose DC is to be released.</param>
        /// <param name="hDc">A handle to the DC to be released.</param>
        /// <returns>
        ///     If the DC was released, the return value is 1. If the DC was not released, the return value is zero. If the DC
        ///     was not released, the return value is zero. If the DC handle is invalid, the return value is -1.
        /// </returns>
        [DllImport("user32.dll", SetLastError = false)]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

        /// <summary>
        /// The Point is passed by value as two ints, matching the native POINT.
        /// </summary>
        [DllImport("User32.dll", ExactSpelling = false)]
        private static extern IntPtr MonitorFromPoint([In] Point pt, [In] uint dwFlags);


        /// <param name="hmonitor">
        /// Handle of monitor for which to query DPI info.
        /// </param>        
        /// <param name="dpiType">Type of DPI being requested.</param>
        /// <param name="dpiX">
        /// The value of the horizontal DPI.
        /// </param>       
        /// <param name="dpiY">
        /// The value of the vertical DPI.
        /// </param>
        /// <returns>
        /// This function returns an HRESULT value. 
        /// </returns>      
        [DllImport("Shcore.dll", ExactSpelling = false)]
        private static extern IntPtr GetDpiForMonitor([In] IntPtr hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// Values follow the native MONITOR_DPI_TYPE order; they are passed through as is.
        /// </summary>
        internal enum DpiType
        {
            /// <summary>Matches MDT_EFFECTIVE_DPI</summary>
            Effective = 0,
            /// <summary>Matches MDT_ANGULAR_DPI</summary>
            Angular = 1,
            /// <summary>Matches MDT_RAW_DPI</summary>
            Raw = 2
        }

        #endregion

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Вернуть FriendlyName выбранного id монитора
        /// </summary>
        /// <returns>Либо найденное название монитора либо пустая строка</returns>
        private static string MonitorFriendlyName(LUID adapterId, uint targetId)
        {
            // The header size must be the size of the full request structure or the call returns
            // an error.
            DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName = new DISPLAYCONFIG_TARGET_DEVICE_NAME
            {
                header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                {
                    size = (uint) Marshal.SizeOf(typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME)),
                    adapterId = adapterId,
                    id = targetId,
                    type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME
                }
            };

            if (DisplayConfigGetDeviceInfo(ref deviceName) != ERROR_SUCCESS)
            {
                return "";
            }

            return deviceName.monitorFriendlyDeviceName;
        }

        /// <summary>
        /// Получить все названия мониторов в системе
        /// </summary>
        private static IEnumerable<string> GetAllMonitorsFriendlyNames()
        {
            uint pathCount, modeCount;

            // Check how big the array should be
            if (GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount)
            == ERROR_SUCCESS)
            {
                // Allocate the path and mode arrays
                DISPLAYCONFIG_PATH_INFO[] displayPaths = new DISPLAYCONFIG_PATH_INFO[pathCount];
                DISPLAYCONFIG_MODE_INFO[] displayModes = new DISPLAYCONFIG_MODE_INFO[modeCount];

                // Get all active paths and their modes
                if (QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, ref pathCount, displayPaths,
                    ref modeCount, displayModes, IntPtr.Zero) == ERROR_SUCCESS)
                {
                    // Only modeCount, as updated by QueryDisplayConfig, is valid; entries past it
                    // may be left as defaults.
                    for (var i = 0; i < modeCount; i++)
                    {
                        // Source modes carry no monitor, so only target entries give a name.
                        if (displayModes[i].infoType == DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_TARGET)
                        {
                            yield return MonitorFriendlyName(displayModes[i].adapterId, displayModes[i].id);
                        }
                    }
                }
            }
        }
        #endregion

        #region Методы экстеншны

        /// <summary>
        /// вернуть DeviceFriendlyName монитора на выбранном экране
        /// </summary>
        /// <returns>Либо приятное название монитора либо name экрана либо null</returns>
        public static string DeviceFriendlyName(this Screen screen)
        {
            // Materialized once so every index below looks into the same snapshot.
            var friendlyNames = GetAllMonitorsFriendlyNames().ToArray();

            for (var i = 0; i < Screen.AllScreens.Length; i++)
            {
                if (Equals(screen, Screen.AllScreens[i]))
                {
                    var screenName = screen.DeviceName;

                    // DeviceName looks like a path with backslashes; only the part after the last
                    // one is kept, e.g. "\\.\DISPLAY2" becomes "DISPLAY2".
                    var lastIndex = screenName.LastIndexOf("\\");
                    if (lastIndex >= 0)
                    {
                        screenName = screenName.Substring(lastIndex + 1);
                    }

                    var friendlyName = "";
                    // The name list can be shorter than the screen list; in that case the bare
                    // screen name is used.
                    if (friendlyNames != null && i < friendlyNames.Count())
                    {
                        friendlyName = friendlyNames[i];
                    }

                    if (string.IsNullOrEmpty(friendlyName))
                    {
                        return screenName;
                    }

                    return friendlyName + " (" + screenName + ")";
                }
            }

            // Reached only when the screen is not in Screen.AllScreens, for example after the
            // display was removed.
            return null;
        }

        /// <summary>
        /// Вернуть расширение DPI монитора на выбранном экране
        /// </summary>
        public static System.Windows.Point GetScale(this Screen screen)
        {
            // A DC created for the named display; it must be freed with DeleteDC, not ReleaseDC.
            var dc = CreateDC(screen.DeviceName, "", "", IntPtr.Zero);
            var nativeVResol = GetDeviceCaps(dc, (int) DeviceCap.DESKTOPVERTRES);
            var nativeHResol = GetDeviceCaps(dc, (int) DeviceCap.DESKTOPHORZRES);
            var nativeVResolLogic = GetDeviceCaps(dc, (int) DeviceCap.VERTRES);
            var nativeHResolLogic = GetDeviceCaps(dc, (int) DeviceCap.HORZRES);
            DeleteDC(dc);
            // The logical values are the divisors; if CreateDC fails they can be 0 and the double
            // division gives Infinity or NaN instead of throwing.
            return new System.Windows.Point((double) nativeHResol / nativeHResolLogic, (double) nativeVResol / nativeVResolLogic);
        }

        /// <summary>
        /// вернуть DPI для монитора на выбранном экране
        /// </summary>
        /// <returns>Если ОС до 8.1 - будет вернувшее значение DPI главного монитора</returns>
        public static Point GetDpi(this Screen screen)
        {
            // GetDpiForMonitor lives in Shcore.dll, which exists only on 8.1 and later; calling it
            // earlier would fail to load.
            if (IsEightOneOrNewer)
            {
                uint dpiX, dpiY;
                // The point is set one pixel inside the top-left corner so it lands on this
                // screen. Flag 2 asks for the nearest monitor, so a handle is always returned.
                GetDpiForMonitor(MonitorFromPoint(
                    new Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1), 2)
                    , DpiType.Effective, out dpiX, out dpiY);
                // The HRESULT is ignored; on failure dpiX and dpiY stay at whatever the out values
                // hold.
                return new Point((int) dpiX, (int) dpiY);
            }
            else
            {
                // On older systems DPI is system-wide, so the whole-screen DC gives the same value
                // for every monitor.
                var dc = GetDC(IntPtr.Zero);
                if (dc != IntPtr.Zero)
                {
                    // 88 - LOGPIXELSX, 90 - LOGPIXELSY
                    var dO = GetDeviceCaps(dc, 88);
                    var cap = GetDeviceCaps(dc, 90);
                    ReleaseDC(IntPtr.Zero, dc);
                    return new Point(dO, cap);
                }

                // 96 is the standard 100% DPI, used when no screen DC is available.
                return new Point(96, 96);
            }
        }

        /// <summary>
        /// Cached on first read; no lock is needed because every thread computes the same value.
        /// </summary>
        internal static bool? _isEightOneOrNewer;

        internal static bool IsEightOneOrNewer
        {
            get 
            {
                if (!_isEightOneOrNewer.HasValue)
                {
                    var osVer = Environment.OSVersion.Version;
                    // Примечание: На Windows 7 и RTM Windows 8 *, Возвращение. Атрибут совместимости
                    // для принятия версии ОС больше не поддерживается.
                    // так что это будет возвращать старые версии Windows 8 (или Vista и более поздние версии).
                    // Этого достаточно для наших нужд.
                    _isEightOneOrNewer = ((osVer.Major == 6) && (3 <= osVer.Minor)) || (7 <= osVer.Major);
                }
                return _isEightOneOrNewer.Value;
            }
        }

        #endregion
    }
}
