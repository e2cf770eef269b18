/*
 * Holds the data types for statistics uploads and a REST client that posts them. Each Add*Stat
 * method wraps the caller's data with the licence key, the hardware id from BBHardwareId and the
 * version. It posts this synchronously to an endpoint under the CDS stat base URL, returning the
 * deserialized result, or null if anything throws. RegSysCommonStat is built by copying same-named
 * properties from an FBCommonStatBase through TypeDescriptor, and it collects typed name/value
 * extra info. The crash item types carry application, version, time and editor state.
 */
using PrideVex;
using BBLogLibraryCore;
using System.Collections.Generic;
using System.Threading;
using System;
using System.Reflection;
using System.ComponentModel;
using System.Linq;
using System.Globalization;

namespace FBUtils
{
    /// <summary>
    /// Every part of an item, including its value, is held as a string.
    /// </summary>
    public class RegSysMovieStatItem
    {
        public string n { get; set; } // Name
        public string t { get; set; } // Type
        public string v { get; set; } // Value
    }
    public class RegSysMovieStat
    {
        /// <summary>
        /// One movie's statistics form a flat list of items.
        /// </summary>
        public List<RegSysMovieStatItem> Items { get; set; }
    }
    /// <summary>
    /// This request shape is also used by AddProjectStat, with project statistics in MovieStats.
    /// </summary>
    public class RegSysMovieStatsParams
    {
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string Version { get; set; }

        public List<RegSysMovieStat> MovieStats { get; set; }
    }
    public class AddMovieStatResult
    {
        public AddMovieStatResults Result { get; set; }
    }
    public class AddProjectStatResult
    {
        public AddProjectStatResults Result { get; set; }
    }
    public class RegSysUsageStat
    {
        public string Action { get; set; }
        public long Count { get; set; }
    }
    public class RegSysUsageStatsParams
    {
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string Version { get; set; }

        public List<RegSysUsageStat> UsageStats { get; set; }
    }
    public class AddUsageStatResult
    {
        public AddUsageStatResults Result { get; set; }
    }
    public class FBInstalledInfoItem
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public DateTime InstallDate { get; set; }
    }
    public class ExtraInfoItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
    public class RegSysCommonStat : FBCommonStatBase
    {
        /// <summary>
        /// Entries here carry a single State, unlike FBCrashItemStored, which keeps a whole stack.
        /// </summary>
        public List<FBCrashItem> crashStats { get; set; }
        public List<FBInstalledInfoItem> FBInstalledInfo { get; set; }
        public string LanguageCode { get; set; }

        public List<ExtraInfoItem> ExtraInfoItems { get; set; }

        /// <summary>
        /// Adds or updates one extra-info entry. Only int, bool and string values are accepted; any
        /// other type throws NotSupportedException.
        /// </summary>
        public void SetExtraInfo(string name, object value)
        {
            if (ExtraInfoItems == null)
            {
                ExtraInfoItems = new List<ExtraInfoItem>();
            }
            // Names match case-insensitively with invariant culture, so "Foo" and "FOO" update the
            // same entry.
            var item = ExtraInfoItems.FirstOrDefault(x => string.Compare(x.Name, name, true, CultureInfo.InvariantCulture) == 0);
            if (item == null)
            {
                item = new ExtraInfoItem();
                ExtraInfoItems.Add(item);
            }

            // The stored name takes the casing of the latest call.
            item.Name = name;
            // The value is kept as text; a bool becomes "True" or "False".
            item.Value = value.ToString();
            if (value is int)
            {
                item.Type = "int";
            }
            else if (value is bool)
            {
                item.Type = "bool";
            }
            else if (value is string)
            {
                item.Type = "string";
            }
            else
            {
                throw new NotSupportedException(string.Format("The type {0} is not supported", value.GetType()));
            }
        }
        /// <summary>
        /// Copies each property of this type whose name matches a property of srcObj's runtime
        /// type. The base properties always match. This class's own properties match only when the
        /// source also has them, for example when it is another RegSysCommonStat. Reference-type
        /// values are shared, not cloned.
        /// </summary>
        public RegSysCommonStat(FBCommonStatBase srcObj)
        {
            PropertyDescriptorCollection srcCollection = System.ComponentModel.TypeDescriptor.GetProperties(srcObj);

            foreach (PropertyDescriptor currentPropertyDescriptor in System.ComponentModel.TypeDescriptor.GetProperties(this))
            {
                foreach (PropertyDescriptor parentPropertyDescriptor in srcCollection)
                {
                    if (currentPropertyDescriptor.Name == parentPropertyDescriptor.Name)
                    {
                        currentPropertyDescriptor.SetValue(this, parentPropertyDescriptor.GetValue(srcObj));
                    }
                }
            }
        }
    }
    public class RegSysCommonStatsParams
    {
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string Version { get; set; }

        public RegSysCommonStat CommonStat { get; set; }
    }
    public class AddCommonStatResult
    {
        public AddCommonStatResults Result { get; set; }
    }

    public class CDSStatRestClient : RESTClient
    {
        public CDSStatRestClient() : base()
        {
            // The trailing slash on the base address makes relative paths such as
            // "stats/AddMovieStat" resolve under /api/ instead of replacing its last segment.
            httpClient.BaseAddress = new Uri(FBConst.CDSStatUrl + "/api/");
        }

        /// <summary>
        /// Blocks on the post via .Result. Any failure, including cancellation through cancelToken,
        /// is logged and turns into a null return rather than an exception.
        /// </summary>
        public AddMovieStatResult AddMovieStat(string licenseKey, string version, List<RegSysMovieStat> movieStats, CancellationToken? cancelToken = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            AddMovieStatResult res = null;
            try
            {
                var sendStats = new RegSysMovieStatsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    MovieStats = movieStats
                };

                res = PostAsync<AddMovieStatResult>("stats/AddMovieStat",
                    sendStats, null, cancelToken).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", res?.Result);
            return res;
        }
        /// <summary>
        /// Project statistics are sent in the movie-stats request shape, to a separate endpoint.
        /// </summary>
        public AddProjectStatResult AddProjectStat(string licenseKey, string version, List<RegSysMovieStat> projectStats, CancellationToken? cancelToken = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            AddProjectStatResult res = null;
            try
            {
                var sendStats = new RegSysMovieStatsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    MovieStats = projectStats
                };

                res = PostAsync<AddProjectStatResult>("stats/AddProjectStat",
                    sendStats, null, cancelToken).Result;

            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", res?.Result);
            return res;
        }
        /// <summary>
        /// Usage counts per action are sent together with the same licence, hardware id and version
        /// fields.
        /// </summary>
        public AddUsageStatResult AddUsageStat(string licenseKey, string version, List<RegSysUsageStat> usageStats, CancellationToken? cancelToken = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            AddUsageStatResult res = null;
            try
            {
                var sendStats = new RegSysUsageStatsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    UsageStats = usageStats
                };

                res = PostAsync<AddUsageStatResult>("stats/AddUsageStat",
                    sendStats, null, cancelToken).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", res?.Result);
            return res;
        }
        /// <summary>
        /// Unlike the other calls, this one sends a single common-stat object rather than a list.
        /// </summary>
        public AddCommonStatResult AddCommonStat(string licenseKey, string version, RegSysCommonStat commonStat, CancellationToken? cancelToken = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            AddCommonStatResult res = null;
            try
            {
                var sendStats = new RegSysCommonStatsParams()
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    Version = version,
                    CommonStat = commonStat
                };

                res = PostAsync<AddCommonStatResult>("stats/AddCommonStat",
                    sendStats, null, cancelToken).Result;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", res?.Result);
            return res;
        }
    }

    public class FBCrashItemBase
    {
        public Guid Id { get; set; }
        public FBApplication Application { get; set; } // Application name
        public string Version { get; set; } // Application version
        public DateTime Time { get; set; } // Time
    }

    public class FBCrashItemStored : FBCrashItemBase
    {
        /// <summary>
        /// Always a non-null list after construction, so items can be added straight away.
        /// </summary>
        public List<FBState> StateStack { get; set; } // Editor state

        public FBCrashItemStored()
        {
            StateStack = new List<FBState>();
        }
    }

    public class FBCrashItem : FBCrashItemBase
    {
        public FBState State { get; set; } // Editor state
    }
}
