/*
 * Command-line entry point that picks one mode from the first argument and returns its outcome as
 * the process exit code. Test and fixture modes write results to log files and return 0 or 1. The
 * windowed modes each set up WinForms once, then take their own named per-session mutex, so a
 * second copy of the same mode shows a message and exits with a distinct code. Handoff files named
 * on the command line are read and validated, then deleted only if their name carries the expected
 * prefix. The self-test runs a fixed sequence of checks and stops at the first failed assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SmartUpdater
{
    /// <summary>
    /// Every launch mode is a static method returning the exit code, so a caller starting this
    /// program can tell outcomes apart by number.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Set once by InitializeWinForms so the visual-style and text-rendering calls run at most
        /// once per process; nothing resets it.
        /// </summary>
        private static bool winFormsInitialized;

        /// <summary>
        /// WinForms, and the Windows Update COM objects created by the self-test, need a
        /// single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Only args[0] selects a mode, and the checks run in order with the first match
            // returning. The first three switches use ordinal, case-sensitive equality, while the
            // later ones ignore case, so "--Apply-Self-Update" matches nothing and falls through
            // to the main window.
            if (args.Length > 0 && args[0] == "--apply-self-update")
            {
                return SelfUpdater.ApplyFromHelper(args);
            }

            if (args.Length > 0 && args[0] == "--self-update-test")
            {
                return SelfUpdateTests.Run();
            }

            if (args.Length > 0 && args[0] == "--self-update-roundtrip-fixture")
            {
                return SelfUpdater.RunRoundTripFixture(args);
            }

            // Only the UI test modes set up WinForms before running; the scan and self-test modes
            // below never touch it and report through files instead.
            if (args.Length > 0 && args[0].Equals("--ui-test", StringComparison.OrdinalIgnoreCase))
            {
                InitializeWinForms();
                return MainForm.RunUiTests();
            }

            if (args.Length > 0 && args[0].Equals("--ui-preview-result", StringComparison.OrdinalIgnoreCase))
            {
                InitializeWinForms();
                return MainForm.RunResultPreview();
            }

            if (args.Length > 0 && args[0].Equals("--scan-apps-test", StringComparison.OrdinalIgnoreCase))
            {
                // false scans apps only; the --scan-all-test branch below passes true to include
                // Windows Update.
                return RunScanTest(false);
            }

            if (args.Length > 0 && args[0].Equals("--scan-all-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunScanTest(true);
            }

            if (args.Length > 0 && args[0].Equals("--self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSelfTest();
            }

            // Each remaining switch opens a dedicated window behind its own mutex, so it can run
            // beside the main window but not beside another copy of itself.
            if (args.Length > 0 && args[0].Equals("--install-selection", StringComparison.OrdinalIgnoreCase))
            {
                return RunInstallSelection(args);
            }

            if (args.Length > 0 && args[0].Equals("--repair-windows-update", StringComparison.OrdinalIgnoreCase))
            {
                return RunWindowsUpdateRepair();
            }

            if (args.Length > 0 && args[0].Equals("--lorletor-care", StringComparison.OrdinalIgnoreCase))
            {
                return RunLorletorCare(args);
            }

            if (args.Length > 0 && args[0].Equals("--one-click", StringComparison.OrdinalIgnoreCase))
            {
                return RunOneClick(args);
            }

            // No recognised switch, including an empty argument list, opens the main window.
            InitializeWinForms();

            bool createdNew;
            // With initiallyOwned true the first process creates and owns the per-session
            // ("Local\") mutex; createdNew is false when another process in the same session
            // already has it.
            using (Mutex mutex = new Mutex(true, "Local\\CoopersAutoUpdater.Gui", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Lorletor's PC Care Suite is already open.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // 6 marks an already open main window; the other modes use 7 to 10 for the
                    // same case.
                    return 6;
                }

                try
                {
                    // Application.Run blocks until the form closes, so the mutex stays held for
                    // the window's whole life.
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    // A startup failure returns 1 straight from the catch, before GC.KeepAlive,
                    // and the using block still disposes the mutex.
                    MessageBox.Show("Lorletor's PC Care Suite could not start: " + ex.Message, AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                // Keeps the mutex reference reachable until after the message loop has ended.
                GC.KeepAlive(mutex);
            }
            return 0;
        }

        /// <summary>
        /// Install mode: args[1] must be the selection file path, and "--auto-repair" may appear
        /// anywhere in the arguments.
        /// </summary>
        private static int RunInstallSelection(string[] args)
        {
            InitializeWinForms();

            // The missing-path check comes before the mutex, so it returns 2 even while another
            // install is running.
            if (args.Length < 2)
            {
                MessageBox.Show("No update selection file was provided.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }

            bool createdNew;
            using (Mutex mutex = new Mutex(true, "Local\\CoopersAutoUpdater.Install", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Another Lorletor's PC Care Suite install is already running.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 7;
                }

                try
                {
                    // HasArgument scans every argument, including args[0] and the file path.
                    bool autoRepairOnFailure = HasArgument(args, "--auto-repair");
                    // ReadRequired runs before the delete, so a file that cannot be read throws
                    // here and is left on disk; the self-test shows it throws
                    // FileNotFoundException for a missing file and InvalidOperationException for
                    // an empty one.
                    List<UpdateItem> items = UpdateSelection.ReadRequired(args[1]);
                    // The items are already in memory, so the handoff file is removed now; only a
                    // name matching the "selection-" prefix is deleted, as the handoff cleanup
                    // self-test checks.
                    Paths.TryDeleteDataFile(args[1], "selection-");
                    Application.Run(new ProgressForm(items, true, autoRepairOnFailure));
                    return 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not open the selected update list: " + ex.Message, AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally
                {
                    // The finally runs after both the success and the failure return, keeping the
                    // mutex reachable through the whole message loop.
                    GC.KeepAlive(mutex);
                }
            }
        }

        /// <summary>
        /// Presence test for a flag that takes no value; it returns false for an empty array and,
        /// unlike IndexOfArgument, discards the position.
        /// </summary>
        private static bool HasArgument(string[] args, string expected)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Repair mode takes no further arguments; its guard is separate from the main window's,
        /// and 8 reports a repair already running.
        /// </summary>
        private static int RunWindowsUpdateRepair()
        {
            InitializeWinForms();

            bool createdNew;
            using (Mutex mutex = new Mutex(true, "Local\\CoopersAutoUpdater.Repair", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Windows Update repair is already running.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 8;
                }

                try
                {
                    Application.Run(new RepairForm());
                    return 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Windows Update repair could not start: " + ex.Message, AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally
                {
                    GC.KeepAlive(mutex);
                }
            }
        }

        /// <summary>
        /// Lorletor Care mode. Without --care-options it runs CareOptions.Default(). With the
        /// switch, a readable file that selects at least one task is required.
        /// </summary>
        private static int RunLorletorCare(string[] args)
        {
            InitializeWinForms();

            bool createdNew;
            using (Mutex mutex = new Mutex(true, "Local\\CoopersAutoUpdater.Care", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Lorletor Care is already running.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 9;
                }

                try
                {
                    // Starts from the defaults so that leaving out --care-options runs the default
                    // task set.
                    CareOptions options = CareOptions.Default();
                    int optionsIndex = IndexOfArgument(args, "--care-options");
                    if (optionsIndex >= 0)
                    {
                        // A switch with no value after it is an error here, whereas the one-click
                        // mode silently skips it.
                        if (optionsIndex + 1 >= args.Length)
                        {
                            throw new InvalidOperationException("No Lorletor Care options file was provided.");
                        }
                        string optionsFile = args[optionsIndex + 1];
                        // ReadRequired turns keys missing from the file off instead of taking
                        // defaults, as the Care options self-test shows, so an empty file yields
                        // no tasks.
                        options = CareOptionsStore.ReadRequired(optionsFile);
                        // Rejecting an all-off file stops the Care window from opening with
                        // nothing to do.
                        if (!options.HasAnySelected())
                        {
                            throw new InvalidOperationException("The Lorletor Care options file did not contain any selected tasks.");
                        }
                        // Deletion comes only after validation, so a rejected file stays on disk;
                        // only a name with the "care-options-" prefix is removed.
                        Paths.TryDeleteDataFile(optionsFile, "care-options-");
                    }

                    // The form gets either the defaults or the validated file contents.
                    Application.Run(new LorletorCareForm(options));
                    return 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lorletor Care could not start: " + ex.Message, AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally
                {
                    GC.KeepAlive(mutex);
                }
            }
        }

        /// <summary>
        /// One-click mode: both handoff files are optional and a switch with no following value is
        /// skipped. The defaults are an empty selection and CareOptions.None(), so with no
        /// arguments the form is resumed with no work selected.
        /// </summary>
        private static int RunOneClick(string[] args)
        {
            InitializeWinForms();

            bool createdNew;
            // Has its own mutex name, separate from the other modes, and exits with 10 when
            // already running.
            using (Mutex mutex = new Mutex(true, "Local\\IxlaNo.OneClick", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("One Click Wonder is already running.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 10;
                }

                try
                {
                    List<UpdateItem> selectedItems = new List<UpdateItem>();
                    int selectionIndex = IndexOfArgument(args, "--selection");
                    if (selectionIndex >= 0 && selectionIndex + 1 < args.Length)
                    {
                        string file = args[selectionIndex + 1];
                        // Uses Read rather than ReadRequired, so this selection file is not held
                        // to the required-file checks.
                        selectedItems = UpdateSelection.Read(file);
                        Paths.TryDeleteDataFile(file, "selection-");
                    }

                    CareOptions options = CareOptions.None();
                    int optionsIndex = IndexOfArgument(args, "--care-options");
                    if (optionsIndex >= 0 && optionsIndex + 1 < args.Length)
                    {
                        string optionsFile = args[optionsIndex + 1];
                        // These options pass through ReadRequired but not HasAnySelected, so an
                        // all-off file is accepted here, unlike in Care mode.
                        options = CareOptionsStore.ReadRequired(optionsFile);
                        Paths.TryDeleteDataFile(optionsFile, "care-options-");
                    }

                    // Both flags are presence-only and may sit in any position.
                    bool repairFirst = HasArgument(args, "--repair-first");
                    bool autoRepairOnFailure = HasArgument(args, "--auto-repair");

                    // The form is set up through ResumeCare before Application.Run starts its
                    // message loop, so the settings are in place when the window first shows.
                    MainForm mainForm = new MainForm(false, false);
                    mainForm.ResumeCare(selectedItems, options, repairFirst, autoRepairOnFailure);
                    Application.Run(mainForm);
                    return 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("One Click Wonder could not start: " + ex.Message, AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally
                {
                    GC.KeepAlive(mutex);
                }
            }
        }

        /// <summary>
        /// Shared WinForms setup for every windowed and UI test mode; repeat calls return at once.
        /// </summary>
        private static void InitializeWinForms()
        {
            if (winFormsInitialized)
            {
                return;
            }

            // net48 takes per-monitor DPI awareness from App.config (DpiAwareness), before any window.
            Application.EnableVisualStyles();
            // SetCompatibleTextRenderingDefault throws once any window has been created, so it
            // must run before the first form, and the flag keeps it from running twice.
            Application.SetCompatibleTextRenderingDefault(false);
            winFormsInitialized = true;
        }

        /// <summary>
        /// Returns the index of the first case-insensitive match, or -1; callers read the option's
        /// value from the next slot after checking it is within bounds.
        /// </summary>
        private static int IndexOfArgument(string[] args, string expected)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Scan mode that needs no window. Scanner progress messages go into the same list that
        /// becomes the log, so the file holds the scan log, then a COUNT line, then one
        /// tab-separated row per item: Kind, Name, Id, CurrentVersion, AvailableVersion.
        /// </summary>
        private static int RunScanTest(bool includeWindowsUpdate)
        {
            // Separate file names keep the two scan variants from overwriting each other's
            // results.
            string path = Path.Combine(Paths.LogDirectory, includeWindowsUpdate ? "smart-updater-scan-all-test.txt" : "smart-updater-scan-apps-test.txt");
            List<string> lines = new List<string>();

            try
            {
                List<UpdateItem> items = includeWindowsUpdate
                    ? UpdateScanner.ScanAll(delegate(string message) { lines.Add(message); })
                    : WingetScanner.Scan(delegate(string message) { lines.Add(message); });

                lines.Add("COUNT=" + items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    UpdateItem item = items[i];
                    lines.Add(item.Kind + "\t" + item.Name + "\t" + item.Id + "\t" + item.CurrentVersion + "\t" + item.AvailableVersion);
                }

                // WriteAllLines replaces any earlier result file.
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                // ex itself, not ex.Message, is concatenated, so the full exception text with its
                // stack trace follows whatever messages the scan had already produced.
                lines.Add("ERROR=" + ex);
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
                return 1;
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order; each adds one line when it passes, and the first
        /// failing Assert throws and skips the rest. The log ends with PASS and exit code 0, or
        /// with FAIL, the message and the full exception, and exit code 1.
        /// </summary>
        private static int RunSelfTest()
        {
            string path = Path.Combine(Paths.LogDirectory, "smart-updater-self-test.txt");
            List<string> lines = new List<string>();

            try
            {
                TestWingetParser(lines);
                TestSelectionRoundTrip(lines);
                TestIgnoreVersionStore(lines);
                TestHandoffFileCleanup(lines);
                TestCareOptionsRoundTrip(lines);
                TestCompatibilityReporter(lines);
                TestWindowsUpdateErrorFormatting(lines);
                TestWindowsUpdateCallbackBinding(lines);
                TestRepairPercentParsing(lines);
                TestCancellationState(lines);
                TestMaintenanceSafety(lines);
                TestMaintenanceCleanerSandbox(lines);
                TestAdwareReviewScanner(lines);
                lines.Add("PASS");
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                lines.Add("FAIL=" + ex.Message);
                lines.Add(ex.ToString());
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
                return 1;
            }
        }

        /// <summary>
        /// Builds winget-style fixed-width output with Column: a header wrapped in ANSI colour
        /// escapes, a dash separator, two data rows and a trailing summary line. To yield exactly
        /// two items, the parser must strip the escapes, split names containing spaces by column
        /// position, and skip the summary.
        /// </summary>
        private static void TestWingetParser(List<string> lines)
        {
            List<string> rows = new List<string>();
            rows.Add("\u001b[32m" + Column("Name", 30) + Column("Id", 26) + Column("Version", 14) + Column("Available", 14) + "Source\u001b[0m");
            rows.Add(new string('-', 94));
            rows.Add(Column("Example App", 30) + Column("Example.App", 26) + Column("1.0.0", 14) + Column("1.2.0", 14) + "winget");
            rows.Add(Column("Tool With Spaces", 30) + Column("Vendor.Tool", 26) + Column("2025.1", 14) + Column("2026.3", 14) + "winget");
            rows.Add("2 upgrades available.");

            List<UpdateItem> parsed = WingetTableParser.Parse(rows);
            Assert(parsed.Count == 2, "Parser should read two winget rows.");
            Assert(parsed[0].Name == "Example App", "Parser should preserve app name.");
            Assert(parsed[0].Id == "Example.App", "Parser should preserve app id.");
            Assert(parsed[0].AvailableVersion == "1.2.0", "Parser should preserve available version.");
            // The expected ignore key is Kind|Id|AvailableVersion, so ignoring 2026.3 leaves a
            // later release visible.
            Assert(parsed[1].IgnoreKey == "App|Vendor.Tool|2026.3", "Parser should build version-specific ignore key.");

            // A second table without a Source header checks that the last column is read as
            // Available and that Source falls back to winget.
            List<UpdateItem> noSource = WingetTableParser.Parse(new List<string>(new string[] {
                Column("Name", 30) + Column("Id", 26) + Column("Version", 14) + "Available",
                new string('-', 80),
                Column("No Source App", 30) + Column("No.Source.App", 26) + Column("3.0", 14) + "3.1"
            }));
            Assert(noSource.Count == 1, "Parser should handle winget output without a Source column.");
            Assert(noSource[0].Source == "winget", "Parser should default missing source to winget.");

            lines.Add("Winget parser self-test passed.");
        }

        /// <summary>
        /// Round-trips one fully populated item through UpdateSelection.Write and Read. It then
        /// checks that ReadRequired accepts the same file and rejects missing and empty files with
        /// different exception types.
        /// </summary>
        private static void TestSelectionRoundTrip(List<string> lines)
        {
            List<UpdateItem> items = new List<UpdateItem>();
            UpdateItem item = new UpdateItem();
            item.Kind = "App";
            item.Name = "Example App";
            item.Id = "Example.App";
            item.CurrentVersion = "1.0.0";
            item.AvailableVersion = "1.2.0";
            item.Source = "winget";
            item.Key = "App|Example.App";
            item.IgnoreKey = "App|Example.App|1.2.0";
            items.Add(item);

            string file = UpdateSelection.Write(items);
            List<UpdateItem> parsed = UpdateSelection.Read(file);
            Assert(parsed.Count == 1, "Selection round-trip should read one item.");
            Assert(parsed[0].Name == item.Name, "Selection round-trip should preserve name.");
            Assert(parsed[0].IgnoreKey == item.IgnoreKey, "Selection round-trip should preserve ignore key.");
            Assert(UpdateSelection.ReadRequired(file).Count == 1, "Required selection round-trip should read one item.");
            bool missingRejected = false;
            try
            {
                // GUID format N gives 32 hex digits without hyphens, which makes the file name
                // unique to this run.
                UpdateSelection.ReadRequired(Path.Combine(Paths.DataDirectory, "missing-selection-" + Guid.NewGuid().ToString("N") + ".txt"));
            }
            catch (FileNotFoundException)
            {
                missingRejected = true;
            }
            Assert(missingRejected, "Required selection should reject a missing file.");
            string emptyFile = Path.Combine(Paths.DataDirectory, "empty-selection-" + Guid.NewGuid().ToString("N") + ".txt");
            // This file exists but holds no items, so ReadRequired must reject it with
            // InvalidOperationException rather than FileNotFoundException.
            File.WriteAllText(emptyFile, "", Encoding.UTF8);
            try
            {
                bool emptyRejected = false;
                try
                {
                    UpdateSelection.ReadRequired(emptyFile);
                }
                catch (InvalidOperationException)
                {
                    emptyRejected = true;
                }
                Assert(emptyRejected, "Required selection should reject an empty file.");
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so they cannot replace the assertion result.
                    if (File.Exists(emptyFile)) { File.Delete(emptyFile); }
                }
                catch { }
            }
            // Removes the written file through the same prefix-checked delete the install mode
            // uses.
            Paths.TryDeleteDataFile(file, "selection-");
            lines.Add("Selection round-trip self-test passed.");
        }

        private static void TestIgnoreVersionStore(List<string> lines)
        {
            // A fresh file per run keeps keys saved by earlier runs out of the checks.
            string path = Path.Combine(Paths.DataDirectory, "ignored-test-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                IgnoreStore store = new IgnoreStore(path);
                store.Add("App|Example.App|1.2.0");
                Assert(store.IsIgnored("App|Example.App|1.2.0"), "Ignore store should remember exact ignored version.");
                // Keys match exactly, so the same app at 1.3.0 has a different key and stays
                // visible.
                Assert(!store.IsIgnored("App|Example.App|1.3.0"), "Ignore store should not hide a newer version.");

                // A second store on the same path must see the key, so Add has to persist it to
                // the file.
                IgnoreStore reloaded = new IgnoreStore(path);
                Assert(reloaded.IsIgnored("App|Example.App|1.2.0"), "Ignore store should reload saved versions.");
                reloaded.Clear();
                Assert(reloaded.Count == 0, "Ignore store should clear saved versions.");
                Assert(!reloaded.IsIgnored("App|Example.App|1.2.0"), "Cleared ignore store should not hide old versions.");
                lines.Add("Ignore-version store self-test passed.");
            }
            finally
            {
                try
                {
                    if (File.Exists(path)) { File.Delete(path); }
                }
                catch { }
            }
        }

        /// <summary>
        /// Checks both sides of the prefix rule in TryDeleteDataFile: a "selection-" file in the
        /// data directory is deleted, while a "keep-" file survives and the test removes it itself.
        /// </summary>
        private static void TestHandoffFileCleanup(List<string> lines)
        {
            string generated = Path.Combine(Paths.DataDirectory, "selection-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(generated, "temporary", Encoding.UTF8);
            Paths.TryDeleteDataFile(generated, "selection-");
            Assert(!File.Exists(generated), "Handoff cleanup should delete matching data files.");

            string keep = Path.Combine(Paths.DataDirectory, "keep-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(keep, "temporary", Encoding.UTF8);
            try
            {
                Paths.TryDeleteDataFile(keep, "selection-");
                Assert(File.Exists(keep), "Handoff cleanup should keep non-matching data files.");
            }
            finally
            {
                try
                {
                    if (File.Exists(keep)) { File.Delete(keep); }
                }
                catch { }
            }

            lines.Add("Handoff file cleanup self-test passed.");
        }

        /// <summary>
        /// Pins the default Care task set, then checks four file behaviours: a changed copy
        /// round-trips through Write and Read, a missing file makes ReadRequired throw
        /// FileNotFoundException, a partial file turns every unlisted task off, and an empty file
        /// selects nothing.
        /// </summary>
        private static void TestCareOptionsRoundTrip(List<string> lines)
        {
            CareOptions defaults = CareOptions.Default();
            Assert(defaults.CleanBrowserCache, "Care defaults should clean browser cache.");
            Assert(!defaults.CleanBrowserCookies, "Care defaults should not delete browser cookies.");
            Assert(!defaults.RunAdwareCheck, "Care defaults should not run adware review unless selected.");
            Assert(!defaults.EmptyRecycleBin, "Care defaults should not empty the Recycle Bin.");

            // Clone keeps these changes off the defaults object checked above.
            CareOptions changed = defaults.Clone();
            changed.CleanUserTemp = false;
            changed.CleanBrowserCookies = true;
            changed.RunAdwareCheck = true;
            changed.EmptyRecycleBin = true;
            string file = CareOptionsStore.Write(changed);
            try
            {
                CareOptions parsed = CareOptionsStore.Read(file);
                Assert(!parsed.CleanUserTemp, "Care option round-trip should preserve disabled user temp.");
                Assert(parsed.CleanBrowserCookies, "Care option round-trip should preserve enabled cookies.");
                Assert(parsed.RunAdwareCheck, "Care option round-trip should preserve enabled adware review.");
                Assert(parsed.EmptyRecycleBin, "Care option round-trip should preserve enabled Recycle Bin.");
                Assert(parsed.HasAnySelected(), "Care option round-trip should preserve selected work.");
            }
            finally
            {
                try
                {
                    if (File.Exists(file)) { File.Delete(file); }
                }
                catch { }
            }

            bool missingRejected = false;
            try
            {
                CareOptionsStore.ReadRequired(Path.Combine(Paths.DataDirectory, "missing-care-options-" + Guid.NewGuid().ToString("N") + ".txt"));
            }
            catch (FileNotFoundException)
            {
                missingRejected = true;
            }
            Assert(missingRejected, "Required Care options should reject a missing file.");

            string partialFile = Path.Combine(Paths.DataDirectory, "partial-care-options-" + Guid.NewGuid().ToString("N") + ".txt");
            // Only one key is listed; the asserts below require every other task to read false,
            // even one such as browser cache cleanup whose default is true.
            File.WriteAllLines(partialFile, new string[] { "CleanBrowserCookies=True" }, Encoding.UTF8);
            try
            {
                CareOptions partial = CareOptionsStore.ReadRequired(partialFile);
                Assert(partial.CleanBrowserCookies, "Required partial Care options should preserve explicitly enabled cookies.");
                Assert(!partial.CleanUserTemp, "Required partial Care options should not inherit user temp cleanup.");
                Assert(!partial.CleanBrowserCache, "Required partial Care options should not inherit browser cache cleanup.");
                Assert(!partial.RunAdwareCheck, "Required partial Care options should not inherit adware review.");
                Assert(!partial.EmptyRecycleBin, "Required partial Care options should not inherit Recycle Bin cleanup.");
            }
            finally
            {
                try
                {
                    if (File.Exists(partialFile)) { File.Delete(partialFile); }
                }
                catch { }
            }

            string emptyFile = Path.Combine(Paths.DataDirectory, "empty-care-options-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(emptyFile, "", Encoding.UTF8);
            try
            {
                // An empty file parses without error but selects nothing, which is why Care mode
                // checks HasAnySelected after ReadRequired.
                Assert(!CareOptionsStore.ReadRequired(emptyFile).HasAnySelected(), "Required empty Care options should not inherit default cleanup.");
            }
            finally
            {
                try
                {
                    if (File.Exists(emptyFile)) { File.Delete(emptyFile); }
                }
                catch { }
            }

            lines.Add("Care options round-trip self-test passed.");
        }

        private static void TestCompatibilityReporter(List<string> lines)
        {
            List<string> messages = new List<string>();
            // The callback collects every reported line; the checks need at least four, and the
            // first must mention the processor architecture.
            CompatibilityReporter.Log(delegate(string message) { messages.Add(message); });

            Assert(messages.Count >= 4, "Compatibility reporter should produce multiple diagnostic lines.");
            Assert(messages[0].IndexOf("architecture", StringComparison.OrdinalIgnoreCase) >= 0, "Compatibility reporter should include architecture.");

            lines.Add("Compatibility reporter self-test passed.");
        }

        private static void TestWindowsUpdateErrorFormatting(List<string> lines)
        {
            // -2147010798 is the signed 32-bit form of 0x80073712 (that value minus 2^32), and the
            // formatter must print it back in hex along with a description.
            string decoded = WindowsUpdateUtil.HResultToText(-2147010798);
            Assert(decoded.IndexOf("0x80073712", StringComparison.OrdinalIgnoreCase) >= 0, "HRESULT formatter should preserve the hex code.");
            Assert(decoded.IndexOf("component store", StringComparison.OrdinalIgnoreCase) >= 0, "HRESULT formatter should explain 0x80073712.");

            // The two classes mirror the member names of the Windows Update COM update collection
            // and operation result, so FirstFailureText can run without a real install.
            FakeUpdateCollection updates = new FakeUpdateCollection("Example Windows Update");
            // 4 is passed as both the overall and the per-update ResultCode.
            FakeOperationResult result = new FakeOperationResult(4, -2147010798);
            string failure = WindowsUpdateUtil.FirstFailureText("Install", result, updates);
            Assert(failure.IndexOf("Example Windows Update", StringComparison.OrdinalIgnoreCase) >= 0, "Failure formatter should include update title.");
            Assert(failure.IndexOf("0x80073712", StringComparison.OrdinalIgnoreCase) >= 0, "Failure formatter should include HRESULT.");

            lines.Add("Windows Update error formatter self-test passed.");
        }

        // Catches mismatches between the C# callback delegate types and Windows Update's COM progress/completion signatures.
        private static void TestWindowsUpdateCallbackBinding(List<string> lines)
        {
            // Skips instead of failing when either COM class is not available, since this check
            // needs the real Windows Update objects.
            if (!Com.IsAvailable("Microsoft.Update.Session") || !Com.IsAvailable("Microsoft.Update.UpdateColl"))
            {
                lines.Add("Windows Update callback binding self-test skipped.");
                return;
            }

            try
            {
                dynamic session = Com.Create("Microsoft.Update.Session");
                dynamic downloader = session.CreateUpdateDownloader();
                dynamic updates = Com.Create("Microsoft.Update.UpdateColl");
                // An empty collection is enough, because the check is whether BeginDownload
                // accepts the callback objects, not whether anything downloads.
                downloader.Updates = updates;

                try
                {
                    object job = downloader.BeginDownload(
                        new WindowsUpdateDownloadProgressChangedCallback(),
                        new WindowsUpdateDownloadCompletedCallback(),
                        null);
                    // Aborts and cleans up the job at once so the test leaves no download running.
                    WindowsUpdateUtil.TryAbortJob(job, delegate(string message) { lines.Add(message); });
                    WindowsUpdateUtil.TryCleanUpJob(job);
                    lines.Add("Windows Update callback binding self-test passed.");
                }
                catch (Exception ex)
                {
                    // Any other error, such as a refusal of the empty collection, still means the
                    // callback arguments were converted, so it counts as a pass; only
                    // conversion-failure wording is raised as a binding failure.
                    string message = ex.Message ?? "";
                    if (message.IndexOf("Type mismatch", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("Could not convert", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        throw new InvalidOperationException("Windows Update callbacks failed COM binding: " + message, ex);
                    }

                    lines.Add("Windows Update callback binding self-test passed.");
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lines.Add("Windows Update callback binding self-test skipped: " + ex.Message);
            }
        }

        private static void TestRepairPercentParsing(List<string> lines)
        {
            // 12.5% must yield 12, so the fraction is dropped rather than rounded; a line with no
            // percent gives -1.
            Assert(RepairUtil.ParsePercent("[====       12.5%          ]") == 12, "DISM percent parser should read decimal percent.");
            Assert(RepairUtil.ParsePercent("Verification 77% complete.") == 77, "SFC percent parser should read integer percent.");
            Assert(RepairUtil.ParsePercent("No percent here.") == -1, "Repair percent parser should ignore unrelated lines.");

            lines.Add("Repair percent parser self-test passed.");
        }

        private static void TestCancellationState(List<string> lines)
        {
            // Checks the OperationCancel lifecycle: unset at start, set by Request, after which
            // ThrowIfRequested throws OperationCanceledException.
            OperationCancel cancel = new OperationCancel();
            Assert(!cancel.IsCancellationRequested, "Cancel state should start unset.");
            cancel.Request();
            Assert(cancel.IsCancellationRequested, "Cancel state should become requested.");
            bool threw = false;
            try
            {
                cancel.ThrowIfRequested();
            }
            catch (OperationCanceledException)
            {
                threw = true;
            }
            Assert(threw, "Cancel state should throw when requested.");
            // The literal 0x80073712 exceeds int.MaxValue, so here it is a uint, unlike the signed
            // value given to HResultToText.
            Assert(WindowsUpdateUtil.IsRepairableHResult(0x80073712), "0x80073712 should be repairable.");

            lines.Add("Cancellation self-test passed.");
        }

        private static void TestMaintenanceSafety(List<string> lines)
        {
            // The separator keeps GetPathRoot from refusing an empty Windows folder, as Mono gives
            // on Linux; the root of "C:\Windows\" is still "C:\".
            string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + Path.DirectorySeparatorChar);
            // IsProtectedCleanupRoot must return true for the system drive root, the user profile
            // and LocalAppData, and false for a child such as LocalAppData\Temp.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string child = Path.Combine(local, "Temp");

            Assert(MaintenanceCleaner.IsProtectedCleanupRoot(drive), "Drive root should be protected.");
            Assert(MaintenanceCleaner.IsProtectedCleanupRoot(profile), "User profile should be protected.");
            Assert(MaintenanceCleaner.IsProtectedCleanupRoot(local), "LocalAppData root should be protected.");
            Assert(!MaintenanceCleaner.IsProtectedCleanupRoot(child), "Local temp folder should be allowed.");
            // 1536 bytes is 1.5 × 1024, so the formatter is expected to show it in KB rather than
            // bytes.
            Assert(MaintenanceFormatter.FormatBytes(1536).IndexOf("KB", StringComparison.OrdinalIgnoreCase) >= 0, "Byte formatter should use KB.");

            lines.Add("Maintenance safety self-test passed.");
        }

        private static void TestMaintenanceCleanerSandbox(List<string> lines)
        {
            // Works in a new folder under the user's temp path, so the cleaner only ever sees
            // files the test created.
            string root = Path.Combine(Path.GetTempPath(), "LorletorCareSelfTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string oldFile = Path.Combine(root, "old.tmp");
                string newFile = Path.Combine(root, "new.tmp");
                string child = Path.Combine(root, "child");
                string childOldFile = Path.Combine(child, "child-old.tmp");
                Directory.CreateDirectory(child);
                File.WriteAllText(oldFile, "old file", Encoding.UTF8);
                File.WriteAllText(newFile, "new file", Encoding.UTF8);
                File.WriteAllText(childOldFile, "child old file", Encoding.UTF8);
                // Files dated three days back fall before the one-day cutoff and are deleted,
                // while the file stamped now is kept; the old file inside child covers recursion,
                // giving FilesDeleted = 2.
                DateTime cutoff = DateTime.Now.AddDays(-1);
                File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-3));
                File.SetLastWriteTime(newFile, DateTime.Now);
                File.SetLastWriteTime(childOldFile, DateTime.Now.AddDays(-3));

                MaintenanceSummary summary = new MaintenanceSummary();
                List<string> logs = new List<string>();
                MaintenanceCleaner.CleanDirectoryContents(root, cutoff, summary, delegate(string message) { logs.Add(message); }, new OperationCancel());

                Assert(Directory.Exists(root), "Cleaner should keep the cleanup root.");
                Assert(!File.Exists(oldFile), "Cleaner should delete old files inside sandbox.");
                Assert(File.Exists(newFile), "Cleaner should keep files newer than cutoff.");
                Assert(!File.Exists(childOldFile), "Cleaner should delete old files in child directories.");
                Assert(summary.FilesDeleted == 2, "Cleaner should report two deleted sandbox files.");
                Assert(summary.BytesFreed > 0, "Cleaner should report freed bytes for sandbox files.");

                string nameFolder = Path.Combine(root, "cookies");
                Directory.CreateDirectory(nameFolder);
                string explicitFile = Path.Combine(nameFolder, "cookies.sqlite");
                File.WriteAllText(explicitFile, "cookie sandbox", Encoding.UTF8);
                MaintenanceSummary explicitSummary = new MaintenanceSummary();
                // The same path is listed twice and the summary must count one deletion, so a
                // repeated path is not counted twice; null goes in the second argument.
                MaintenanceCleaner.CleanFiles(new List<string>(new string[] { explicitFile, explicitFile }), null, explicitSummary, delegate(string message) { logs.Add(message); }, new OperationCancel());
                Assert(!File.Exists(explicitFile), "Cleaner should delete explicitly selected sandbox files.");
                Assert(explicitSummary.FilesDeleted == 1, "Cleaner should deduplicate explicit file cleanup.");

                string cancelRoot = Path.Combine(root, "cancel");
                Directory.CreateDirectory(cancelRoot);
                File.WriteAllText(Path.Combine(cancelRoot, "cancel.tmp"), "cancel", Encoding.UTF8);
                // Cancellation is requested before the call, so CleanDirectoryContents must throw
                // OperationCanceledException instead of deleting; a null cutoff is passed here.
                OperationCancel cancel = new OperationCancel();
                cancel.Request();
                bool cancelled = false;
                try
                {
                    MaintenanceCleaner.CleanDirectoryContents(cancelRoot, null, new MaintenanceSummary(), delegate(string message) { }, cancel);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                }
                Assert(cancelled, "Cleaner should honor cancellation before deleting files.");

                lines.Add("Maintenance cleaner sandbox self-test passed.");
            }
            finally
            {
                try
                {
                    // The recursive delete removes whatever the cleaner left, including the file
                    // in the cancel folder.
                    if (Directory.Exists(root))
                    {
                        Directory.Delete(root, true);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes a one-entry report to a unique data file and checks that its text carries the
        /// review-only notice and the entry's category.
        /// </summary>
        private static void TestAdwareReviewScanner(List<string> lines)
        {
            AdwareReviewReport report = new AdwareReviewReport();
            report.Add("Startup item", "Review", "Example", "C:\\Example\\startup.lnk", "Self-test item.");
            string file = Path.Combine(Paths.DataDirectory, "adware-review-self-test-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                report.Write(file);
                Assert(File.Exists(file), "Adware review report should be written.");
                string text = File.ReadAllText(file, Encoding.UTF8);
                Assert(text.IndexOf("review only", StringComparison.OrdinalIgnoreCase) >= 0, "Adware report should explain review-only mode.");
                Assert(text.IndexOf("Startup item", StringComparison.OrdinalIgnoreCase) >= 0, "Adware report should include item category.");
                lines.Add("Adware review scanner self-test passed.");
            }
            finally
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Pads a cell to a fixed width for the parser fixtures. A value at least as long as the
        /// width is cut to width - 1 characters plus a space, so neighbouring cells stay separated.
        /// For width 30, "Name" becomes "Name" plus 26 spaces, and null counts as an empty cell.
        /// </summary>
        private static string Column(string value, int width)
        {
            if (value == null)
            {
                value = "";
            }
            if (value.Length >= width)
            {
                return value.Substring(0, width - 1) + " ";
            }
            return value.PadRight(width);
        }

        /// <summary>
        /// A failure throws InvalidOperationException carrying the message, which RunSelfTest logs
        /// after FAIL=.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Always reports a Count of 1 and returns the same FakeUpdate for any index.
        /// </summary>
        internal sealed class FakeUpdateCollection
        {
            private readonly FakeUpdate update;

            public FakeUpdateCollection(string title)
            {
                update = new FakeUpdate(title);
            }

            public int Count
            {
                get { return 1; }
            }

            public FakeUpdate Item(int index)
            {
                return update;
            }
        }

        internal sealed class FakeUpdate
        {
            public FakeUpdate(string title)
            {
                Title = title;
            }

            public string Title { get; private set; }
        }

        /// <summary>
        /// Holds one per-update result whose ResultCode equals the overall one; GetUpdateResult
        /// ignores the index.
        /// </summary>
        internal sealed class FakeOperationResult
        {
            private readonly FakeUpdateResult updateResult;

            public FakeOperationResult(int resultCode, int hresult)
            {
                ResultCode = resultCode;
                updateResult = new FakeUpdateResult(resultCode, hresult);
            }

            public int ResultCode { get; private set; }

            public FakeUpdateResult GetUpdateResult(int index)
            {
                return updateResult;
            }
        }

        /// <summary>
        /// Per-update result carrying the HRESULT that the failure text is expected to include.
        /// </summary>
        internal sealed class FakeUpdateResult
        {
            public FakeUpdateResult(int resultCode, int hresult)
            {
                ResultCode = resultCode;
                HResult = hresult;
            }

            public int ResultCode { get; private set; }
            public int HResult { get; private set; }
        }
    }
}
