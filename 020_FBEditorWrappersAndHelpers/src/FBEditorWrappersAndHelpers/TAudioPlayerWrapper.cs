using System;
using System.Reflection;
using System.Threading.Tasks;

using FBEditorCore;
using BBLogLibraryCore;


namespace FBEditorWrappersAndHelpers
{
    /// <summary>
    /// Audio player wrapper
    /// </summary>
    public class TAudioPlayerWrapper : IDisposable
    {

        /// <summary>
        /// The audio player object reference.
        /// </summary>
        private TAudioPlayer pAudioPlayer;
        /// <summary>
        /// True if dispose() has already been called.
        /// </summary>
        private bool bDisposed;
        /// <summary>
        /// Only the most recent StartAsync call's source is held; a new call replaces it and hands
        /// its result on to the replaced one.
        /// </summary>
        private TaskCompletionSource<bool> _tcs_start;
        private TaskCompletionSource<bool> _tcs_stop;

        /// <param name="sPlaybackDeviceId">The playback audio device Id.</param>
        /// <param name="sURL">The http url.</param>
        /// <param name="i32MaxPaketsInQueue">The max pakekts in queue buffer.</param>
        /// <param name="pPlaybackProgressor">Event which shows the streaming progress.</param>
        public TAudioPlayerWrapper(String sPlaybackDeviceId, String sURL, int i32MaxPaketsInQueue, TAudioPlayerProgressorEvent pPlaybackProgressor)
        {
            // Construction never throws on a failed CanUse; instead the player is dropped and
            // every later call becomes a no-op or returns false.
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                this.pAudioPlayer = new TAudioPlayer(sPlaybackDeviceId, sURL, i32MaxPaketsInQueue, pPlaybackProgressor);
                if (this.pAudioPlayer.CanUse() == false)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "pAudioPlayer.CanUse error");
                    this.pAudioPlayer = null;
                }
            }
        }

        /// <returns>TRUE if object is correctly initialized.</returns>
        public Boolean CanUse()
        {
            return this.pAudioPlayer != null;
        }

        /// <summary>
        /// The disposing flag is false when called from the finalizer, so the player is left alone
        /// there and only the flag is set.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (!this.bDisposed)
                {
                    if (disposing && (this.pAudioPlayer != null))
                    {
                        this.pAudioPlayer.Dispose();
                        this.pAudioPlayer = null;
                    }

                    this.bDisposed = true;
                }
            }
        }

        public void Dispose()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        ~TAudioPlayerWrapper()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                this.Dispose(false);
            }
        }

        /// <summary>
        /// Starts audio playing.
        /// </summary>
        public void Start()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (this.pAudioPlayer == null)
                {
                    // The source is completed here so that StartAsync awaiters also see a failure.
                    this._tcs_start?.TrySetResult(false);//TCS to catch thread result...
                    return;
                }

                Boolean bRet = this.pAudioPlayer.Start();
                // A direct Start call also completes the source left by an earlier StartAsync; a
                // source that is already completed keeps its first result.
                this._tcs_start?.TrySetResult(bRet);//TCS to catch thread result...
                
            }
        }

        /// <summary>
        /// Starts audio playing.
        /// </summary>
        public Task<bool> StartAsync()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // Assigned before Task.Run so that Start always finds the source to complete.
                TaskCompletionSource<bool> tcsPrevious = this._tcs_start;
                this._tcs_start = new TaskCompletionSource<bool>();
                if (tcsPrevious != null)
                {
                    this._tcs_start.Task.ContinueWith(t => tcsPrevious.TrySetResult(t.Result));
                }

                Task.Run(() =>
                {
                    this.Start();
                });

                return this._tcs_start.Task;
            }
        }

        /// <summary>
        /// Stops audio playing.
        /// </summary>
        public void Stop()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (this.pAudioPlayer == null)
                {
                    this._tcs_stop?.TrySetResult(false);//TCS to catch thread result...
                    return;
                }
                Boolean bRet = this.pAudioPlayer.Stop();
                this._tcs_stop?.TrySetResult(bRet);//TCS to catch thread result...
                
            }
        }

        /// <summary>
        /// Stops audio playing.
        /// </summary>
        public Task<bool> StopAsync()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // Assigned before Task.Run so that Stop always finds the source to complete.
                this._tcs_stop = new TaskCompletionSource<bool>();

                Task.Run(() =>
                {
                    this.Stop();
                });

                return this._tcs_stop.Task;
            }
        }

        /// <returns>TRUE if the player is correctly initialized and started.</returns>
        public Boolean IsStarted()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (this.pAudioPlayer == null)
                {
                    return false;
                }

                return this.pAudioPlayer.IsStarted();
            }
        }

        /// <returns>TRUE if the player is paused.</returns>
        public Boolean Pause()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (this.pAudioPlayer == null)
                {
                    return false;
                }

                return this.pAudioPlayer.Pause();
            }
        }

        /// <summary>
        /// Pause/Unpause the player
        /// </summary>
        /// <param name="bPause">If TRUE pause the player</param>
        public void Pause(Boolean bPause)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (this.pAudioPlayer == null)
                {
                    return;
                }

                this.pAudioPlayer.Pause(bPause);
            }
        }

    };

}
