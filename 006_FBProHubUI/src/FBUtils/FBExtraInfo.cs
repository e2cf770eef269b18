/*
 * Plain property holders: one for an installed item's name, version and install date, one for a
 * named, typed value.
 */
using System;

namespace FBUtils
{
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
}
