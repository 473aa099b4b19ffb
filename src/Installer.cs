/*
 * Applies a chosen list of updates: items whose Kind is "App" are upgraded one at a time through
 * the winget command line, and every other item is matched against a fresh Windows Update search
 * and then downloaded and installed as one batch through the Windows Update COM objects. Install
 * is the entry point. It resets the public outcome fields, runs apps first and Windows items
 * second, and leaves those fields for the caller to read afterwards. Progress is reported as
 * completed-of-total counts kept in two shared counters. Cancellation is checked between steps
 * through the optional cancel object and leaves Install as OperationCanceledException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

namespace SmartUpdater
{
    /// <summary>
    /// Results live in public fields that Install clears at its start, so an instance only
    /// describes its most recent Install call.
    /// </summary>
    internal sealed class Installer
    {
        /// <summary>
        /// log and status are called without null checks and must be supplied; progress may be
        /// null, and a null cancel turns every cancellation check into a no-op.
        /// </summary>
        private readonly Action<string> log;
        private readonly Action<string> status;
        private readonly Action<InstallProgressInfo> progress;
        private readonly OperationCancel cancel;
        /// <summary>
        /// Every progress report carries these two counters; completedItems rises by one per app
        /// and by the whole Windows selection count in a single step.
        /// </summary>
        private int totalItems;
        private int completedItems;

        public bool AppFailed;
        public bool RepairRecommended;
        public string RepairReason;
        public bool RebootRequired;
        public bool RestartRecommended;
        public bool WindowsUpdateFailed;
        public string WindowsUpdateFailureSummary;
        /// <summary>
        /// Counts both app upgrades skipped for the two recognised winget exit codes and Windows
        /// selections that are no longer offered.
        /// </summary>
        public int SkippedUpdates { get; private set; }

        /// <summary>
        /// Passes a null cancel object, so a run started through this constructor cannot be
        /// canceled.
        /// </summary>
        public Installer(Action<string> logAction, Action<string> statusAction, Action<InstallProgressInfo> progressAction)
            : this(logAction, statusAction, progressAction, null)
        {
        }

        public Installer(Action<string> logAction, Action<string> statusAction, Action<InstallProgressInfo> progressAction, OperationCancel cancelState)
        {
            log = logAction;
            status = statusAction;
            progress = progressAction;
            cancel = cancelState;
        }

        public bool Install(List<UpdateItem> items)
        {
            // Starts true and is only ever set to false, so one failed or skipped item makes the
            // whole call return false.
            bool ok = true;
            totalItems = items.Count;
            completedItems = 0;
            AppFailed = false;
            RepairRecommended = false;
            RepairReason = "";
            RebootRequired = false;
            RestartRecommended = false;
            WindowsUpdateFailed = false;
            WindowsUpdateFailureSummary = "";
            SkippedUpdates = 0;
            // The first report shows 0 of totalItems before any work starts.
            ReportProgress("Preparing selected updates.");

            List<UpdateItem> apps = new List<UpdateItem>();
            List<UpdateItem> windows = new List<UpdateItem>();
            // The comparison is exact and case-sensitive; any Kind other than "App" goes to the
            // Windows list. Order within each group is kept, but all apps run before any Windows
            // item.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Kind == "App")
                {
                    apps.Add(items[i]);
                }
                else
                {
                    windows.Add(items[i]);
                }
            }

            for (int i = 0; i < apps.Count; i++)
            {
                // Checked before each app starts; while winget runs, the cancel object is also
                // handed to CommandRunner.
                ThrowIfCanceled();
                UpdateItem item = apps[i];
                string itemStatus = "Installing app " + (i + 1).ToString() + " of " + apps.Count.ToString() + ": " + item.Name;
                status(itemStatus);
                ReportProgress(itemStatus);
                // A failure or skip does not stop the loop; the remaining apps are still
                // attempted.
                if (!InstallApp(item))
                {
                    ok = false;
                }
                // The app counts as processed whether it succeeded, was skipped or failed.
                completedItems++;
                ReportProgress("Processed " + item.Name + ".");
            }

            // All Windows selections share one search, one download and one install, so they are
            // counted and reported as a group.
            if (windows.Count > 0)
            {
                ThrowIfCanceled();
                status("Installing Windows Update selections...");
                if (!InstallWindowsUpdates(windows))
                {
                    ok = false;
                }
            }

            ReportProgress("Finished selected updates.");
            return ok;
        }

        /// <summary>
        /// Returns false and sets AppFailed when winget cannot be located; otherwise it runs winget
        /// and leaves classification of the exit code to ApplyAppResult.
        /// </summary>
        private bool InstallApp(UpdateItem item)
        {
            string winget;
            if (!Winget.TryFindWinget(out winget))
            {
                log("winget was not found. Cannot install app update: " + item.Name + ".");
                AppFailed = true;
                return false;
            }

            ThrowIfCanceled();
            string args = BuildAppArguments(item);
            log("Installing " + item.Name + " " + item.AvailableVersion + "...");
            // The delegate is a heartbeat that receives the elapsed time while winget is still
            // running; it logs and re-reports progress without changing any counters.
            CommandResult result = CommandRunner.Run(winget, args, log, delegate (TimeSpan elapsed)
            {
                log(item.Name + " is still installing. Elapsed: " + TimeFormatter.Format(elapsed) + ".");
                ReportProgress("Still installing " + item.Name + ".");
            }, cancel);
            return ApplyAppResult(item, result);
        }

        /// <summary>
        /// For example, Id Foo.Bar with Source winget gives "upgrade --id" with the quoted Id, then
        /// "--source" with the quoted source, then the fixed flags. An empty or whitespace Source
        /// drops the --source part entirely.
        /// </summary>
        internal static string BuildAppArguments(UpdateItem item)
        {
            string source = string.IsNullOrWhiteSpace(item.Source) ? "" : " --source " + ArgumentQuoter.Quote(item.Source);
            return "upgrade --id " + ArgumentQuoter.Quote(item.Id) + source + " --exact --accept-package-agreements --accept-source-agreements --disable-interactivity --silent";
        }

        /// <summary>
        /// A canceled run is rethrown, so the app loop stops instead of counting the item. Exit
        /// code 0 is success. The two listed codes count as skips and leave AppFailed false. Any
        /// other code sets AppFailed.
        /// </summary>
        internal bool ApplyAppResult(UpdateItem item, CommandResult result)
        {
            if (result.Canceled)
            {
                throw new OperationCanceledException();
            }

            ThrowIfCanceled();
            if (result.ExitCode == 0)
            {
                log("Installed " + item.Name + ".");
                return true;
            }

            if (result.ExitCode == -1978335212
                || result.ExitCode == -1978335189)
            {
                SkippedUpdates++;
                // Each of the two skip codes gets its own explanation, and both end with the same
                // advice to check again.
                log("Skipped " + item.Name + ": " + (result.ExitCode == -1978335212
                    ? "the installed package could not be matched in this account."
                    : "no upgrade applies to this PC or the selected source.")
                    + " Nothing was installed. Check for updates again.");
                return false;
            }

            AppFailed = true;
            log("Installer returned exit code " + result.ExitCode.ToString() + " for " + item.Name + ".");
            return false;
        }

        /// <summary>
        /// Any selected item whose Key is missing from foundKeys is logged and counted. For
        /// example, with 3 selected and 2 found it returns 1 and raises SkippedUpdates by 1. Key
        /// matching follows the comparer of the set passed in.
        /// </summary>
        internal int RecordUnavailableWindowsSelections(List<UpdateItem> selected, HashSet<string> foundKeys)
        {
            int skipped = 0;
            foreach (UpdateItem item in selected)
            {
                if (foundKeys.Contains(item.Key))
                {
                    continue;
                }

                skipped++;
                log("Skipped " + item.Name + ": this exact Windows update is no longer offered. It may already be installed, superseded or no longer applicable. Check for updates again; no replacement was installed.");
            }

            SkippedUpdates += skipped;
            return skipped;
        }

        /// <summary>
        /// Re-searches Windows Update, keeps only the found updates whose keys match the selection,
        /// downloads them, and installs those that report as downloaded. Every path except
        /// cancellation adds the whole selection to completedItems and returns false on any failure
        /// or skip.
        /// </summary>
        private bool InstallWindowsUpdates(List<UpdateItem> selectedItems)
        {
            try
            {
                ThrowIfCanceled();
                ReportProgress("Preparing Windows Update selections.");
                dynamic session = Com.Create("Microsoft.Update.Session");
                dynamic searcher = session.CreateUpdateSearcher();
                // Only updates that are not installed and not hidden are searched. Any result code
                // other than 2 throws, which the general catch below turns into a Windows failure.
                dynamic search = searcher.Search("IsInstalled=0 and IsHidden=0");
                if (Convert.ToInt32(search.ResultCode) != 2)
                {
                    throw new InvalidOperationException("Windows Update could not fully refresh the available updates. Try checking again.");
                }

                dynamic foundUpdates = search.Updates;
                dynamic selected = Com.Create("Microsoft.Update.UpdateColl");
                HashSet<string> foundKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Used as a case-insensitive set, so duplicate selections collapse into one entry.
                Dictionary<string, bool> selectedKeys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < selectedItems.Count; i++)
                {
                    ThrowIfCanceled();
                    selectedKeys[selectedItems[i].Key] = true;
                }

                for (int i = 0; i < foundUpdates.Count; i++)
                {
                    ThrowIfCanceled();
                    dynamic update = foundUpdates.Item(i);
                    bool isDriver = WindowsUpdateUtil.IsDriver(update);
                    // Rebuilds the same category|UpdateID|revision shape as UpdateItem.Key. A
                    // newer revision of the same update produces a different key, so it does not
                    // match and its selection is reported as skipped.
                    string key = (isDriver ? "Driver" : "Windows") + "|" + Convert.ToString(update.Identity.UpdateID) + "|" + Convert.ToString(update.Identity.RevisionNumber);
                    if (!selectedKeys.ContainsKey(key))
                    {
                        continue;
                    }

                    // EULA acceptance is attempted for each matched update before it joins the
                    // collection that is downloaded and installed.
                    WindowsUpdateUtil.TryAcceptEula(update, log);
                    selected.Add(update);
                    foundKeys.Add(key);
                    log("Queued " + Convert.ToString(update.Title) + ".");
                }

                int skippedSelections = RecordUnavailableWindowsSelections(selectedItems, foundKeys);
                // When nothing matched, the download is never started. The skipped items have
                // already been logged, so the whole selection is just counted as done.
                if (selected.Count == 0)
                {
                    completedItems += selectedItems.Count;
                    ReportProgress("Selections changed. Check for updates again.");
                    return false;
                }

                log("Downloading " + selected.Count.ToString() + " Windows Update item(s)...");
                ReportProgress("Downloading " + selected.Count.ToString() + " Windows Update item(s).");
                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = selected;
                var downloadProgressCallback = new WindowsUpdateDownloadProgressChangedCallback();
                var downloadCompletedCallback = new WindowsUpdateDownloadCompletedCallback();
                // Runs the download through the polling helper, with BeginDownload/EndDownload for
                // live progress and Download as the blocking fallback.
                dynamic downloadResult = RunWindowsUpdateJob("Download", (object)selected,
                    () => downloader.BeginDownload(downloadProgressCallback, downloadCompletedCallback, null),
                    job => downloader.EndDownload(job),
                    () => downloader.Download(), "Windows download");
                // Keeps both callback objects reachable until the job has ended, so they cannot be
                // collected while the asynchronous download may still call them.
                GC.KeepAlive(downloadProgressCallback);
                GC.KeepAlive(downloadCompletedCallback);
                log("Download result: " + WindowsUpdateUtil.ResultCodeToText(Convert.ToInt32(downloadResult.ResultCode)));
                // A repairable per-update error marks repair and restart as recommended even if
                // the install later succeeds.
                bool unresolvedError = WindowsUpdateUtil.LogPerUpdateResults("Download", downloadResult, selected, log);
                if (unresolvedError)
                {
                    RepairRecommended = true;
                    RepairReason = "Windows Update download returned a repairable error.";
                    RestartRecommended = true;
                }
                // An empty result means no per-update download failure was found.
                string failureSummary = WindowsUpdateUtil.FirstFailureText("Download", downloadResult, selected);
                if (failureSummary.Length > 0)
                {
                    WindowsUpdateFailed = true;
                    WindowsUpdateFailureSummary = failureSummary;
                }

                // Only updates that report as downloaded go on to installation; each one that did
                // not download is logged and marks the run as failed.
                dynamic downloaded = Com.Create("Microsoft.Update.UpdateColl");
                for (int i = 0; i < selected.Count; i++)
                {
                    ThrowIfCanceled();
                    dynamic update = selected.Item(i);
                    if (WindowsUpdateUtil.SafeBool(update.IsDownloaded))
                    {
                        downloaded.Add(update);
                        continue;
                    }

                    log("Skipping item that did not download: " + Convert.ToString(update.Title));
                    WindowsUpdateFailed = true;
                    if (WindowsUpdateFailureSummary.Length == 0)
                    {
                        WindowsUpdateFailureSummary = "Some selected updates did not download.";
                    }
                }

                // This fixed summary replaces any earlier download summary, because nothing can be
                // installed.
                if (downloaded.Count == 0)
                {
                    log("No downloaded Windows Update items are ready to install.");
                    WindowsUpdateFailed = true;
                    WindowsUpdateFailureSummary = "No downloaded Windows Update items are ready to install.";
                    completedItems += selectedItems.Count;
                    ReportProgress("No downloaded Windows Update items are ready to install.");
                    return false;
                }

                log("Installing " + downloaded.Count.ToString() + " Windows Update item(s)...");
                ReportProgress("Installing " + downloaded.Count.ToString() + " Windows Update item(s).");
                dynamic installer = session.CreateUpdateInstaller();
                installer.Updates = downloaded;
                var installProgressCallback = new WindowsUpdateInstallationProgressChangedCallback();
                var installCompletedCallback = new WindowsUpdateInstallationCompletedCallback();
                dynamic installResult = RunWindowsUpdateJob("Install", (object)downloaded,
                    () => installer.BeginInstall(installProgressCallback, installCompletedCallback, null),
                    job => installer.EndInstall(job),
                    () => installer.Install(), "Windows installation");
                GC.KeepAlive(installProgressCallback);
                GC.KeepAlive(installCompletedCallback);
                int installCode = Convert.ToInt32(installResult.ResultCode);
                log("Install result: " + WindowsUpdateUtil.ResultCodeToText(installCode));
                bool unresolvedInstallError = WindowsUpdateUtil.LogPerUpdateResults("Install", installResult, downloaded, log);
                string installFailure = WindowsUpdateUtil.FirstFailureText("Install", installResult, downloaded);
                // The install counts as failed when its result code is not 2 or any update reports
                // a failure. A per-update failure text replaces an earlier download summary, while
                // the result-code text is used only when no summary exists yet.
                if (installCode != 2 || installFailure.Length > 0)
                {
                    WindowsUpdateFailed = true;
                    if (installFailure.Length > 0)
                    {
                        WindowsUpdateFailureSummary = installFailure;
                    }
                    else if (WindowsUpdateFailureSummary.Length == 0)
                    {
                        WindowsUpdateFailureSummary = "Install result: " + WindowsUpdateUtil.ResultCodeToText(installCode);
                    }
                }

                // Read from the install result even when failures were recorded, since some
                // updates may still have been applied.
                RebootRequired = WindowsUpdateUtil.SafeBool(installResult.RebootRequired);
                log("Reboot required: " + RebootRequired.ToString());
                completedItems += selectedItems.Count;
                ReportProgress("Completed Windows Update selections.");
                if (unresolvedError || unresolvedInstallError)
                {
                    RepairRecommended = true;
                    RepairReason = "Windows Update returned a repairable error.";
                    RestartRecommended = true;
                }
                // When the overall install code is not 2 and a repairable error occurred, the
                // reason text set just above is replaced with the retry advice; the flags are
                // already set.
                if (installCode != 2 && (unresolvedError || unresolvedInstallError))
                {
                    RepairRecommended = true;
                    RepairReason = "Windows Update repair is recommended before retrying.";
                    RestartRecommended = true;
                }
                // Returns false whenever any selection was skipped, even if everything that was
                // queued installed cleanly.
                return !WindowsUpdateFailed && skippedSelections == 0;
            }
            catch (OperationCanceledException)
            {
                log("Windows Update install canceled.");
                ReportProgress("Windows Update install canceled.");
                throw;
            }
            catch (Exception ex)
            {
                log("Windows Update install failed: " + ex.Message);
                WindowsUpdateFailed = true;
                WindowsUpdateFailureSummary = ex.Message;
                completedItems += selectedItems.Count;
                ReportProgress("Windows Update install failed.");
                return false;
            }
        }

        /// <summary>
        /// Starts an asynchronous job with begin and polls it once per second until it completes,
        /// then collects the result with end and cleans up the job. If begin throws anything other
        /// than a cancellation, the blocking call runs instead and reports only start and finish.
        /// updates is used only to build progress text.
        /// </summary>
        private dynamic RunWindowsUpdateJob(string operation, dynamic updates, Func<dynamic> begin, Func<dynamic, dynamic> end, Func<dynamic> blocking, string stageKey)
        {
            dynamic job = null;
            try
            {
                ThrowIfCanceled();
                job = begin();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log(operation + " live progress is unavailable; running normally. " + ex.Message);
                ThrowIfCanceled();
                ReportProgress(operation + " is running.");
                dynamic normalResult = blocking();
                ThrowIfCanceled();
                ReportProgress(operation + " finished.");
                return normalResult;
            }

            // lastPercent is handed back to JobPercent on every poll. lastLoggedPercent starts at
            // -10 so that a first reading of 0 is logged. After that, readings of 0, 5, 10, 17 and
            // 20 log only 0, 10 and 20, and completion is always logged.
            int lastPercent = -1;
            int lastLoggedPercent = -10;
            while (true)
            {
                // Ask Windows Update to abort (best effort), then clean up the job.
                if (cancel != null && cancel.IsCancellationRequested)
                {
                    WindowsUpdateUtil.TryAbortJob(job, log);
                    WindowsUpdateUtil.TryCleanUpJob(job);
                    throw new OperationCanceledException();
                }

                bool completed = WindowsUpdateUtil.JobIsCompleted(job);
                int percent = WindowsUpdateUtil.JobPercent(job, lastPercent);
                lastPercent = percent;
                string title = WindowsUpdateUtil.JobProgressText(job, updates, percent);
                // A negative percent means no figure is available, so the text says the operation
                // is running instead of showing a number.
                string progressText = percent >= 0 ? operation + " " + percent.ToString() + "%" : operation + " is running";
                if (title.Length > 0)
                {
                    progressText = progressText + " - " + title;
                }
                // Only these job reports carry a percent and stage key; other reports pass -1 and
                // null.
                ReportProgress(progressText, percent, stageKey);
                status(progressText);

                if (percent >= lastLoggedPercent + 10 || completed)
                {
                    log(progressText);
                    lastLoggedPercent = percent;
                }
                if (completed)
                {
                    break;
                }

                // The whole polling loop blocks the calling thread, and cancellation is noticed
                // only once per second.
                System.Threading.Thread.Sleep(1000);
            }

            // end is called only after completion has been seen, and the job is cleaned up after
            // its result has been read.
            dynamic result = end(job);
            WindowsUpdateUtil.TryCleanUpJob(job);
            ReportProgress(operation + " finished.");
            return result;
        }

        /// <summary>
        /// Does nothing when no cancel object was supplied.
        /// </summary>
        private void ThrowIfCanceled()
        {
            if (cancel != null)
            {
                cancel.ThrowIfRequested();
            }
        }

        private void ReportProgress(string currentAction)
        {
            // -1 tells the receiver that no percentage is known for this step.
            ReportProgress(currentAction, -1, null);
        }

        private void ReportProgress(string currentAction, int percentComplete, string stageKey = null)
        {
            if (progress != null)
            {
                progress(new InstallProgressInfo(totalItems, completedItems, currentAction, percentComplete, stageKey));
            }
        }
    }
}
