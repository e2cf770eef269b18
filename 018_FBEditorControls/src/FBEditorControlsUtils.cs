/*
 * Formats a byte count as a short size string: it picks the largest 1024-based unit whose value is
 * at least 1, rounds that value and fills in the unit's resource template.
 */
using BBCustomControls;
using FBEditorControls.Properties;
using System;
using System.Windows;

namespace FBEditorControls
{
	public class FBEditorControlsUtils
	{
		public static string GetFileSizeString(long size)
		{
			double sizeInFormat;
			string template;

			if (size / 1024.0 / 1024.0 / 1024.0 >= 1)
			{
				sizeInFormat = (size / 1024.0 / 1024.0 / 1024.0);
				template = Resources.label_Gb;
			}
			else if (size / 1024.0 / 1024.0 >= 1)
			{
				sizeInFormat = (size / 1024.0 / 1024.0);
				template = Resources.label_Mb;
			}
			else if (size / 1024.0 >= 1)
			{
				sizeInFormat = (size / 1024.0);
				template = Resources.label_Kb;
			}
			else
			{
				sizeInFormat = size;
				template = Resources.label_Bytes;
			}

			if (sizeInFormat >= 10)
				sizeInFormat = Math.Round(sizeInFormat);
			else
				sizeInFormat = Math.Round(sizeInFormat, 1);

			// After rounding (whole numbers from 10 up, one decimal below 10), a zero fraction is
			// printed as an integer: 1536 bytes gives 1.5 in the Kb template, while 2048 gives 2
			// rather than 2.0.
			var fSize = ((double)sizeInFormat) - Math.Truncate(sizeInFormat);
			return fSize > 0 ? string.Format(template, string.Format("{0:0.0}", sizeInFormat)) : string.Format(template, ((long)sizeInFormat));
		}
	}
}
