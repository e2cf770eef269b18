using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BBLogLibraryCore;
using Microsoft.Win32;
using Screen = System.Windows.Forms.Screen;

namespace PrideVex
{
    /// <summary>
    /// Shared helpers: files and folders, formatting, WPF trees and Win32 calls.
    /// </summary>
    public static class BBUtils
    {
        #region Files and folders

        /// <summary>
        /// A missing file counts as deleted. Failures are logged and give false instead of
        /// throwing.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed deleting {0}: {1}", path, e.Message);
                return false;
            }
        }

        public static bool TryCreateDirectory(string path)
        {
            try
            {
                // An existing folder is not an error.
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed creating {0}: {1}", path, e.Message);
                return false;
            }
        }

        public static bool TryDeleteDirectory(string path)
        {
            try
            {
                // Deletes recursively. A missing folder counts as success.
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return true;
            }
            catch (Exception e)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed deleting {0}: {1}", path, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes what the folder holds and keeps the folder; true when nothing was left behind.
        /// </summary>
        public static bool TryEmptyDirectory(string path)
        {
            // A missing folder gives false. Every entry is tried even after a failure, so as much
            // as possible is removed.
            if (!Directory.Exists(path))
                return false;
            bool res = true;
            foreach (var file in Directory.GetFiles(path))
                res &= TryDeleteFile(file);
            foreach (var dir in Directory.GetDirectories(path))
                res &= TryDeleteDirectory(dir);
            return res;
        }

        public static bool CopyFile(string src, string dst)
        {
            try
            {
                // Overwrites dst.
                File.Copy(src, dst, true);
                return true;
            }
            catch (Exception e)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed copying {0} to {1}: {2}", src, dst, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The native order is the new name first, then the existing file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Links dst to src (same volume), else copies it; hardLinkCreated tells which was done.
        /// </summary>
        public static bool CreateHardLinkOrCopyFile(string src, string dst, ref bool hardLinkCreated)
        {
            hardLinkCreated = false;
            try
            {
                // Failure comes back as false, not as an exception, for example across volumes or
                // when dst already exists. The file is then copied.
                hardLinkCreated = CreateHardLink(dst, src, IntPtr.Zero);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
            }
            // The copy runs only when the link was not made.
            return hardLinkCreated || CopyFile(src, dst);
        }

        public enum CreateHardLinkOrCopyFolderResult
        {
            Success,
            Error,
            CreationSucceeded,
            CreationFailed
        }

        /// <summary>
        /// Copies a folder; files under linkSubFolder (e.g. "media\") are hard-linked instead.
        /// progress(done, total) returning false stops the copy. CreationFailed: the target could
        /// not be made; CreationSucceeded: it was made but the copy stopped; Error: a file failed.
        /// </summary>
        public static CreateHardLinkOrCopyFolderResult CreateHardLinkOrCopyFolder(string src, string dst, bool recursive, bool overwrite,
            string linkSubFolder, Func<int, int, bool> progress)
        {
            if (!TryCreateDirectory(dst))
                return CreateHardLinkOrCopyFolderResult.CreationFailed;
            // Full path with exactly one trailing separator, so Substring(src.Length) yields the
            // path relative to src.
            src = Path.GetFullPath(src).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = Directory.GetFiles(src, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            // Backslashes in linkSubFolder become the platform separator so that it compares with
            // rel.
            string link = linkSubFolder?.Replace('\\', Path.DirectorySeparatorChar);
            var res = CreateHardLinkOrCopyFolderResult.Success;
            for (int n = 0; n < files.Length; n++)
            {
                // Called before each file with the count done so far. Returning false stops the
                // copy and keeps the files already copied.
                if (progress != null && !progress(n, files.Length))
                    return CreateHardLinkOrCopyFolderResult.CreationSucceeded;
                string rel = files[n].Substring(src.Length);
                string target = Path.Combine(dst, rel);
                // Existing targets are skipped unless overwrite is set.
                if (File.Exists(target) && !overwrite)
                    continue;
                // The result is ignored: a missing folder shows up as a failed copy.
                TryCreateDirectory(Path.GetDirectoryName(target));
                bool linked = false;
                // A link cannot replace an existing file, so the target is deleted first. The
                // prefix match ignores case.
                bool ok = !string.IsNullOrEmpty(link) && rel.StartsWith(link, StringComparison.OrdinalIgnoreCase)
                    ? TryDeleteFile(target) && CreateHardLinkOrCopyFile(files[n], target, ref linked)
                    : CopyFile(files[n], target);
                // One failure marks the result Error, but the remaining files are still copied.
                if (!ok)
                    res = CreateHardLinkOrCopyFolderResult.Error;
            }
            // The final call reports the total as done, e.g. (12, 12).
            progress?.Invoke(files.Length, files.Length);
            return res;
        }

        /// <summary>
        /// Takes a trailing " Copy" or " Copy (n)" off a name; index gets n (1 for a plain copy).
        /// </summary>
        public static string GetFileNameForCopy(string name, ref int index)
        {
            // The name part is lazy, so only the trailing " Copy" is taken: "A Copy Copy (2)"
            // gives "A Copy" and 2.
            var m = Regex.Match(name, @"^(?<name>.*?) Copy(?: \((?<n>\d+)\))?$");
            // When nothing matches, index keeps its value.
            if (!m.Success)
                return name;
            index = m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value) : 1;
            return m.Groups["name"].Value;
        }

        public static string GetSafeFileName(string name, bool replaceSpaces = true)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // The length is unchanged: each invalid character, and each space when replaceSpaces
            // is set, becomes '_'.
            var chars = name.Select(c => invalid.Contains(c) || (replaceSpaces && c == ' ') ? '_' : c).ToArray();
            return new string(chars);
        }

        /// <summary>
        /// The path itself if free, else the first free "name (n).ext".
        /// </summary>
        public static string GetUniqueFilePath(string path)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            // Folders count as taken too. When "b.txt" is taken this gives "b (1).txt", then "b
            // (2).txt".
            for (int n = 1; File.Exists(path) || Directory.Exists(path); n++)
                path = Path.Combine(dir, $"{name} ({n}){ext}");
            return path;
        }

        public static string GetUniqueDirectoryPath(string path)
        {
            string basePath = path;
            // The suffix goes after the whole name, so "Data.v2" gives "Data.v2 (1)".
            for (int n = 1; Directory.Exists(path) || File.Exists(path); n++)
                path = $"{basePath} ({n})";
            return path;
        }

        /// <summary>
        /// A free file path with this name in the temp folder.
        /// </summary>
        public static string GetTempFile(string name)
        {
            // Only picks the name; no file is created.
            return GetUniqueFilePath(Path.Combine(Path.GetTempPath(), name));
        }

        /// <summary>
        /// A free folder path with this name in the temp folder (not created).
        /// </summary>
        public static string GetTempDirectory(string name)
        {
            return GetUniqueDirectoryPath(Path.Combine(Path.GetTempPath(), name));
        }

        public static bool PathsEqual(string path1, string path2)
        {
            // Two empty or null paths are equal; one empty path never equals a non-empty one.
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return string.IsNullOrEmpty(path1) && string.IsNullOrEmpty(path2);
            try
            {
                // If either path cannot be made full, both are compared as given.
                path1 = Path.GetFullPath(path1);
                path2 = Path.GetFullPath(path2);
            }
            catch
            {
            }
            // Trailing separators and case are ignored, so "C:\A\" equals "c:\a".
            return string.Equals(path1.TrimEnd('\\', '/'), path2.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        static string ToHex(byte[] hash)
        {
            // Two lower-case hex digits per byte, which is 32 characters for MD5.
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// MD5 of a file as lower-case hex; null when it can't be read.
        /// </summary>
        public static string GetFileMD5(string path)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                    return ToHex(md5.ComputeHash(stream));
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                return null;
            }
        }

        /// <summary>
        /// MD5 the server gives for its file (Content-MD5, else the ETag) as lower-case hex.
        /// </summary>
        public static string GetMD5FromWebResponse(WebResponse response)
        {
            string contentMD5 = response.Headers["Content-MD5"];
            // Content-MD5 holds the 16 raw bytes in Base64. Hex makes it comparable with
            // GetFileMD5.
            if (!string.IsNullOrEmpty(contentMD5))
                return ToHex(Convert.FromBase64String(contentMD5));
            // Quotes are removed. The result is null when there is no ETag either.
            return response.Headers["ETag"]?.Trim('"').ToLowerInvariant();
        }

        /// <summary>
        /// Extracts a zip over a folder, replacing the files it holds.
        /// </summary>
        public static bool UpdateFolderFromZipArchive(string folder, string zipPath)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        string target = Path.Combine(folder, entry.FullName);
                        // Entries with an empty Name are folders.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // ExtractToFile does not create folders, so the parent is made first.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // true overwrites existing files.
                        entry.ExtractToFile(target, true);
                    }
                }
                // A failure returns false, with earlier entries already written.
                return true;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                return false;
            }
        }

        /// <summary>
        /// Gives every user full control of a file or folder.
        /// </summary>
        public static bool SetEverybodyPathAccess(string path)
        {
            try
            {
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                if (Directory.Exists(path))
                {
                    var sec = Directory.GetAccessControl(path);
                    // On a folder, the rule is inherited by its files and subfolders.
                    sec.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    Directory.SetAccessControl(path, sec);
                }
                else
                {
                    var sec = File.GetAccessControl(path);
                    sec.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(path, sec);
                }
                return true;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                return false;
            }
        }

        public static void OpenFileFolder(string path)
        {
            try
            {
                // /select opens the folder with the item selected. The quotes keep a path with
                // spaces as one argument.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Lets the user pick a folder; path gets it. True when one was picked.
        /// </summary>
        public static bool OpenFolderDialog(ref string path, string defaultPath = null, bool showNewFolderButton = false)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Starts at path when it exists, else at defaultPath. path is left unchanged on
                // cancel.
                dlg.SelectedPath = Directory.Exists(path) ? path : defaultPath ?? "";
                dlg.ShowNewFolderButton = showNewFolderButton;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return false;
                path = dlg.SelectedPath;
                return true;
            }
        }

        #endregion

        #region Formatting

        public enum TimeRoundKind
        {
            Round,
            Truncate,
            Milliseconds,
            SRT
        }

        static string FormatTime(double seconds, TimeRoundKind kind, double totalTime, bool showHours, string sep, int decimals)
        {
            // Round first rounds to the shown decimals, midpoints away from zero: 59.5 gives
            // "01:00", while Truncate gives "00:59".
            if (kind == TimeRoundKind.Round)
                seconds = Math.Round(seconds, decimals, MidpointRounding.AwayFromZero);
            // Every kind except Round truncates. The 1e-6 absorbs floating error: 0.3 * 1000 is
            // 299.99999999999994, which would floor to 299.
            long ms = kind == TimeRoundKind.Round ? (long)Math.Round(seconds * 1000) : (long)Math.Floor(seconds * 1000 + 1e-6);
            // Cuts to tenths: Truncate of 75.46 gives 75460 ms, then 75400, shown as "01:15.4".
            if (decimals == 1)
                ms = ms / 100 * 100;
            // Negative times show as zero.
            var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            // totalTime lets every time of one item share a format: 5 s of a two-hour item gives
            // "00:00:05". SRT always has hours.
            bool hours = showHours || kind == TimeRoundKind.SRT || Math.Max(seconds, totalTime) >= 3600;
            string res = hours ? $"{(int)t.TotalHours:00}{sep}{t.Minutes:00}{sep}{t.Seconds:00}" : $"{t.Minutes:00}{sep}{t.Seconds:00}";
            if (kind == TimeRoundKind.SRT)
                return res + "," + t.Milliseconds.ToString("000");
            if (kind == TimeRoundKind.Milliseconds)
                return res + "." + t.Milliseconds.ToString("000");
            if (decimals == 1)
                return res + "." + (t.Milliseconds / 100);
            return res;
        }

        /// <summary>
        /// "mm:ss" (hours shown when the time or totalTime reaches an hour, or showHours); rounded
        /// or truncated to the second, ".fff" for Milliseconds, "hh:mm:ss,fff" for SRT.
        /// </summary>
        public static string TimeToString(double seconds, TimeRoundKind kind, double totalTime, bool showHours)
        {
            return FormatTime(seconds, kind, totalTime, showHours, ":", 0);
        }

        /// <summary>
        /// As TimeToString with separator between the hour, minute and second fields.
        /// </summary>
        public static string TimeToStringTwoZeros(double seconds, TimeRoundKind kind, double totalTime, bool showHours, char separator)
        {
            return FormatTime(seconds, kind, totalTime, showHours, separator.ToString(), 0);
        }

        /// <summary>
        /// As TimeToString with tenths of a second: "mm:ss.f".
        /// </summary>
        public static string TimeToStringSecondDecimal(double seconds, TimeRoundKind kind, double totalTime, bool showHours = false)
        {
            return FormatTime(seconds, kind, totalTime, showHours, ":", 1);
        }

        /// <summary>
        /// Size in B, KB, MB or GB (1024 steps); the unit is the one of the larger of size and
        /// maxSize, so "5 MB / 100 MB" pairs read alike. decimals gives one place after the point.
        /// </summary>
        public static string GetSizeFormatted(long size, long maxSize = 0, bool decimals = false)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            long max = Math.Max(size, maxSize);
            int unit = 0;
            // The thresholds are 1024, 1 MiB, 1 GiB and 1 TiB, and TB is the last unit. Example:
            // size 5242880 with maxSize 104857600 picks MB and gives "5 MB".
            while (unit < units.Length - 1 && max >= 1024L << (10 * unit))
                unit++;
            // Uses size, not the larger value, so the result can be below 1: 512 KB against 100 MB
            // gives "0.5 MB" with decimals.
            double value = size / Math.Pow(1024, unit);
            // Plain bytes never get a decimal place.
            return value.ToString(decimals && unit > 0 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
        }

        /// <summary>
        /// Masks all but the last visibleChars letters and digits of a key.
        /// </summary>
        public static string SecureKey(string key, int visibleChars)
        {
            if (string.IsNullOrEmpty(key))
                return "";
            var chars = key.ToCharArray();
            int keep = visibleChars;
            // Counts from the end and only over letters and digits; separators stay. "AB-CD-EF"
            // with 2 gives "**-**-EF".
            for (int n = chars.Length - 1; n >= 0; n--)
            {
                if (!char.IsLetterOrDigit(chars[n]))
                    continue;
                if (keep > 0)
                    keep--;
                else
                    chars[n] = '*';
            }
            return new string(chars);
        }

        public static bool IsValidEmail(this string email)
        {
            // Checks the shape only: no whitespace, one '@', and a dot after it.
            return !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static DateTime MaxDateTime(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        public static DateTime MinDateTime(DateTime a, DateTime b)
        {
            return a < b ? a : b;
        }

        #endregion

        #region System

        /// <summary>
        /// Version of the running program ("major.minor.build" when shortVersion).
        /// </summary>
        public static string GetApplicationVersion(bool shortVersion = false)
        {
            // GetEntryAssembly is null when the process was not started from a managed executable.
            // ToString(3) gives "1.2.3".
            var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            return shortVersion ? version.ToString(3) : version.ToString();
        }

        public static bool NavigateWeb(string url)
        {
            try
            {
                Process.Start(url);
                return true;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                return false;
            }
        }

        public static string GetOSName()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                return key?.GetValue("ProductName") as string ?? Environment.OSVersion.ToString();
        }

        /// <summary>
        /// Installed .NET Framework 4 version and release, from the registry.
        /// </summary>
        public static string GetNETVersions()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                return key == null ? Environment.Version.ToString() : $"{key.GetValue("Version")} (release {key.GetValue("Release")})";
        }

        public static bool IsVCRedistInstalled()
        {
            // The key is chosen by OS bitness, not by process bitness.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + (Environment.Is64BitOperatingSystem ? "x64" : "x86")))
                return key != null && Convert.ToInt32(key.GetValue("Installed", 0)) == 1;
        }

        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            /// <summary>
            /// Must hold the structure size before the call.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

        public static ulong GetTotalPhysicalMemory()
        {
            var status = new MEMORYSTATUSEX();
            // 0 when the call fails.
            return GlobalMemoryStatusEx(status) ? status.ullTotalPhys : 0;
        }

        /// <summary>
        /// Adds or removes the program from the user's Windows start-up list.
        /// </summary>
        public static void SetAppAutostart(string name, string path, bool enable)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (enable)
                    key.SetValue(name, "\"" + path + "\"");
                else
                    key.DeleteValue(name, false);
            }
        }

        public static void ShutdownPC()
        {
            // /t 0 shuts down with no delay, and no window is shown.
            Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }

        [DllImport("powrprof.dll", SetLastError = true)]
        static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        public static bool SetSuspendState(bool hibernate, bool forceCritical)
        {
            // Wake events stay enabled.
            return SetSuspendState(hibernate, forceCritical, false);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessShutdownParameters(uint dwLevel, uint dwFlags);

        public static bool TryCopyToClipboard(string text)
        {
            // Another process may hold the clipboard. Up to 10 tries 50 ms apart block the caller
            // for about half a second.
            for (int n = 0; n < 10; n++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return true;
                }
                catch (Exception e)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Clipboard busy: {0}", e.Message);
                    System.Threading.Thread.Sleep(50);
                }
            }
            return false;
        }

        #endregion

        #region WPF

        /// <summary>
        /// Exact match only, so with Ctrl+Shift held both IsCtrl and IsShift are false.
        /// </summary>
        public static bool IsCtrl { get { return Keyboard.Modifiers == ModifierKeys.Control; } }
        public static bool IsShift { get { return Keyboard.Modifiers == ModifierKeys.Shift; } }
        public static bool IsCtrlShift { get { return Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift); } }

        /// <summary>
        /// First descendant of type T (with that Name when childName is given), visual tree first,
        /// logical tree where nothing is rendered yet.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string childName = null) where T : DependencyObject
        {
            if (parent == null)
                return null;
            // Non-visual elements, and ones not rendered yet, have no visual children; the logical
            // tree is used then.
            var children = parent is Visual || parent is System.Windows.Media.Media3D.Visual3D
                ? Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parent)).Select(n => VisualTreeHelper.GetChild(parent, n)).ToList()
                : new System.Collections.Generic.List<DependencyObject>();
            if (children.Count == 0)
                children = LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>().ToList();
            foreach (var child in children)
            {
                // Depth first. A name can only match a FrameworkElement.
                if (child is T t && (childName == null || (child as FrameworkElement)?.Name == childName))
                    return t;
                var found = FindChild<T>(child, childName);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                // Elements that are not Visual, like a Run, have only a logical parent.
                var parent = (child is Visual ? VisualTreeHelper.GetParent(child) : null) ?? LogicalTreeHelper.GetParent(child);
                // The search starts at the parent; child itself is never returned.
                if (parent is T t)
                    return t;
                child = parent;
            }
            return null;
        }

        public static void ClearFocus(FrameworkElement element)
        {
            if (element == null)
                return;
            // Also clears the scope's logical focus, which clearing keyboard focus alone would
            // leave set.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(element), null);
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Does nothing when the container is not generated, for example when virtualized away.
        /// </summary>
        public static void BringControlIntoView(ItemsControl itemsControl, object item)
        {
            (itemsControl.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement)?.BringIntoView();
        }

        /// <summary>
        /// Measures and arranges an element now, so ActualWidth/ActualHeight are up to date.
        /// </summary>
        public static void UpdateWPFContolActualSize(FrameworkElement element)
        {
            // An infinite size lets the element take its natural size.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            element.Arrange(new Rect(element.DesiredSize));
            element.UpdateLayout();
        }

        public static T GetInstanceField<T>(Type type, object instance, string fieldName)
        {
            // GetField does not return private fields declared on base types, so type must declare
            // the field itself.
            var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return (T)field.GetValue(instance);
        }

        /// <summary>
        /// Room a drop shadow needs around an element on each side.
        /// </summary>
        public static Thickness GetShadowMargin(DropShadowEffect effect)
        {
            if (effect == null)
                return new Thickness(0);
            // Direction is in degrees, with 0 pointing right. y is negated because screen y grows
            // downward.
            double angle = effect.Direction * Math.PI / 180;
            double dx = Math.Cos(angle) * effect.ShadowDepth, dy = -Math.Sin(angle) * effect.ShadowDepth;
            double blur = effect.BlurRadius;
            // Example: Direction 315, ShadowDepth 5, BlurRadius 5 give dx = dy ≈ 3.54. The margin
            // is then about 1.46 left and top, and 8.54 right and bottom.
            return new Thickness(Math.Max(0, blur - dx), Math.Max(0, blur - dy), Math.Max(0, blur + dx), Math.Max(0, blur + dy));
        }

        public static BitmapSource BitmapImageFromDrawingBitmap(System.Drawing.Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream in EndInit, so the stream may be disposed
                // afterwards. Freeze lets other threads use the image.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Fills inlines with text whose web addresses and fb:// actions are links; a click asks
        /// navigate first and opens the address unless it returns true.
        /// </summary>
        public static void ProcessTextStyling(InlineCollection inlines, string text, Func<string, bool> navigate)
        {
            inlines.Clear();
            int pos = 0;
            // Null text gives no matches and one empty Run.
            foreach (Match m in Regex.Matches(text ?? "", @"(https?://|www\.|fb://)[^\s]+"))
            {
                inlines.Add(new Run(text.Substring(pos, m.Index - pos)));
                var link = new Hyperlink(new Run(m.Value));
                // Copied per match, so each handler opens its own link.
                string url = m.Value;
                link.Click += (s, e) =>
                {
                    // navigate returning true means it handled the click itself.
                    if (navigate == null || !navigate(url))
                        NavigateWeb(url);
                };
                inlines.Add(link);
                pos = m.Index + m.Length;
            }
            // The text after the last link, which may be empty.
            inlines.Add(new Run((text ?? "").Substring(pos)));
        }

        /// <summary>
        /// Runs a wait off the UI thread while the UI thread keeps dispatching, and returns its result.
        /// </summary>
        public static bool ExecuteViaDispatcher(Func<bool> func)
        {
            // func runs on a pool thread.
            var task = Task.Run(func);
            var frame = new DispatcherFrame();
            task.ContinueWith(_ => frame.Continue = false);
            // A nested dispatcher loop keeps the UI thread handling messages until the task ends.
            // Must be called on a thread with a dispatcher.
            Dispatcher.PushFrame(frame);
            // Result rethrows a failure of func wrapped in an AggregateException.
            return task.Result;
        }

        static Point Scale(Screen screen)
        {
            var dpi = screen.GetDpi();
            // 96 DPI is one pixel per WPF unit; 144 DPI gives 1.5.
            return new Point(dpi.X / 96.0, dpi.Y / 96.0);
        }

        public static Rect PixelsToWPF(Screen screen, Rect rect)
        {
            var s = Scale(screen);
            // Pixels are divided by the scale: 1920 px at 1.5 gives 1280 units.
            return new Rect(rect.X / s.X, rect.Y / s.Y, rect.Width / s.X, rect.Height / s.Y);
        }

        public static Rect WPFToPixels(Screen screen, Rect rect)
        {
            var s = Scale(screen);
            return new Rect(rect.X * s.X, rect.Y * s.Y, rect.Width * s.X, rect.Height * s.Y);
        }

        public static Rect WPFWindowToPixels(Window window, Rect rect)
        {
            var source = PresentationSource.FromVisual(window);
            // Before the window has a presentation source, the rect is returned unchanged.
            if (source?.CompositionTarget == null)
                return rect;
            return Rect.Transform(rect, source.CompositionTarget.TransformToDevice);
        }

        /// <summary>
        /// The whole desktop over all screens, in WPF units.
        /// </summary>
        public static Rect GetDesktopRect()
        {
            // Left and top can be negative when a screen lies left of or above the primary one.
            return new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        }

        /// <summary>
        /// Points where the line through p1 and p2 meets a circle; returns how many (0, 1 or 2).
        /// </summary>
        public static int FindLineCircleIntersections(double cx, double cy, double radius, Point p1, Point p2, out Point intersection1, out Point intersection2)
        {
            // Points are p1 + t·(p2 - p1) with t not limited to 0..1, so crossings beyond the
            // segment count.
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double a = dx * dx + dy * dy;
            double b = 2 * (dx * (p1.X - cx) + dy * (p1.Y - cy));
            double c = (p1.X - cx) * (p1.X - cx) + (p1.Y - cy) * (p1.Y - cy) - radius * radius;
            double det = b * b - 4 * a * c;
            intersection1 = intersection2 = new Point(double.NaN, double.NaN);
            // a near 0 means p1 and p2 coincide and give no direction. Both outputs stay NaN.
            if (a <= 1e-7 || det < 0)
                return 0;
            double t1 = (-b + Math.Sqrt(det)) / (2 * a), t2 = (-b - Math.Sqrt(det)) / (2 * a);
            intersection1 = new Point(p1.X + t1 * dx, p1.Y + t1 * dy);
            // A tangent gives one point, and intersection2 stays NaN.
            if (det == 0)
                return 1;
            intersection2 = new Point(p1.X + t2 * dx, p1.Y + t2 * dy);
            return 2;
        }

        #endregion

        #region Win32

        public const int WM_DISPLAYCHANGE = 0x007E;
        public const int WM_DEVICECHANGE = 0x0219;
        public const int WM_WTSSESSION_CHANGE = 0x02B1;
        public const int WM_DPICHANGED = 0x02E0;
        public const int WM_DRAWCLIPBOARD = 0x0308;
        public const int WM_CHANGECBCHAIN = 0x030D;
        public const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// wParam values of WM_WTSSESSION_CHANGE.
        /// </summary>
        public const int WTS_SESSION_LOCK = 0x7;
        public const int WTS_SESSION_UNLOCK = 0x8;
        public const int NOTIFY_FOR_THIS_SESSION = 0;
        /// <summary>
        /// wParam values of WM_DEVICECHANGE.
        /// </summary>
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        public static readonly Guid KSCATEGORY_CAPTURE = new Guid("65E8773D-8F56-11D0-A3B9-00A0C9223196");

        public enum Msgs { WM_INPUT = 0x00FF }
        public enum GetWindowLongFields { GWL_STYLE = -16, GWL_EXSTYLE = -20 }
        public enum ExtendedWindowStyles { WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80 }
        public enum GetWindowExStyles { WS_EX_TOOLWINDOW = 0x80 }
        public enum WindowsStyles : uint { WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_SYSMENU = 0x80000 }
        public enum GetAncestorFlags { GetParent = 1, GetRoot = 2, GetRootOwner = 3 }
        public enum DWMWINDOWATTRIBUTE { DWMWA_EXTENDED_FRAME_BOUNDS = 9 }
        [Flags] public enum DisplayAffinity : uint { WDA_NONE = 0, WDA_MONITOR = 1, WDA_EXCLUDEFROMCAPTURE = 0x11 }
        public enum DeviceNotifyFlags : uint { WindowHandle = 0 }
        public enum HIDUsagePage : ushort { HID_USAGE_PAGE_GENERIC = 1 }
        public enum HIDUsage : ushort { HID_USAGE_GENERIC_MOUSE = 2, HID_USAGE_GENERIC_KEYBOARD = 6 }
        [Flags] public enum RawInputDeviceFlags : uint { RIDEV_INPUTSINK = 0x100 }
        public enum RawInputCommand : uint { RID_INPUT = 0x10000003 }
        public enum RawInputType : uint { RIM_TYPEMOUSE = 0, RIM_TYPEKEYBOARD = 1 }
        [Flags] public enum RawMouseButtonFlags : ushort { RI_MOUSE_LEFT_BUTTON_DOWN = 1 }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
            public POINT(int x, int y) { X = x; Y = y; }
            public static bool operator ==(POINT a, POINT b) { return a.X == b.X && a.Y == b.Y; }
            public static bool operator !=(POINT a, POINT b) { return !(a == b); }
            public override bool Equals(object obj) { return obj is POINT p && p == this; }
            public override int GetHashCode() { return X ^ (Y << 16); }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public RECT(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
            public int Width { get { return Right - Left; } }
            public int Height { get { return Bottom - Top; } }
            public bool IsEmpty { get { return Width <= 0 || Height <= 0; } }
            public static readonly RECT Empty = new RECT();
            public static bool operator ==(RECT a, RECT b) { return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom; }
            public static bool operator !=(RECT a, RECT b) { return !(a == b); }
            public override bool Equals(object obj) { return obj is RECT r && r == this; }
            public override int GetHashCode() { return Left ^ (Top << 8) ^ (Right << 16) ^ (Bottom << 24); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// The name is held inline in a fixed buffer of 255 UTF-16 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTDEVICE
        {
            public HIDUsagePage UsagePage;
            public HIDUsage Usage;
            public RawInputDeviceFlags Flags;
            public IntPtr WindowHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTHEADER
        {
            public RawInputType Type;
            public int Size;
            public IntPtr Device;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct RAWMOUSE
        {
            /// <summary>
            /// The offsets follow the native layout: after usFlags come 2 padding bytes, then a
            /// 4-byte union of ulButtons with usButtonFlags and usButtonData.
            /// </summary>
            [FieldOffset(0)] public ushort usFlags;
            [FieldOffset(4)] public RawMouseButtonFlags usButtonFlags;
            [FieldOffset(6)] public short usButtonData;
            [FieldOffset(8)] public uint ulRawButtons;
            [FieldOffset(12)] public int lLastX;
            [FieldOffset(16)] public int lLastY;
            [FieldOffset(20)] public uint ulExtraInformation;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct RAWINPUTDATA
        {
            /// <summary>
            /// The two overlap like the native union. Header.Type tells which one is filled.
            /// </summary>
            [FieldOffset(0)] public RAWMOUSE Mouse;
            [FieldOffset(0)] public RAWKEYBOARD Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUT
        {
            public RAWINPUTHEADER Header;
            public RAWINPUTDATA Data;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern IntPtr GetWindowLong32(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        static extern IntPtr SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        public static IntPtr GetWindowLong(IntPtr hWnd, GetWindowLongFields field)
        {
            // In 32-bit processes, user32 exports only GetWindowLong; the Ptr names exist only in
            // 64-bit.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, (int)field) : GetWindowLong32(hWnd, (int)field);
        }

        public static IntPtr SetWindowLong(IntPtr hWnd, GetWindowLongFields field, IntPtr value)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, (int)field, value) : SetWindowLong32(hWnd, (int)field, value);
        }

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool win32SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        public static extern bool win32AllowSetForegroundWindow(uint dwProcessId);
        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, GetAncestorFlags flags);
        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll", EntryPoint = "IsZoomed")]
        public static extern bool IsWindowMaximized(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPhysicalPoint(POINT point);
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hWnd, DWMWINDOWATTRIBUTE attribute, ref RECT value, int size);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, DisplayAffinity affinity);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, int count, int size);
        [DllImport("user32.dll")]
        public static extern int GetRawInputData(IntPtr hRawInput, RawInputCommand command, ref RAWINPUT data, ref int size, int headerSize);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr filter, DeviceNotifyFlags flags);
        [DllImport("user32.dll")]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, int vk);
        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);
        [DllImport("user32.dll")]
        public static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);
        [DllImport("wtsapi32.dll")]
        public static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int flags);
        [DllImport("wtsapi32.dll")]
        public static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool GetWindowRectNative(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        static extern bool GetCursorPosNative(out POINT point);
        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        static extern int GetClassNameNative(IntPtr hWnd, StringBuilder name, int maxCount);

        public static RECT GetWindowRect(IntPtr hWnd)
        {
            GetWindowRectNative(hWnd, out RECT rect);
            return rect;
        }

        public static POINT GetCursorPos()
        {
            GetCursorPosNative(out POINT point);
            return point;
        }

        /// <summary>
        /// Cursor position in screen pixels.
        /// </summary>
        public static Point GetMousePosition()
        {
            var p = GetCursorPos();
            return new Point(p.X, p.Y);
        }

        public static string GetClassName(IntPtr hWnd)
        {
            var sb = new StringBuilder(256);
            // Window class names are at most 256 characters.
            GetClassNameNative(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        #endregion
    }
}
