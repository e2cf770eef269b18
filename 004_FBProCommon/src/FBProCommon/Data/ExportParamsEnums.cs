/*
 * Defines the export option sets for video, GIF and audio. Enums marked with
 * EnumDescriptionTypeConverter take display text from per-member description attributes, which are
 * either localized through Resources or given literally. Most underlying integers are set
 * explicitly to the figure the option stands for.
 */
using System.ComponentModel;

using FBProCommon.Properties;

using FBThirdPartyToolkit;

namespace FBProCommon.Data
{
	[TypeConverter(typeof(EnumDescriptionTypeConverter))]
	public enum ExportParamsAudioBitrate
	{
		/// <summary>
		/// Every bitrate member uses the same resource key and passes its own number as the extra
		/// argument, so only that number differs between entries.
		/// </summary>
		[LocalizedDescription("p_Kbps", typeof(Resources), 96)]
		Bitrate_96 = 96,
		[LocalizedDescription("p_Kbps", typeof(Resources), 128)]
		Bitrate_128 = 128,
		[LocalizedDescription("p_Kbps", typeof(Resources), 192)]
		Bitrate_192 = 192,
		[LocalizedDescription("p_Kbps", typeof(Resources), 256)]
		Bitrate_256 = 256,
	}

	public enum ExportParamsAudioEncoder
	{
		MP3,
		AAC,
		Vorbis,
	}

	[TypeConverter(typeof(EnumDescriptionTypeConverter))]
	public enum ExportParamsGifVideoResolution
	{
		/// <summary>
		/// The value holds only the frame height, so code reading the number gets 360, 480 or 720
		/// and nothing else.
		/// </summary>
		[LocalizedDescription("Low_360p_10fps", typeof(Resources))]
		Low = 360,
		[LocalizedDescription("Medium_480p_15fps", typeof(Resources))]
		Medium = 480,
		[LocalizedDescription("High_720p_20fps", typeof(Resources))]
		High = 720,
	}

	public enum ExportParamsVideoEncoder
	{
		H264,
		H265,
		VP8,
		VP9,
	}

	[TypeConverter(typeof(EnumDescriptionTypeConverter))]
	public enum ExportParamsVideoFPS
	{
		[LocalizedDescription("p_fps", typeof(Resources), 5)]
		FPS_5 = 5,
		[LocalizedDescription("p_fps", typeof(Resources), 10)]
		FPS_10 = 10,
		[LocalizedDescription("p_fps", typeof(Resources), 15)]
		FPS_15 = 15,
		[LocalizedDescription("p_fps", typeof(Resources), 24)]
		FPS_24 = 24,
		[LocalizedDescription("p_fps", typeof(Resources), 30)]
		FPS_30 = 30,
		[LocalizedDescription("p_fps", typeof(Resources), 60)]
		FPS_60 = 60,
	}

	public enum ExportParamsVideoFormat
	{
		/// <summary>
		/// Values are explicit and not in declaration order: (int)MP4 is 2 and MKV is 1. A new
		/// member given no value would take the previous member's value plus one, for example 101
		/// after GIF.
		/// </summary>
		MP4 = 2,
		MKV = 1,
		Webm = 4,
		GIF = 100,
	}

	[TypeConverter(typeof(EnumDescriptionTypeConverter))]
	public enum ExportParamsVideoQuality
	{
		[LocalizedDescription("Lower", typeof(Resources))]
		Lower = 10,
		[LocalizedDescription("Standard", typeof(Resources))]
		Standard = 20,
		[LocalizedDescription("Higher", typeof(Resources))]
		Higher = 30,
	}

	[TypeConverter(typeof(EnumDescriptionTypeConverter))]
	public enum ExportParamsVideoResolution
	{
		[LocalizedDescription("Draft_480p", typeof(Resources))]
		Low = 480,
		[LocalizedDescription("Standard_720p", typeof(Resources))]
		HDReady = 720,
		[Description("HD (1080p)")]
		FHD = 1080,
		[Description("QHD (1440p)")]
		QHD = 1440,
		[Description("4K (2160p)")]
		UHD = 2160,
		/// <summary>
		/// int.MaxValue places Custom above every fixed height in numeric comparisons.
		/// </summary>
		[LocalizedDescription("Custom", typeof(Resources))]
		Custom = int.MaxValue,
	}
}
