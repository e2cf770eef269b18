using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrideVex;
using BBLogLibraryCore;
using FBProHubUI.Properties;
using FBUtils;

namespace FBProHubUI.Data
{
  /// <summary>
  /// Represents the info of a video FB record displayed in the projects and video list.
  /// </summary>
  public class FBVideoListItem : BBModelBase
  {
    /// <summary>
    /// Gets the main params of the application.
    /// </summary>
    public MainParams MainParams { get; private set; }

    /// <summary>
    /// Gets the video record info of the item.
    /// </summary>
    public FBRecordInfo RecordInfo { get; private set; }

    /// <summary>
    /// Determines the equality of the items.
    /// </summary>
    public override bool Equals( object obj )
    {
      var otherRecord = obj as FBVideoListItem;
      if( otherRecord == null )
        return false;

      // Two items that both have no record info are treated as equal.
      if( RecordInfo == null && RecordInfo == otherRecord.RecordInfo )
        return true;
      if( ( RecordInfo == null || otherRecord.RecordInfo == null ) )
        return false;

      if( RecordInfo.Title != otherRecord.RecordInfo.Title ||
          RecordInfo.Path != otherRecord.RecordInfo.Path ||
          RecordInfo.ProjectPath != otherRecord.RecordInfo.ProjectPath ||
          RecordInfo.New != otherRecord.RecordInfo.New ||
          RecordInfo.Duration != otherRecord.RecordInfo.Duration ||
          RecordInfo.FPS != otherRecord.RecordInfo.FPS ||
          RecordInfo.Width != otherRecord.RecordInfo.Width ||
          RecordInfo.Height != otherRecord.RecordInfo.Height )
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Hash codes come from the base class while Equals compares record fields, so equal items can
    /// hash differently in hashed collections.
    /// </summary>
    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    /// <summary>
    /// Gets or sets the path record filename without extension.
    /// </summary>
    public string Title
    {
      get
      {
        if( RecordInfo == null )
          return null;

        return RecordInfo.Title;
      }
      set
      {
        if( RecordInfo != null ) {
          string val = null;
          // The backing value is a fresh null local each time, so this check only fails when value
          // is null, and a null title is never written to the record.
          if( SetProperty( ref val, value ) ) {
            RecordInfo.Title = val;
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets if the item is new.
    /// </summary>
    public bool New
    {
      get
      {
        // Edited items never count as new, whatever the stored flag says.
        if( RecordInfo == null || IsEdited )
          return false;

        return RecordInfo.New;
      }
      set
      {
        if( RecordInfo != null ) {
          SetProperty( ref RecordInfo.New, value );
        }
      }
    }

    /// <summary>
    /// Gets if the item refers to a FB 5.x video.
    /// </summary>
    public bool IsFB5Video
    {
      get
      {
        return RecordInfo?.IsFB5Video ?? false;
      }
    }

    /// <summary>
    /// Gets if the item has been edited.
    /// </summary>
    public bool IsEdited
    {
      get
      {
        return RecordInfo?.IsEdited ?? false;
      }
    }

    /// <summary>
    /// Gets if the item has no video, only audio.
    /// </summary>
    public bool IsAudioOnly
    {
      get
      {
        return RecordInfo?.IsAudioOnly ?? false;
      }
    }

    /// <summary>
    /// Gets if the item refers to a project.
    /// </summary>
    public bool IsProject { get; private set; }

    /// <summary>
    /// Gets the info of creation/last edit, in string representation.
    /// </summary>
    public string InfoStr
    {
      get
      {
        if( RecordInfo == null )
          return "";

        // Edited items are dated by last access time and unedited items by creation time, with the
        // time of day dropped in both cases.
        DateTime date = RecordInfo.IsEdited ? RecordInfo.LastAccessTime.Date : RecordInfo.CreationTime.Date;

        string str;
        double days = ( DateTime.Now.Date - date ).TotalDays;
        double weeks = ( DateTime.Now.Date - date ).TotalDays / 7;
        // Months use the average month length, 365.25 / 12 ≈ 30.44 days. For example, 70 days is
        // about 2.3 months, which gives "2 months ago".
        double months = ( DateTime.Now.Date - date ).TotalDays / ( 365.25 / 12 );
        double years = ( DateTime.Now.Date - date ).TotalDays / 365.25;
        // The thresholds are checked in order. 1 day gives "one day ago", 7 days gives "7 days
        // ago", 8 to 13 days gives "one week ago", and 14 to 34 days gives 2 to 4 weeks.
        if( days < 1 )
          str = Resources.Today;
        else if( days < 2 )
          str = Resources.one_day_ago;
        else if( days < 8 )
          str = string.Format( Resources.x_days_ago, ( int )( days ) );
        else if( weeks < 2 )
          str = Resources.one_week_ago;
        else if( weeks < 5 )
          str = string.Format( Resources.x_weeks_ago, ( int )( weeks ) );
        else if( months < 2 ) 
          str = Resources.one_month_ago;
        else if( months < 13 )
          str = string.Format( Resources.x_months_ago, ( int )( months ) );
        else if( years < 2 )
          str = Resources.one_year_ago;
        else
          str = string.Format( Resources.x_years_ago, ( int )( years ) );

        return string.Format( RecordInfo.IsEdited ? Resources.Edited_p : Resources.Created_p, str );
      }
    }

    /// <summary>
    /// Gets the video duration in string representation.
    /// </summary>
    public string DurationStr
    {
      get
      {
        if( RecordInfo == null )
          return "";

        return FBCommon.GetDurationStr( RecordInfo.Duration );
      }
    }

    /// <summary>
    /// Gets the video dimensions in string representation.
    /// </summary>
    public string DimensionsStr
    {
      get
      {
        if( RecordInfo == null )
          return "";

        return string.Format( Resources.Dimensions_format, RecordInfo.Width, RecordInfo.Height );
      }
    }

    /// <summary>
    /// Gets the file info.
    /// </summary>
    public string SizeStr
    {
      get
      {
        if( RecordInfo == null )
          return "";

        // Size is read from disk on every get, and a missing or unreadable file yields an empty
        // string.
        if( File.Exists( RecordInfo.Path ) ) {
          try {
            var info = new FileInfo( RecordInfo.Path );
            return PrideVex.BBUtils.GetSizeFormatted( info.Length, 0L, true );
          }
          catch( Exception ex ) {
            BBLog.Exception( System.Reflection.MethodInfo.GetCurrentMethod(), ex );
          }
        }

        return "";
      }
    }

    /// <summary>
    /// Gets the video FPS in string representation.
    /// </summary>
    public string FpsStr
    {
      get
      {
        if( RecordInfo == null )
          return "";

        // The frame rate is truncated toward zero, not rounded, so 29.97 shows as 29.
        return string.Format( Resources.FPS_format, ( int )RecordInfo.FPS );
      }
    }

    /// <summary>
    /// Gets the source of the thumb image, or null in case none exists.
    /// </summary>    
    public ImageSource ThumbSource
    {
      get
      {
        // A null path, or no record info at all, means no thumbnail.
        string path = RecordInfo?.GetThumbImageSource();
        if( path == null )
          return null;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad with IgnoreImageCache reads the file fully and releases it, so a rewritten
        // thumbnail shows its new content. Freeze lets the image be used across threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.UriSource = new Uri( path );
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
      }
    }

    /// <summary>
    /// Creates a new FBVideoListItem
    /// </summary>
    public FBVideoListItem( MainParams mainParams, FBRecordInfo recordInfo, bool isProject )
    {
      MainParams = mainParams;
      RecordInfo = recordInfo; 
      IsProject = isProject;
    }
  }
}
