using FBEditorCore;
using System.Reflection;
using System.Threading.Tasks;
using BBLogLibraryCore;

namespace FBProEditorUI.Data
{
    /// <summary>
    /// Plays audio from a web address on a background task and reports Download, Play, Stop or
    /// Error through StateEvent.
    /// </summary>
    public class AudioPlayerCore
    {
        public enum State
        {
            Stop,
            Download,
            Play,
            Error
        }

        public delegate void StateEventHandler(State State);

        public StateEventHandler StateEvent { get; set; }
        public bool IsPlaying { get; private set; }

        private TAudioPlayer audioPlayer;
        private bool started;

        public AudioPlayerCore(string url)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            
            // The 128 is passed to TAudioPlayer as given.
            this.audioPlayer = new TAudioPlayer("", url, 128, OnProgress);
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Play()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (IsPlaying)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, IsPlaying");
                return;
            }

            IsPlaying = true;

            // Download is raised before the task starts, because Start() can block until the
            // stream is ready.
            StateEvent?.Invoke(State.Download);

            Task.Run(() =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Start playback in task");

                try
                {
                    started = this.audioPlayer.Start();
                }
                catch (System.Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "audioPlayer.Start returned {0}", started);

                // Stop() may have run while Start() was blocking. In that case the player that
                // just started is stopped here, and Stop is raised.
                if(!IsPlaying && started)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Playback stopped");

                    try
                    {
                        this.audioPlayer.Stop();
                    }
                    catch (System.Exception ex)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                    
                    started = false;

                    StateEvent?.Invoke(State.Stop);
                }
                else if (IsPlaying)
                {
                    // If Start() failed while playback was still wanted, IsPlaying is reset so a
                    // later Play() can retry.
                    if (!started)
                    {
                        IsPlaying = false;
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), $"Playback {(IsPlaying ? "started" : "failed")}");
                    StateEvent?.Invoke(started ? State.Play : State.Error);
                }
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!IsPlaying)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, !IsPlaying");
                return;
            }

            // Cleared before the check on started, so an in-flight Start() sees the cancellation
            // and stops the player itself.
            IsPlaying = false;

            StateEvent?.Invoke(State.Stop);
            
            if (started)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Stop playback");

                started = false;
            
                // The player is stopped off the caller's thread.
                Task.Run(() =>
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Stop playback in task");

                    try
                    {
                        audioPlayer.Stop();
                    }
                    catch (System.Exception ex)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                });
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reaching end of stream runs the normal Stop path, so listeners get Stop.
        /// </summary>
        private void OnProgress(double dPlaybackTimeSecs, bool bEOF)
        {
            if (bEOF)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "bEOF");

                Stop();
            }
        }
    }
}
