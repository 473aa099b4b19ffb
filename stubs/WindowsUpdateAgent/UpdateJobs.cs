// Stand-in for the Windows Update Agent's downloader, installer and their asynchronous jobs:
// a job advances 25% each time IsCompleted is read, working through its updates in order.
using System;
using System.Runtime.InteropServices;

namespace WindowsUpdateAgent
{
    /// <summary>The update list a downloader or installer works on.</summary>
    public abstract class UpdateOperation
    {
        protected UpdateColl updates = new UpdateColl();

        public UpdateColl Updates
        {
            get { return updates; }
            set { updates = value ?? throw new ArgumentNullException("value"); }
        }
    }

    [ComVisible(true)]
    public sealed class UpdateDownloader : UpdateOperation
    {
        public UpdateJob BeginDownload(object onProgressChanged, object onCompleted, object state)
        {
            return new UpdateJob(this, updates, DownloadOne, onProgressChanged, onCompleted, state);
        }

        public OperationResult EndDownload(object job) { return UpdateJob.End(this, job); }

        public OperationResult Download() { return EndDownload(BeginDownload(null, null, null)); }

        private static UpdateResult DownloadOne(Update update)
        {
            // Downloading here only sets IsDownloaded and reports success every time, whereas the
            // real downloader transfers the update's files and can fail.
            update.IsDownloaded = true;
            return new UpdateResult(2, 0);
        }
    }

    [ComVisible(true)]
    public sealed class UpdateInstaller : UpdateOperation
    {
        public UpdateJob BeginInstall(object onProgressChanged, object onCompleted, object state)
        {
            return new UpdateJob(this, updates, InstallOne, onProgressChanged, onCompleted, state);
        }

        public OperationResult EndInstall(object job) { return UpdateJob.End(this, job); }

        public OperationResult Install() { return EndInstall(BeginInstall(null, null, null)); }

        private static UpdateResult InstallOne(Update update)
        {
            if (!update.IsDownloaded) return new UpdateResult(4, unchecked((int)0x8024200D));
            if (!update.EulaAccepted) return new UpdateResult(4, unchecked((int)0x80004005));
            int hresult = UpdateState.Install(update.Identity.UpdateID, update.Identity.RevisionNumber);
            if (hresult != 0) return new UpdateResult(4, hresult);
            update.IsInstalled = true;
            return new UpdateResult(2, 0);
        }
    }

    [ComVisible(true)]
    public sealed class UpdateJob
    {
        private readonly object owner;
        private readonly Update[] updates;
        private readonly UpdateResult[] results;
        private readonly Func<Update, UpdateResult> work;
        private object onProgressChanged;
        private object onCompleted;
        private int done;
        private int percent;
        private bool aborted;
        private bool completed;

        internal UpdateJob(object owner, UpdateColl collection, Func<Update, UpdateResult> work, object onProgressChanged, object onCompleted, object state)
        {
            if (collection.Count == 0)
            {
                // The real agent refuses to start a job on an empty update list.
                throw new InvalidOperationException("The update collection is empty; there is nothing to process.");
            }
            this.owner = owner;
            updates = new Update[collection.Count];
            for (int i = 0; i < updates.Length; i++) updates[i] = collection.Item(i);
            results = new UpdateResult[updates.Length];
            this.work = work;
            this.onProgressChanged = onProgressChanged;
            this.onCompleted = onCompleted;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }

        /// <summary>Each read moves the job on by one step; the job is done after four reads.</summary>
        public bool IsCompleted
        {
            get
            {
                if (completed) return true;
                Step();
                return completed;
            }
        }

        public UpdateProgress GetProgress()
        {
            lock (results)
            {
                int index = Math.Min(done, updates.Length - 1);
                int itemPercent = completed ? 100 : Math.Max(0, Math.Min(100, percent * updates.Length - done * 100));
                return new UpdateProgress(percent, index, itemPercent);
            }
        }

        public void RequestAbort()
        {
            lock (results)
            {
                if (!completed) aborted = true;
            }
        }

        public void CleanUp()
        {
            onProgressChanged = null;
            onCompleted = null;
        }

        internal static OperationResult End(object owner, object job)
        {
            UpdateJob updateJob = job as UpdateJob;
            if (updateJob == null || updateJob.owner != owner)
            {
                throw new ArgumentException("The job was not started by this object.", "job");
            }
            // Ending a running job waits for it, which here means running its remaining steps.
            while (!updateJob.IsCompleted) { }
            return updateJob.Result();
        }

        private void Step()
        {
            bool finishedNow;
            lock (results)
            {
                if (completed) return;
                if (!aborted) percent = Math.Min(100, percent + 25);
                int target = aborted ? done : updates.Length * percent / 100;
                while (done < target)
                {
                    try { results[done] = work(updates[done]); }
                    catch (Exception ex) { results[done] = new UpdateResult(4, ex.HResult != 0 ? ex.HResult : unchecked((int)0x80004005)); }
                    done++;
                }
                if (aborted)
                {
                    for (int i = done; i < results.Length; i++) results[i] = new UpdateResult(5, unchecked((int)0x80004004));
                }
                completed = aborted || done == updates.Length;
                finishedNow = completed;
            }

            Notify(onProgressChanged, new ProgressChangedArgs(GetProgress()));
            if (finishedNow) Notify(onCompleted, null);
        }

        private void Notify(object callback, object args)
        {
            if (callback == null) return;
            try
            {
                ((dynamic)callback).Invoke(this, args);
            }
            catch
            {
                // A failing callback must not break the job.
            }
        }

        private OperationResult Result()
        {
            int succeeded = 0;
            foreach (UpdateResult result in results) if (result.ResultCode == 2) succeeded++;
            int code = aborted ? 5 : succeeded == results.Length ? 2 : succeeded > 0 ? 3 : 4;
            return new OperationResult(code, results);
        }
    }

    [ComVisible(true)]
    public sealed class UpdateProgress
    {
        internal UpdateProgress(int percent, int index, int itemPercent)
        {
            PercentComplete = percent;
            CurrentUpdateIndex = index;
            CurrentUpdatePercentComplete = itemPercent;
        }

        public int PercentComplete { get; private set; }
        public int CurrentUpdateIndex { get; private set; }
        public int CurrentUpdatePercentComplete { get; private set; }
    }

    [ComVisible(true)]
    public sealed class ProgressChangedArgs
    {
        internal ProgressChangedArgs(UpdateProgress progress) { Progress = progress; }

        public UpdateProgress Progress { get; private set; }
    }

    [ComVisible(true)]
    public sealed class UpdateResult
    {
        internal UpdateResult(int resultCode, int hresult)
        {
            ResultCode = resultCode;
            HResult = hresult;
        }

        public int ResultCode { get; private set; }
        public int HResult { get; private set; }
        /// <summary>
        /// Always false in this stub, whereas the real agent's per-update result reports true when
        /// that update needs a restart.
        /// </summary>
        public bool RebootRequired { get { return false; } }
    }

    [ComVisible(true)]
    public sealed class OperationResult
    {
        private readonly UpdateResult[] results;

        internal OperationResult(int resultCode, UpdateResult[] results)
        {
            ResultCode = resultCode;
            this.results = results;
        }

        public int ResultCode { get; private set; }
        /// <summary>
        /// Always 0 in this stub, whatever the per-update results are, whereas the real result
        /// reports the error code of a failure that was raised during the operation.
        /// </summary>
        public int HResult { get { return 0; } }
        /// <summary>
        /// Always false in this stub, whereas the real result reports true when the installed
        /// updates need a restart.
        /// </summary>
        public bool RebootRequired { get { return false; } }

        public UpdateResult GetUpdateResult(int index) { return results[index]; }
    }
}
