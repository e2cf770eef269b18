/*
 * Declares the WPF dependency properties that carry the window's loading, editing, playback,
 * fullscreen, timeline scale, project, subtitle and credits state, plus a small holder for
 * commands that run either synchronously or asynchronously. The properties are registered
 * statically on the type, so their values live in the dependency property system, and two of them
 * route changes to static callbacks.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using FBProEditorUI.Data;
using FBThirdPartyToolkit.MahApps;


namespace FBProEditorUI
{
    public partial class MainWindow : MetroWindow
    {
        #region Loader actions
        /// <summary>
        /// Each constructor fills exactly one of func and funcAsync and leaves the other null, so a
        /// caller must check which one is set before invoking.
        /// </summary>
        private class ExecuteCommandItem
        {
            public Func<CommandResult> func { get; private set; }
            public Func<Task<CommandResult>> funcAsync { get; private set; }
            public ExecuteCommandItem(Func<CommandResult> func)
            {
                this.func = func;
            }
            public ExecuteCommandItem(Func<Task<CommandResult>> func)
            {
                this.funcAsync = func;
            }
        }

        #endregion // Loader Actions

        #region Constants
        /// <summary>
        /// No metadata is passed, so IsLoading defaults to false; the registered string is the name
        /// bindings resolve.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty
            = DependencyProperty.Register("IsLoading", typeof(Boolean), typeof(MainWindow));

        public static readonly DependencyProperty MainParamsProperty
            = DependencyProperty.Register("MainParams", typeof(MainParams), typeof(MainWindow));

        public static readonly DependencyProperty TimelineScaleProperty
            = DependencyProperty.Register(nameof(TimelineScale), typeof(Double), typeof(MainWindow),
                new PropertyMetadata(0.1, new PropertyChangedCallback(OnTimelineScaleChanged)));

        public static readonly DependencyProperty ProjectDataProperty
            = DependencyProperty.Register("ProjectData", typeof(ProjectData), typeof(MainWindow));

        public static readonly DependencyProperty SubtitlesDataProperty
            = DependencyProperty.Register("SubtitlesData", typeof(SubtitlesData), typeof(MainWindow));

        public static readonly DependencyProperty CreditsDataProperty
            = DependencyProperty.Register("CreditsData", typeof(CreditsData), typeof(MainWindow));

        public static readonly DependencyProperty IsEditingProperty
            = DependencyProperty.Register(nameof(IsEditing), typeof(Boolean), typeof(MainWindow));

        public static readonly DependencyProperty IsEditingEnabledProperty
            = DependencyProperty.Register(nameof(IsEditingEnabled), typeof(Boolean), typeof(MainWindow));

        public static readonly DependencyProperty IsPlayingProperty
            = DependencyProperty.Register(nameof(IsPlaying), typeof(Boolean), typeof(MainWindow));

        public static readonly DependencyProperty FullscreenModeProperty
            = DependencyProperty.Register(nameof(FullscreenMode), typeof(Boolean), typeof(MainWindow),
                new PropertyMetadata(false, OnFullscreenModeChanged));
        #endregion // Constants
    }
}
