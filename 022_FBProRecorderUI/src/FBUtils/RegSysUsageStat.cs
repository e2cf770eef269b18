/*
 * Data shapes for usage statistics: an action name with a 64-bit count, a params class that
 * bundles a list of them with a licence key, hardware id and version, and a result wrapper.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;

namespace FBUtils
{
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
}
