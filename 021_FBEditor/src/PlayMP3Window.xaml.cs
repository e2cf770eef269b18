/*
 * Test window that plays the file path or URL in tbURL through TAudioPlayerWrapper. Each Play
 * stops and disposes any previous player before making a new one, and Stop, the window's close and
 * a failed start all go through the same StopPlayer teardown. The player's progress callback comes
 * from the player thread and is handed to the dispatcher before the status text changes.
 */
using System;
using System.Windows;
using Microsoft.Win32;

using FBEditorWrappersAndHelpers;

namespace FBEditor
{
    /// <summary>
    /// Plays an MP3 file or stream through the engine's audio player.
    /// </summary>
    public partial class PlayMP3Window : Window
    {
        private TAudioPlayerWrapper pAudioPlayer;

        public PlayMP3Window()
        {
            InitializeComponent();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "MP3|*.mp3|All files|*.*";
            if (dlg.ShowDialog() == true)
            {
                tbURL.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Called by the player thread with the playback time, and at the end of the stream.
        /// </summary>
        private void OnPlaybackProgress(double dPlaybackTimeSecs, bool bEOF)
        {
            // BeginInvoke queues the update without making the player thread wait for the UI.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tbStatus.Text = bEOF ? "Finished" : string.Format("Playing {0:0.0} s", dPlaybackTimeSecs);
            }));
        }

        private async void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            StopPlayer();

            // The empty device id is the default playback device; 100 packets are buffered.
            pAudioPlayer = new TAudioPlayerWrapper("", tbURL.Text, 100, OnPlaybackProgress);
            // CanUse is checked first, so StartAsync runs only on a player that was set up; either
            // failure disposes it.
            if (!pAudioPlayer.CanUse() || !await pAudioPlayer.StartAsync())
            {
                StopPlayer();
                tbStatus.Text = "Unable to play";
                return;
            }
            tbStatus.Text = "Playing";
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (pAudioPlayer != null)
            {
                // Pause() with no argument reads the current state, so this toggles it; the state
                // is read again to show the outcome.
                pAudioPlayer.Pause(!pAudioPlayer.Pause());
                tbStatus.Text = pAudioPlayer.Pause() ? "Paused" : "Playing";
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            StopPlayer();
            tbStatus.Text = "Stopped";
        }

        private void StopPlayer()
        {
            if (pAudioPlayer != null)
            {
                // Stop comes before Dispose, and the field is cleared so a second call does
                // nothing.
                pAudioPlayer.Stop();
                pAudioPlayer.Dispose();
                pAudioPlayer = null;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            StopPlayer();
        }
    }
}
