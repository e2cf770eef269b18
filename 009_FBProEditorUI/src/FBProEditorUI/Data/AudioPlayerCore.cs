/*
 * Wraps a TAudioPlayer built for one url in a play/stop toggle that runs the player's Start and
 * Stop on thread-pool tasks and reports progress through StateEvent. Three flags guarded by sync
 * coordinate the work. IsPlaying is what the caller last asked for, starting marks a Start call
 * still running, and started marks a player that really began. Play and Stop may interleave; the
 * start task reconciles the request with the outcome once Start returns. Reaching end of file
 * calls Stop. StateEvent can therefore fire on a background thread.
 */
using FBEditorCore;
using System.Reflection;
using System.Threading.Tasks;
using BBLogLibraryCore;

namespace FBProEditorUI.Data
{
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
        private bool starting;
        private readonly object sync = new object();

        public AudioPlayerCore(string url)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            
            this.audioPlayer = new TAudioPlayer("", url, 128, OnProgress);
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Play()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool runStart;

            lock (sync)
            {
                if (IsPlaying)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, IsPlaying");
                    return;
                }

                // IsPlaying is set before any task runs, so a second Play returns at once and a
                // Stop sees a pending request it can cancel.
                IsPlaying = true;
                runStart = !starting;
                starting = true;
            }

            // Download is raised for every accepted Play, including one that joins a start already
            // in flight.
            StateEvent?.Invoke(State.Download);

            // An earlier Start() is still running; its task reports the outcome.
            if (!runStart)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, start in progress");
                return;
            }

            Task.Run(() =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Start playback in task");

                bool result = false;

                try
                {
                    result = this.audioPlayer.Start();
                }
                catch (System.Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "audioPlayer.Start returned {0}", result);

                bool stopPlayer;
                bool report;

                // There are three outcomes. If Stop came meanwhile and Start succeeded, the player
                // is stopped here, because Stop saw started as false and skipped it. If Start
                // failed while still wanted, IsPlaying drops and Error is raised. If Stop came and
                // Start failed, nothing is reported, since Stop already raised Stop.
                lock (sync)
                {
                    starting = false;
                    started = result;
                    stopPlayer = !IsPlaying && started;
                    report = IsPlaying;

                    if (stopPlayer)
                    {
                        started = false;
                    }
                    else if (IsPlaying && !started)
                    {
                        IsPlaying = false;
                    }
                }

                if(stopPlayer)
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
                    
                    StateEvent?.Invoke(State.Stop);
                }
                else if (report)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), $"Playback {(result ? "started" : "failed")}");
                    StateEvent?.Invoke(result ? State.Play : State.Error);
                }
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool stopPlayer;

            lock (sync)
            {
                if (!IsPlaying)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, !IsPlaying");
                    return;
                }

                IsPlaying = false;
                // While a start is still running, started is false, so the player is left to the
                // start task, which stops it once Start returns.
                stopPlayer = started;
                started = false;
            }

            StateEvent?.Invoke(State.Stop);
            
            if (stopPlayer)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Stop playback");
            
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

        private void OnProgress(double dPlaybackTimeSecs, bool bEOF)
        {
            if (bEOF)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "bEOF");

                // End of file takes the normal Stop path, which raises Stop and stops the player
                // on a separate task.
                Stop();
            }
        }
    }
}
