/*
 * Holds the state of one export: a copy of the request, the camera's host, port, user, password
 * value and channel read at construction, a cancellation source, progress fields that change as
 * the job runs, and a completion signal.
 */
using System;
using System.Threading;

namespace VideoConnect.Core.Export
{
    internal sealed class ExportJob
    {
        public ExportJob(int id, ExportRequest request)
        {
            Id = id;
            Request = request.Copy();
            // The connection values are fixed once here, so later edits to the request's camera do
            // not reach them.
            var device = request.Camera.Device;
            Host = device.Host;
            Port = device.Port;
            User = device.User;
            PasswordProtected = device.PasswordProtected;
            Channel = request.Camera.Camera.Channel;
        }

        public int Id { get; }
        public ExportRequest Request { get; }
        public string Host { get; }
        public int Port { get; }
        public string User { get; }
        public string PasswordProtected { get; }
        public int Channel { get; }
        /// <summary>
        /// Recomputed from the request on each read: a Start of 10:00 and an End of 10:30 give 30
        /// minutes.
        /// </summary>
        public TimeSpan Length { get { return Request.End - Request.Start; } }

        public string Address { get { return Host + ":" + Port; } }

        public CancellationTokenSource Cancellation { get; } = new CancellationTokenSource();
        public CancellationToken Token { get { return Cancellation.Token; } }

        public ExportStage Stage { get; set; }
        public int Percent { get; set; }
        public TimeSpan? Remaining { get; set; }
        public string FilePath { get; set; }
        public string Error { get; set; }
        public bool Committing { get; set; }

        public string TempBase { get; set; }

        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not run inline on the thread
        /// that completes the task.
        /// </summary>
        public System.Threading.Tasks.TaskCompletionSource<bool> Completion { get; } = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Done, Failed and Cancelled are final; any other stage counts as still running.
        /// </summary>
        public static bool IsFinal(ExportStage stage)
        {
            return stage == ExportStage.Done || stage == ExportStage.Failed || stage == ExportStage.Cancelled;
        }
    }
}
