/*
 * Defines plain data carriers whose constructors copy their arguments into public settable
 * properties, so instances hold state and no behavior. The license, video, update-progress and
 * setting types each wrap one to three values. The stats types form a chain from
 * FB_UpdatePerStatBase through movie and project bases to concrete stat classes, and every stat
 * constructor passes its id string up to that base. The base turns the id into a Guid and stamps
 * the running application's version. FB_UsageStatsStored pairs a version string with a list of
 * RegSysUsageStat entries.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace FBUtils
{
    #region License
    public class FBIPCLicense
    {
        /// <summary>
        /// Holds the license details together with their status, so both travel in one object.
        /// </summary>
        public PrideVex.LicenceData LicenseDetails { get; set; }
        public PrideVex.RegSysLicenceStatus LicenseStatus { get; set; }

        public FBIPCLicense(PrideVex.LicenceData licenseDetails, PrideVex.RegSysLicenceStatus licenseStatus)
        {
            LicenseDetails = licenseDetails;
            LicenseStatus = licenseStatus;            
        }
    }
    public class FBIPCEnterLicense
    {
        /// <summary>
        /// Nullable, so a null center is a valid value for this type.
        /// </summary>
        public System.Windows.Point? DialogCenter { get; set; }

        public FBIPCEnterLicense(System.Windows.Point? dialogCenter)
        {
            DialogCenter = dialogCenter;           
        }
    }
    #endregion
    public class FBIPCVideoInfo
    {
        public FBRecordInfo RecordInfo { get; set; }
        public FBIPCEditVideoFeature EditFeature { get; set; }

        /// <summary>
        /// editFeature defaults to FBIPCEditVideoFeature.None, so callers that pass only a record
        /// get None.
        /// </summary>
        public FBIPCVideoInfo(FBRecordInfo recordInfo, FBIPCEditVideoFeature editFeature = FBIPCEditVideoFeature.None)
        {
            RecordInfo = recordInfo;
            EditFeature = editFeature;
        }
    }
    public class FBIPCEditVideoResult
    {
        public FBIPCEditVideoResultKind Result { get; set; }

        public FBIPCEditVideoResult(FBIPCEditVideoResultKind kind)
        {
            Result = kind;
        }
    }
    public class FBIPCUpdate_Status
    {
        public bool IsAvailable { get; set; }
        public bool IsDownloading { get; set; }

        public FBIPCUpdate_Status(bool isAvailable, bool isDownloading)
        {
            IsAvailable = isAvailable;
            IsDownloading = isDownloading;
        }
    }
    public class FBIPCUpdate_Progress
    {
        public bool IsCompleted { get; set; }
        public int ProgressPerc { get; set; }

        /// <summary>
        /// Both values are stored exactly as passed; the constructor does not clamp progressPerc to
        /// any range.
        /// </summary>
        public FBIPCUpdate_Progress(bool isCompleted, int progressPerc)
        {
            IsCompleted = isCompleted;
            ProgressPerc = progressPerc;
        }
    }
    public class FBIPCSetRecordingsFileWatcher
    {
        public bool IsEnabled { get; set; }

        public FBIPCSetRecordingsFileWatcher(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }
    }
    public class FBIPCSetDevMode
    {
        public bool IsEnabled { get; set; }

        public FBIPCSetDevMode(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }
    }
    public class FBIPCShowWhatsNew
    {
        public bool AlwaysShow { get; set; }

        /// <summary>
        /// alwaysShow defaults to false when the caller omits it.
        /// </summary>
        public FBIPCShowWhatsNew(bool alwaysShow = false)
        {
            AlwaysShow = alwaysShow;
        }
    }        
    /// <summary>
    /// Usable only on properties. It has no constructor parameters or members, so its presence on a
    /// property is the only information it carries.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FBIncrementAttribute : Attribute
    {
        public FBIncrementAttribute()
        {
        }
    }    
    #region Update stats
    public class FB_UpdatePerStatBase
    {
        public Guid Id { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Guid.TryParse does not throw, so a null or unparsable id such as "abc" yields Guid.Empty
        /// instead of an exception.
        /// </summary>
        public FB_UpdatePerStatBase(string id)
        {            
            Guid tempid;
            if (Guid.TryParse(id, out tempid))
                Id = tempid;
            else
                Id = Guid.Empty;

            // The version comes from the running application rather than from the caller, so every
            // stat records the version that created it.
            Version = PrideVex.BBUtils.GetApplicationVersion();
        }
    }
    /// <summary>
    /// Adds no members and only forwards id to the base.
    /// </summary>
    public class FB_UpdateMovieStatBase : FB_UpdatePerStatBase
    {
        public FB_UpdateMovieStatBase(string id)
            : base(id)
        {
            
        }
    }
    public class FB_UpdateMovieStat : FB_UpdateMovieStatBase
    {
        /// <summary>
        /// The constructor sets only Id and Version. These properties keep their defaults (0,
        /// false, null or DateTime.MinValue) until assigned.
        /// </summary>
        public long Duration { get; set; }
        public long FileSize { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool HasWebcam { get; set; }
        public bool HasScreen { get; set; }
        public bool HasAudioMic { get; set; }
        public bool HasAudioPC { get; set; }
        public int RecordMode { get; set; }

        public bool IsEncoderHardware { get; set; }
        public int EncoderType { get; set; }
        public string EncoderName { get; set; }
        public bool TimeLimitReached { get; set; }
        public DateTime CreationTime { get; set; }

        public FB_UpdateMovieStat(string id)
            : base(id)
        {            
        }
    }
    public class FB_UpdateProjectStatBase : FB_UpdatePerStatBase
    {
        public FB_UpdateProjectStatBase(string id)
            : base(id)
        {
            
        }
    }
    public class FB_UpdateProjectStat : FB_UpdateProjectStatBase
    {
        public long Duration { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Nullable and never set by the constructor, so it stays null unless assigned.
        /// </summary>
        public Guid? MovieId { get; set; }
        public int VideoClipsCount { get; set; }
        public int TransitionsCount { get; set; }
        public int ObjectsCount { get; set; }
        public DateTime CreationTime { get; set; }

        public FB_UpdateProjectStat(string id)
            : base(id)
        {            
        }
    }
    /// <summary>
    /// Uses public fields and has no constructor, so Version and Stats are null until assigned.
    /// </summary>
    public class FB_UsageStatsStored
    {
        public string Version;
        public List<RegSysUsageStat> Stats;
    }
    #endregion  
}
