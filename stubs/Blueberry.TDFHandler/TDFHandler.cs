// Stands in for the maker's queue-file handler (Blueberry.TDFHandler): watches a queue folder for transfer
// description files, takes them into its working folder and runs their uploads one at a time on an S3FileTransfer.
using Blueberry.S3FileTransfer;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Blueberry.TDFHandler
{
    public class TDFHandler
    {
        public delegate void OnIdleEvent();
        public delegate void OnLoadedEvent();
        public delegate bool OnBeforeUploadEvent(TransferDescription td);

        /// <summary>
        /// Raised after a look at the queue that found nothing to upload.
        /// </summary>
        public event OnIdleEvent OnIdle_Event;
        /// <summary>
        /// Raised once the descriptions kept from earlier runs are loaded.
        /// </summary>
        public event OnLoadedEvent OnLoaded_Event;
        /// <summary>
        /// Asked before an upload starts; false leaves it unstarted.
        /// </summary>
        public event OnBeforeUploadEvent OnBeforeUpload_Event;

        public readonly string queueFolder;
        public readonly object lockAccess = new object();
        readonly string transfersFolder;
        readonly int interval;
        readonly bool loadKept;
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        volatile bool stop;

        /// <param name="folder">Holds the Queue folder and the Transfers folder of taken descriptions.</param>
        /// <param name="interval">Milliseconds between looks at the queue.</param>
        /// <param name="loadKept">Loads the descriptions of earlier runs from the Transfers folder first.</param>
        public TDFHandler(string folder, int interval, bool loadKept)
        {
            queueFolder = Directory.CreateDirectory(Path.Combine(folder, "Queue")).FullName;
            transfersFolder = Directory.CreateDirectory(Path.Combine(folder, "Transfers")).FullName;
            this.interval = interval;
            this.loadKept = loadKept;
        }

        public static void MoveFile(string file, string folder)
        {
            string target = Path.Combine(folder, Path.GetFileName(file));
            File.Delete(target);
            File.Move(file, target);
        }

        public void ForceExecution() => wake.Set();

        public void StopWatching()
        {
            stop = true;
            wake.Set();
        }

        /// <summary>
        /// Runs until StopWatching: takes queued descriptions and starts the next upload when none runs.
        /// </summary>
        public void UploadFiles(S3FileTransfer.S3FileTransfer s3ft)
        {
            if (loadKept)
            {
                lock (lockAccess)
                {
                    foreach (string file in Directory.GetFiles(transfersFolder))
                    {
                        var td = TransferDescription.Load(file);
                        if (td.State == TransferDescription.TransferStates.InProgress)
                            s3ft.SetState(td, TransferDescription.TransferStates.Scheduled);
                        s3ft.TransferDescriptions.Add(td);
                    }
                }
                OnLoaded_Event?.Invoke();
            }
            while (!stop)
            {
                bool idle;
                lock (lockAccess)
                {
                    foreach (string file in Directory.GetFiles(queueFolder))
                    {
                        MoveFile(file, transfersFolder);
                        var td = TransferDescription.Load(Path.Combine(transfersFolder, Path.GetFileName(file)));
                        s3ft.SetState(td, TransferDescription.TransferStates.Scheduled);
                        s3ft.TransferDescriptions.Add(td);
                    }
                    var waiting = s3ft.TransferDescriptions.Where(x => x.State == TransferDescription.TransferStates.Scheduled).OrderBy(x => x.Created).ToList();
                    // A paused upload keeps its thread but leaves the turn to the next one.
                    bool running = s3ft.TransferDescriptions.Any(x => x.uploadThread != null && x.State != TransferDescription.TransferStates.Paused);
                    idle = !running && waiting.Count == 0;
                    if (!running)
                    {
                        var next = waiting.FirstOrDefault(x => OnBeforeUpload_Event?.Invoke(x) != false);
                        if (next != null)
                            s3ft.StartUpload(next);
                    }
                }
                if (idle)
                    OnIdle_Event?.Invoke();
                wake.WaitOne(interval);
            }
        }
    }
}
