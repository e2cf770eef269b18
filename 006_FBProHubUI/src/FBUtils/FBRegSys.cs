/*
 * Data shapes for reporting movie and usage statistics. Each parameter object pairs a licence key,
 * hardware id and version with a list of stats, and each result wraps a single enum value. Movie
 * stats are lists of items with the properties n, t and v; usage stats pair an action name with a
 * count.
 */
using System;
using System.Collections.Generic;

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
