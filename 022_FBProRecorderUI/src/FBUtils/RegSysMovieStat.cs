/*
 * Data shapes for movie statistics: each RegSysMovieStat is a list of items holding three strings.
 * RegSysMovieStatsParams bundles a list of them with a licence key, hardware id and version, and
 * the two result classes wrap result enums from FBCommonStatBase.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Policy;
using static FBRecorderCore.Recorder.FBCommonStatBase;

namespace FBUtils
{
    public class RegSysMovieStatItem
    {
        public string n { get; set; }
        public string t { get; set; }
        public string v { get; set; }
    }

    public class RegSysMovieStat
    {
        public List<RegSysMovieStatItem> Items { get; set; }
    }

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
}
