/*
 * Wraps late-bound Windows Update objects (updates, update collections, jobs and operation
 * results) in helpers that read their members through dynamic dispatch. Failures become fallbacks,
 * log lines or empty strings instead of being thrown. While a job runs, callers pass it and its
 * update collection to the progress helpers. Afterwards they pass the operation result and the
 * same collection to the result helpers, which pair each update with its result by index. Result
 * codes and HRESULTs are turned into text here, and two HRESULTs are flagged as repairable so a
 * caller can act on them.
 */
using System;

namespace SmartUpdater
{
    internal static class WindowsUpdateUtil
    {
        public static bool IsDriver(dynamic update)
        {
            try
            {
                // A numeric Type of 2 counts as a driver. If Type is missing or can't be
                // converted, the title is searched for "driver" case-insensitively, and any
                // failure there yields false.
                return Convert.ToInt32(update.Type) == 2;
            }
            catch
            {
                try
                {
                    return Convert.ToString(update.Title).IndexOf("driver", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static void TryAcceptEula(dynamic update, Action<string> log)
        {
            try
            {
                // SafeBool turns a null or unconvertible EulaAccepted into false, so an unreadable
                // flag leads to an accept attempt rather than a skip. Errors from either step are
                // logged, not thrown.
                if (!SafeBool(update.EulaAccepted))
                {
                    update.AcceptEula();
                }
            }
            catch (Exception ex)
            {
                log("Could not accept EULA: " + ex.Message);
            }
        }

        public static bool SafeBool(object value)
        {
            try
            {
                if (value == null)
                    return false;
                // Strings other than "True" or "False" make Convert.ToBoolean throw, which the
                // catch turns into false.
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        public static string ResultCodeToText(int code)
        {
            // Codes outside 0 to 5 keep their number in the text, so 7 becomes "Unknown(7)".
            switch (code)
            {
                case 0: return "NotStarted";
                case 1: return "InProgress";
                case 2: return "Succeeded";
                case 3: return "SucceededWithErrors";
                case 4: return "Failed";
                case 5: return "Aborted";
                default: return "Unknown(" + code + ")";
            }
        }

        public static bool JobIsCompleted(dynamic job)
        {
            try
            {
                // An unreadable job reads as not completed rather than completed.
                return SafeBool(job.IsCompleted);
            }
            catch
            {
                return false;
            }
        }

        public static int JobPercent(dynamic job, int fallback)
        {
            try
            {
                dynamic progress = job.GetProgress();
                // Reported values are clamped to 0..100, so 130 gives 100 and -5 gives 0. If
                // progress can't be read, the caller's fallback is returned instead, with
                // negatives raised to 0, so a failed read keeps the last shown value.
                int value = Convert.ToInt32(progress.PercentComplete);
                if (value < 0) return 0;
                if (value > 100) return 100;
                return value;
            }
            catch
            {
                return fallback < 0 ? 0 : fallback;
            }
        }

        public static string JobProgressText(dynamic job, dynamic updates, int percent)
        {
            try
            {
                dynamic progress = job.GetProgress();
                // The percent parameter is not used; the text comes only from the job's own
                // progress. -1 marks an unreadable field.
                int itemIndex = SafeInt(progress.CurrentUpdateIndex, -1);
                int itemPercent = SafeInt(progress.CurrentUpdatePercentComplete, -1);
                // An unreadable index or one outside the collection gives empty text rather than a
                // wrong title.
                if (itemIndex < 0 || itemIndex >= Convert.ToInt32(updates.Count))
                    return "";

                string title = Convert.ToString(updates.Item(itemIndex).Title);
                // Titles over 58 characters are cut to 55 plus "...", so a 70-character title
                // comes back as exactly 58 characters.
                if (title.Length > 58) title = title.Substring(0, 55) + "...";
                return itemPercent >= 0
                    ? title + " (" + itemPercent + "% of this item)"
                    : title;
            }
            catch
            {
                return "";
            }
        }

        public static void TryCleanUpJob(dynamic job)
        {
            try
            {
                // Cleanup errors are swallowed, so calling this never throws.
                job.CleanUp();
            }
            catch
            {
            }
        }

        public static void TryAbortJob(dynamic job, Action<string> log)
        {
            try
            {
                // The confirmation line is only logged if RequestAbort returned without throwing.
                job.RequestAbort();
                log("Windows Update abort requested.");
            }
            catch (Exception ex)
            {
                log("Could not request Windows Update abort: " + ex.Message);
            }
        }

        public static bool LogPerUpdateResults(string operation, dynamic operationResult, dynamic updates, Action<string> log)
        {
            bool repairableFailure = false;
            try
            {
                // Update i is paired with GetUpdateResult(i), so the collection must be the one
                // the operation ran on, in the same order. Any exception stops the loop and logs
                // one line, and the repairable flag found so far is still returned.
                for (int i = 0; i < updates.Count; i++)
                {
                    dynamic update = updates.Item(i);
                    dynamic updateResult = operationResult.GetUpdateResult(i);
                    int resultCode = Convert.ToInt32(updateResult.ResultCode);
                    string resultText = ResultCodeToText(resultCode);
                    string title = Convert.ToString(update.Title);
                    uint hResult = HResultToUInt32(updateResult.HResult);
                    string hResultText = HResultToText(updateResult.HResult);

                    // The flag depends on the HRESULT alone, whatever the result code says.
                    if (IsRepairableHResult(hResult))
                        repairableFailure = true;

                    string line = operation + " detail: " + title + " -> " + resultText + ", HRESULT " + hResultText;
                    // The comparison ignores case, so "install" also gets the reboot state
                    // appended.
                    if (operation.Equals("Install", StringComparison.OrdinalIgnoreCase))
                    {
                        line += ", reboot required: " + SafeBool(updateResult.RebootRequired);
                    }

                    log(line);
                }
            }
            catch (Exception ex)
            {
                log("Could not read " + operation.ToLowerInvariant() + " detail: " + ex.Message);
            }
            return repairableFailure;
        }

        public static string FirstFailureText(string operation, dynamic operationResult, dynamic updates)
        {
            try
            {
                for (int i = 0; i < updates.Count; i++)
                {
                    dynamic update = updates.Item(i);
                    dynamic updateResult = operationResult.GetUpdateResult(i);

                    // The first update whose code isn't 2 (Succeeded) yields its title and HRESULT
                    // text. If the loop throws or finds none, the overall result code is checked
                    // next. An empty string means no failure could be found.
                    if (Convert.ToInt32(updateResult.ResultCode) != 2)
                    {
                        return Convert.ToString(update.Title) + " failed during " + operation.ToLowerInvariant()
                            + " with " + HResultToText(updateResult.HResult) + ".";
                    }
                }
            }
            catch
            {
            }

            try
            {
                int overallCode = Convert.ToInt32(operationResult.ResultCode);
                if (overallCode != 2)
                {
                    return operation + " result: " + ResultCodeToText(overallCode) + ".";
                }
            }
            catch
            {
            }

            return "";
        }

        public static string HResultToText(object value)
        {
            try
            {
                // The value is shown as eight hex digits of its unsigned bit pattern, with a hint
                // appended only for the codes HResultExplanation knows. If conversion fails, the
                // raw value's string form is returned.
                uint unsigned = HResultToUInt32(value);
                string result = "0x" + unsigned.ToString("X8");
                string hint = HResultExplanation(unsigned);
                if (hint.Length > 0)
                    result += " - " + hint;
                return result;
            }
            catch
            {
                return Convert.ToString(value);
            }
        }

        public static bool IsRepairableHResult(uint code)
        {
            // These are the two codes whose hints describe inconsistent component store files and
            // an incomplete download.
            return code == 0x80073712 || code == 0x8024200D;
        }

        public static uint HResultToUInt32(object value)
        {
            // unchecked reinterprets the 32 bits, so negative ints map to codes at or above
            // 0x80000000. Values outside the int range make Convert.ToInt32 throw, which callers
            // here catch.
            return unchecked((uint)Convert.ToInt32(value));
        }

        private static string HResultExplanation(uint code)
        {
            switch (code)
            {
                case 0x80073712:
                    return "Windows component store/update files are inconsistent or corrupted.";
                case 0x8024001E:
                    return "Windows Update service stopped while the operation was running.";
                case 0x80240022:
                    return "Windows Update could not finish because updates are unavailable or the source is not ready.";
                case 0x8024200D:
                    return "The update did not finish downloading correctly.";
                case 0x8024402C:
                    return "Windows Update could not reach the update service.";
                default:
                    return "";
            }
        }

        private static int SafeInt(object value, int fallback)
        {
            try
            {
                // Any conversion failure, including null or non-numeric text, returns the caller's
                // fallback.
                return Convert.ToInt32(value);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
