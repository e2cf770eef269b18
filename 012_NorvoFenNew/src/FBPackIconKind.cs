/*
 * Declares FBPackIconKind, a flat list of named icon identifiers with no explicit values. Each
 * member's underlying int is therefore its position in the list, counted from zero. Nothing here
 * ties a member to a drawing: the enum only supplies names and numbers for other code to switch on
 * or look up. Blank lines between members are layout only and never skip a number.
 */
namespace NorvoFenNew
{
    /// <summary>
    /// The underlying type is the default int. There is no Flags attribute, so each member is a
    /// single choice rather than a bit that can be combined with others. default(FBPackIconKind) is
    /// Videos.
    /// </summary>
    public enum FBPackIconKind
    {
        /// <summary>
        /// Videos is 0, the zero value. An unassigned field, or a cast from 0, yields this member.
        /// </summary>
        Videos,

        /// <summary>
        /// Cog is 1, DotsHorizontal is 2 and DotsVertical is 3; the blank line above them does not
        /// advance the count.
        /// </summary>
        Cog,
        DotsHorizontal,
        DotsVertical,

        /// <summary>
        /// From here each member is one more than the one before, with no gaps: Close is 4,
        /// CloseDialog is 5 and ChevronLeft is 8. Inserting, removing or reordering a member shifts
        /// every later value. That breaks anything that stored or compared the numbers instead of
        /// the names.
        /// </summary>
        Close,
        CloseDialog,
        CloseAlt,
        /// <summary>
        /// Close2, CloseAlt, Close3 and CloseOverlay are separate members with separate values.
        /// Similar names never alias one another.
        /// </summary>
        Close2,
        ChevronLeft,
        ChevronRight,
        ChevronTop,
        ChevronBottom,
        Volume,
        Volume2,
        VolumeUp,
        VolumeDown,
        VolumeOff,
        Locked,
        Unlocked,
        ArrowLeft,
        ArrowRight,
        ArrowUpDown,
        ArrowLeftRight,
        ArrowRight2,
        Play,
        Play2,
        Play3,
        Play4,
        Pause,
        Stop,
        Restart,
        Trash,
        Trash2,
        Trash3,
        SidebarMinimize,
        Edit2,
        Crown,
        Crown2,
        Crown3,
        Tiles,
        List,
        ContentCut,
        ContentCut2,
        ContentCut3,
        ContentCut4,
        InfoCircle,
        InfoCircle2,
        InfoCircle3,
        InfoRect,
        Pencil,
        Pencil3,
        Copy,
        Folder,
        Disk,
        Waveform,
        Backward5,
        Forward5,
        YouTube,
        Private,
        Public,
        Unlisted,
        GoogleDrive,
        OneDrive,
        ViewExternal,
        Dropbox,
        TickRound,
        TickRoundSolid,
        ExclamationCircle,
        Calc,
        StopSign,
        Plus,
        Speaker,
        Check,
        Circle,
        Target,
        TargetSmall,
        Image,
        QuestionCircle,
        QuestionCircle2,
        QuestionCircle3,
        NoPhoto,
        Frame,
        Language,
        Clock,
        Clock2,
        Repeat,
        Edit,
        EmptyBox,
        MoveUp,
        SocialSharing,
        VideoCall,
        GIF,
        Warning,
        Stars,
        ClosedCaptioning,
        Undo,
        Redo,
        Highlighter,
        Eraser,
        Fullscreen2,
        Text,
        PanelStop,
        PanelPause,
        PanelPlay,
        PanelRestart,
        MouseCursor,
        PanelPencil,
        PanelMarker,
        PanelText,
        PanelUndo,
        PaintBrush,
        PanelArrow,
        PanelRectangle,
        PanelCircle,
        PanelStroke,
        PanelStroke2,
        PanelStroke3,
        PanelFontSize,
        PanelFontSize2,
        PanelFontSize3,
        PanelChevronUp,
        PanelChevronDown,
        PanelClose,
        CursorPencil,
        CursorPencilStar,
        CursorArrow,
        CursorText,
        Bolt,
        NoEffect,
        Sticker,
        MagicLine,
        Film,
        Microphone,
        CloseOverlay,
        Cog2,
        LicenseKey,
        Pencil2,
        ViewExternal2,
        Display,
        Repeat2,
        WifiOff,
        Hide,
        TablerBlur,
        More,
        Crown4,
        CameraFlash,
        FlipVertical2,
        FaceIdLine,
        ZoomIn,
        Camera,
        Microphone2,
        Upload,
        Key,
        ArrowRight3,
        CheckCircle,
        Folder3,
        WebCam,
        Close3,
        Check2,
        SHCInfo,
        SHCAlert,
        SHCSuccess,
        Cog3,
        Refresh,
        Crop,
        Equalizer,
        CloseCircle,
        PlayRect,
        Fullscreen,
        Save,
        Clock3,
        Subtitle,
        Menu,
        AddProperties,
        Folder2,
        VideoPlayer,
        PCMonitor,
        Globe,
        WrenchTool,
        Crop2,
        QueryOuterJoinLeft,
        WCircle,
        Speed,
        Subtitle2,
        Drag,
        RotateLeft,
        RotateRight,
        FlipHorizontal,
        FlipVertical,
        Locked2,
        Unlocked2,
        ImageCenter,
        FastBackward,
        FastForward,
        Trash4,
        Undo2,
        Redo2,
        FolderCheck,
        Backward,
        Forward,
        Refresh2,
        /// <summary>
        /// VolumeDown2 is 201, the last member before the long Pro-prefixed run.
        /// </summary>
        VolumeDown2,

        /// <summary>
        /// ProEyeDropper is 202. The Pro prefix is only part of the name and starts no new
        /// numbering, so the count carries straight on from VolumeDown2.
        /// </summary>
        ProEyeDropper,

        ProFolderOpen,

        ProCopy,
        ProPencil,

        ProCaretRight16,

        ProQuestionLine,

        ProQuestionCircle,
        ProQuestionCircleSolid,

        ProStars,

        ProHome,
        ProCog,

        ProFolder,
        ProFolder2,

        ProGallery,
        ProTextBlock,

        ProShapes,

        ProTimer,
        ProMusic,

        ProSubtitle,

        ProBackground,

        ProMaximize,

        ProStepBack,
        ProStepForward,
        ProPlay,
        ProPause,
        ProStop,
        ProUndo,
        ProRedo,
        ProLink,

        ProFilpVert,
        ProFilpHorz,

        ProInfo,
        ProError,
        ProWarning,
        ProSuccess,

        ProKey,

        ProArrowLeft,

        ProCursor,

        ProClock,
        ProVolumeAdd,
        ProVolumeMute,

        ProChevronRight,

        ProRecordCircle,
        ProVideoPlay,
        ProCheckCircleOutline,

        ProPhotoCamera,
        ProTrash,

        ProZoompan,

        ProCursorClick,

        ProYoutube,

        ProAudio,
        ProDisplay,
        ProMicrophone,
        ProNoAudio,
        ProNoDisplay,
        ProNoMicrophone,
        ProNoVideoCamera,
        ProRegion,
        ProVideoCamera,
        ProWindow,

        ProRepeat,
        ProEdit,
        ProTrash2,

        ProPortraitCircle,

        ProPortraitSquare,

        ProAlignTop,
        ProAlignVCenter,
        ProAlignBottom,
        ProAlignLeft,
        ProAlignHCenter,
        ProAlignRight,

        ProAbout,
        ProHelp,
        ProKeyboard,

        ProPrivacy,

        ProRecord,
        ProSpeaker,

        ProCursor2,

        ProMicrophone2,

        ProSubtitle2,

        ProTitles,

        ProLock,
        ProUnlock,

        ProAR16x9,

        ProAR4x3,

        ProAR21x9,

        ProAR9x16,
        ProAR3x4,
        ProAR1x1,

        /// <summary>
        /// The _v2 members are additional entries with their own values. They sit alongside
        /// ProAR16x9, ProAR4x3, ProAR9x16 and ProAR1x1 rather than replacing them.
        /// </summary>
        ProAR16x9_v2,
        ProAR4x3_v2,
        ProAR9x16_v2,
        ProAR1x1_v2,

        ProMinus16,
        ProPlus16,

        ProArrowClockwise16,

        ProType16,

        ProMusic16,

        ProCopyCustomized16,

        ProCopy16,
        ProClipboardText16,

        ProScissors16,

        ProCustomForward16,
        ProCustomBackward16,

        ProImport16,

        ProSearchNormal16,

        ProChevronLeft16,
        ProArrowRight16,
        ProChevronUp16,
        ProChevronDown16,
        ProExport16,

        ProSizeFill16,
        ProSizeFit16,

        ProMicrophone16,

        ProVolume16,

        ProBold16,
        ProItalic16,
        ProTextAlignLeft16,
        ProTextAlignCenter16,
        ProTextAlignRight16,

        ProMagicpen16,
        ProAdd16,
        ProSettings16,
        ProTrash16,
        ProTime16,
        ProTime2_16,
        ProGallery16,
        ProClose16,
        ProExport2_16,
        ProCircleCheck16,

        ProMenu16,
        ProUpgrade16,


        /// <summary>
        /// The two blank lines above leave no gap, so ProTickRoundSolid16 is exactly one more than
        /// ProUpgrade16.
        /// </summary>
        ProTickRoundSolid16,
        ProAspect16,
        ProKey16,

        ProLanguage16,
        ProTranslate16,

        ProPencil16,
        ProRecordCircle16,
        ProVideoPlay16,
        ProPlay16,
        ProPause16,
        ProStop16,
        ProTablerPlay16,
        ProSizeNESW16,

        ProFloppyDisk16,
        ProYouTube16,
        ProGoogleDrive16,
        ProCheck16,

        ProRegion16,

        ProFBCShare16,

        ProWarning20,

        ProFancyCheck20,

        ProMusic48,
        /// <summary>
        /// AudioPlot and the members after it have no Pro prefix but continue the same sequence.
        /// Appending new members after playBox is the only way to add one that leaves every
        /// existing value unchanged.
        /// </summary>
        AudioPlot,
        MovieObjectText,
        SelectionDrag,
        WindowAlt,
        Monitor,
        MonitorRemove,
        DrawPenThin,
        DrawPenMedium,
        DrawPenThick,
        /// <summary>
        /// pauseBox and playBox begin with lower-case letters. ToString returns them in exactly
        /// that casing, and Enum.Parse without ignoreCase needs the same casing to find them.
        /// </summary>
        pauseBox,
        playBox
    }
}
