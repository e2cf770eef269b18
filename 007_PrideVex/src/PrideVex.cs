using BBLogLibraryCore;
using System;

namespace PrideVex
{
    //Mouse Button Const
    public enum BBMouseButton
    {
        /// <summary>
        /// Values match the Windows virtual-key codes for mouse buttons.
        /// </summary>
        VK_LBUTTON = 0x01, //    Left mouse button
        VK_RBUTTON = 0x02, //    Right mouse button
        VK_CANCEL = 0x03, //    Control-break processing
        VK_MBUTTON = 0x04, //    Middle mouse button(three-button mouse)
        VK_XBUTTON1 = 0x05, //    X1 mouse button
        VK_XBUTTON2 = 0x06, //    X2 mouse button
    }

    /// <summary>
    /// Tells whether a path points into the registry or the file system; Registry is the zero
    /// default.
    /// </summary>
    public enum BBPATH_TYPE
    {
        Registry = 0,
        FileSystem,
    }

    //Visual Control Anchors
    public class BBVisualControlAnchors
    {
        /// <summary>
        /// Untyped so each caller can attach its own handle object to every anchor point.
        /// </summary>
        public object LeftTop;
        public object RightTop;
        public object RightBottom;
        public object LeftBottom;
        public object Left;
        public object Top;
        public object Right;
        public object Bottom;
        public object Move;
        public object Rotate;
    }

    public enum SessionNotification
    {
        Lock = 0,
        Unlock,
    }

    public enum VertHoriLinesAlign
    {
        Start = 0,
        End,
        Nearest,
    }

    //Video privacy
    public enum VideoPrivacy
    {
        /// <summary>
        /// Unassigned is first so a default value means no privacy has been chosen.
        /// </summary>
        Unassigned,
        EVERYONE,
        ALL_FRIENDS,
        FRIENDS_OF_FRIENDS,
        CUSTOM,
        SELF,
        /// <summary>
        /// The list mixes settings of several services; a value may mean nothing to a given client.
        /// </summary>
        Unlisted, //FOR Vimeo Only
        Public,
        Private
    }

    //Video capture request error
    public enum VideoSessionError
    {
        Success = 0,
        NoAppFolder,
    }

    public enum VideoSessionState
    {
        /// <summary>
        /// Invalid is zero so an uninitialized session never reads as started.
        /// </summary>
        Invalid = 0,
        Init,
        Progress,
        Complete,
    }

    public enum VideoCaptureDeviceNotificationType
    {
        Added,
        Removed,
    }

    // This is a serializable enumeration.
    // Don't change the values.
    public enum VideoStreamResult
    {
        /// <summary>
        /// Stored by number, so new results go at the end and existing ones keep their values.
        /// </summary>
        Success = 0,
        Error,
        ConnectionProblem,
        NoStreams,
        TwoFARequired
    }

    /// <summary>
    /// Freshdesk Ticket's Form Status, Priority and Source
    /// </summary>
    // This is a serializable enumeration.
    // Don't change the values.
    public enum FreshdeskTicketStatus
    {
        None = 0,
        /// <summary>
        /// Numbers follow the Freshdesk API codes, which is why Open starts at 2.
        /// </summary>
        Open = 2,
        Pending = 3,
        Resolved = 4,
        Closed = 5
    }

    // This is a serializable enumeration.
    // Don't change the values.
    public enum FreshdeskTicketPriority
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Urgent = 4
    }

    // This is a serializable enumeration.
    // Don't change the values.
    public enum FreshdeskTicketSource
    {
        None = 0,
        Email = 1,
        Portal = 2,
        Phone = 3,
        /// <summary>
        /// The gap between 3 and 7 mirrors the Freshdesk source codes; do not renumber.
        /// </summary>
        Chat = 7,
        Mobihelp = 8,
        FeedbackWidget = 9,
        OutboundEmail = 10
    }

    public enum FreshdeskCustomFieldType
    {
        /// <summary>
        /// Chooses how a custom field value is written into the ticket.
        /// </summary>
        String, Number, Boolean
    }

    /// <summary>
    /// Win32 ShowWindow commands.
    /// </summary>
    public enum WindowShowStyle : uint
    {
        ShowNormal = 1,
        ShowMaximized = 3
    }
}
