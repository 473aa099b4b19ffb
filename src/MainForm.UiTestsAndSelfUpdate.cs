/*
 * Holds a self-contained UI test run plus the self-update wiring. RunUiTests drives test-mode
 * windows through navigation, resizing, busy state and category filtering, and checks geometry
 * with CheckTaskAlignment. It then runs brand-asset, progress-view, completion and
 * installer-outcome checks, plus temp-estimate and atomic-write checks in a throw-away folder. The
 * first failed check throws, so the results end with a FAIL line or an all-pass line. They are
 * written to shell-ui-tests.txt with exit code 1 or 0. InitializeSelfUpdates and
 * AddSelfUpdateSettings connect SelfUpdater to a six-hour timer and to the Settings page.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;
namespace SmartUpdater;

sealed partial class MainForm
     {
        internal static int RunUiTests()
        {
            var results = new List<string>();
            // Stops at the first false condition by throwing; the outer catch records that
            // exception as the FAIL line.
            void Check(bool condition,string description)
            {
                if(!condition)throw new InvalidOperationException(description);
                results.Add("PASS: "+description);
            }
            try
            {
                {
                    // In test mode no preferences or history are read or written, and no scan,
                    // care run or self-update check starts.
                    using var shell=new MainForm(false,true);

                    // Show followed by DoEvents creates the handles and runs one layout pass
                    // before any geometry is measured.
                    shell.Show();Application.DoEvents();
                    results.Add("Runtime DPI: "+Ui.ScreenDpi+"; client "+shell.ClientSize+"; content "+shell.pageContent.Size);
                    Check(!Descendants(shell).OfType<Button>().Any(button=>button.Text=="Customize"),"Header has no duplicate Customize action");
                    shell.ShowPage("Cleanup");Application.DoEvents();
                    CheckTaskAlignment(shell.pageContent,Check,"Cleanup on first navigation at startup size");
                    Check(!shell.cookiesCard.Checked&&!shell.recycleBinCard.Checked,"Cookies and Recycle Bin are off by default");
                    Check(!shell.autoRepairCard.Checked&&!shell.repairCard.Checked,"Windows repair requires explicit selection");
                    // Exercise grid/kind filtering without touching the system.
                    string runId=Guid.NewGuid().ToString("N");
                    // A fresh GUID makes both ignore keys unique, so no stored ignore entry can
                    // hide these rows.
                    var app=new UpdateItem{Kind="App",Id="Test.App",Name="Long application name for layout verification",CurrentVersion="1.0.0",AvailableVersion="2.0.0",Source="winget",IgnoreKey=runId+"-app",Key=runId+"-app",Selected=true};
                    var windows=new UpdateItem{Kind="Windows",Id=runId,Name="Windows security update with a long title and version (KB0000000)",CurrentVersion="",AvailableVersion="2",Source="Windows Update",IgnoreKey=runId+"-win",Key=runId+"-win",Selected=true};
                    shell.PopulateGrid(new List<UpdateItem>{app,windows});
                    shell.scanComplete=true;
                    // Unticking the app row and then cycling the Apps card rebuilds the grid from
                    // allFetchedItems. The row has to come back unticked, because
                    // GridCellValueChanged already copied the choice into app.Selected.
                    shell.grid.Rows[0].Cells[SelectColumnName].Value=false;
                    shell.appsCard.Checked=false;
                    shell.appsCard.Checked=true;
                    Check(!app.Selected&&!Convert.ToBoolean(shell.grid.Rows[0].Cells[SelectColumnName].Value),"Unselected updates remain unselected after category changes");
                    Check(shell.GetSelectedUpdates().Count==1,"Start plan contains only selected update rows");

                    // Three window sizes times eight navigations. Updates and Overview are visited
                    // twice to show that the shared controls survive being detached and
                    // reparented.
                    foreach(var size in new[]{new Size(1080,620),new Size(1280,720),new Size(1600,820)})
                    {
                        shell.Size=size;
                        foreach(var page in new[]{"Overview","Updates","Cleanup","Security","History","Settings","Updates","Overview"})
                        {
                            shell.ShowPage(page);Application.DoEvents();
                            Check(!shell.grid.IsDisposed&&!shell.scanButton.IsDisposed&&!shell.logBox.IsDisposed,page+" preserves shared controls at "+size.Width);
                            Check(shell.allInOneButton.Width>=120&&shell.allInOneButton.Height>=28,"Primary action remains usable on "+page+" at "+size.Width);
                            if(page=="Updates")
                            {
                                // Visible column widths must sum within the grid's client width,
                                // which FitGridColumnsToContent targets by reserving a scrollbar
                                // width plus 8 pixels.
                                int visibleWidth=shell.grid.Columns.Cast<DataGridViewColumn>().Where(c=>c.Visible).Sum(c=>c.Width);
                                Check(visibleWidth<=shell.grid.ClientSize.Width,"Update columns fit at "+size.Width+" viewport="+shell.grid.ClientSize.Width+" columns="+string.Join(",",shell.grid.Columns.Cast<DataGridViewColumn>().Select(c=>c.Width)));
                            }
                            CheckTaskAlignment(shell.pageContent,Check,page+" at "+size.Width);
                            foreach(var row in Descendants(shell.pageContent).OfType<ShellTaskRow>())
                                {
                                    Check(row.Switch.Right<=row.ClientSize.Width&&row.Switch.Bottom<=row.ClientSize.Height,"Toggle fits in "+page+" at "+size.Width);
                                    Check(!row.Status.Bounds.IntersectsWith(row.Switch.Bounds),"Status and toggle do not overlap in "+page);
                                    foreach(var label in row.Controls.OfType<Label>())
                                    {
                                        // Each label's wrapped text height, measured at its width
                                        // minus 6 pixels, must fit within its height.
                                        var exact=TextRenderer.MeasureText(label.Text,label.Font,new Size(Math.Max(1,label.Width-6),int.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding);
                                        Check(exact.Height<=label.Height,"Task text fits: "+label.Text+" at "+size.Width);
                                    }
                                }
                        }
                    }
                    shell.ShowPage("Cleanup");
                    foreach(var size in new[]{new Size(1080,620),new Size(1536,720),new Size(1600,820),new Size(1280,720)})
                    {
                        shell.Size=size;Application.DoEvents();
                        CheckTaskAlignment(shell.pageContent,Check,"Cleanup resized to "+size.Width);
                    }
                    // PerformClick goes through the real navigation handler instead of calling
                    // ShowPage directly.
                    shell.navigationButtons["Settings"].PerformClick();
                    Application.DoEvents();
                    // The rows' parent is the Settings list; scrolling its last control into view
                    // shows that the final button can be reached.
                    var scrollable=(ScrollableControl)Descendants(shell.pageContent).OfType<ShellTaskRow>().First().Parent!;
                    scrollable.ScrollControlIntoView(scrollable.Controls[scrollable.Controls.Count-1]);
                    Application.DoEvents();
                    CheckTaskAlignment(shell.pageContent,Check,"Settings scrolled to the final action");
                    Check(scrollable.Controls[scrollable.Controls.Count-1].Bottom<=scrollable.ClientSize.Height,"Last Settings action is reachable by scrolling");
                    // Settings must show one row per option card, thirteen in all.
                    Check(shell.currentPage=="Settings" && Descendants(shell.pageContent).OfType<ShellTaskRow>().Count()==shell.options.Count,"Settings navigation exposes every task, including optional repair");
                    Check(scrollable.Controls.OfType<Button>().Count()==3,"Settings retains safe defaults, ignored-update controls and the Lorletor version check");
                    Check(scrollable.Controls.OfType<CheckBox>().Any(c=>c.Text=="Automatically update Lorletor"),"Self-update preference is separate from PC Care tasks");

                    // A scan and user selections must be mutually exclusive:
                    // no partial selection may be confused with completion.
                    shell.SetBusy(true,"Test scan");
                    Check(!shell.allInOneButton.Enabled&&!shell.scanButton.Enabled&&!shell.grid.Enabled,"Busy scan blocks conflicting actions");
                    Check(Descendants(shell.pageContent).OfType<ToggleSwitch>().All(t=>!t.Enabled),"Task switches disabled during scan");
                    // ShowPage builds new rows with Enabled taken from scanBusy, so the freshly
                    // built Overview has to come out locked as well.
                    shell.ShowPage("Overview");
                    // Reapplying the card must not re-enable toggles while a
                    // network scan is still in progress.
                    Check(Descendants(shell.pageContent).OfType<ToggleSwitch>().All(t=>!t.Enabled),"Navigation cannot bypass busy state");
                    shell.SetBusy(false,"Ready");Application.DoEvents();
                    CheckTaskAlignment(shell.pageContent,Check,"Overview after busy progress is hidden");
                    Check(shell.allInOneButton.Enabled,"Start re-enabled after scan");
                    // Turning every card off also hides both test updates, because the category
                    // filters rebuild the grid. With no task left, Start has to disable; ticking
                    // user temp alone then makes a care-only plan.
                    foreach(var option in shell.options.Values)option.Checked=false;
                    Check(!shell.allInOneButton.Enabled,"Start disabled when no executable tasks are selected");
                    shell.userTempCard.Checked=true;
                    Check(shell.allInOneButton.Enabled&&shell.BuildDashboardCareOptions().CleanUserTemp,"Care-only plan is executable");
                    // The click handler returns at once in test mode, so no progress view may
                    // appear.
                    shell.AllInOneButtonClick(null,EventArgs.Empty);
                    Check(shell.activeProgress is null,"Test mode never launches maintenance");
                    shell.AddActivity("Test event","Test only");
                    // History starts empty in test mode, so exactly one row is expected.
                    Check(shell.timeline.Controls.Count==1,"Activity timeline renders recorded events");
                    // Nine long warning entries go past the eight-row limit and exercise the
                    // wrapping of long detail text.
                    for(int index=0;index<9;index++)
                        shell.AddActivity("PC Care needs attention","Windows Update failed. Some selected updates could not be installed. Check the activity log for details.",true);
                    Application.DoEvents();
                    Check(!shell.timeline.HorizontalScroll.Visible,"Recent activity never scrolls horizontally");
                    foreach(var row in shell.timeline.Controls.OfType<ActivityRow>())
                    {
                        Check(row.Right<=shell.timeline.ClientSize.Width,"Activity row fits the scroll viewport");
                        Check(row.DateBounds.Bottom<row.TitleBounds.Top&&row.TitleBounds.Bottom<row.DetailBounds.Top&&row.DetailBounds.Bottom<row.Height,"Activity text is fully measured without overlap or clipping");
                    }
                    shell.Close();
                }
                TestBrandAssets(Check);
                ProgressForm.TestProgressView(Check);
                TestCompletionShell(Check);
                TestUpdateOutcomes(Check);
                // Verify the space estimate uses a stable file time and never
                // mutates or deletes the temporary folder.
                string estimateRoot=Path.Combine(Path.GetTempPath(),"lorletor-ui-estimate-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(estimateRoot);
                try
                {
                    // A 1234-byte file dated two days back and a fresh 600-byte file: only the old
                    // one may be counted, so Bytes must be exactly 1234.
                    string oldFile=Path.Combine(estimateRoot,"old.tmp"),recentFile=Path.Combine(estimateRoot,"recent.tmp");
                    File.WriteAllBytes(oldFile,new byte[1234]);File.SetLastWriteTime(oldFile,DateTime.Now.AddDays(-2));
                    File.WriteAllBytes(recentFile,new byte[600]);
                    var estimate=TempEstimate.Measure(estimateRoot,TimeSpan.FromSeconds(2));
                    Check(estimate.Bytes==1234&&!estimate.Partial,"Space estimate excludes recent files and counts actual bytes");
                    Check(File.Exists(oldFile)&&File.Exists(recentFile),"Space estimate does not delete files");
                    string preferenceFile=Path.Combine(estimateRoot,"preferences.json");
                    // After two writes to the same file, the second content must be there and no
                    // staging file may remain, leaving the .tmp count at the two test files.
                    AtomicJson.Write(preferenceFile,new Dictionary<string,bool>{["cookies"]=false});
                    AtomicJson.Write(preferenceFile,new Dictionary<string,bool>{["cookies"]=true});
                    Check(File.ReadAllText(preferenceFile).Contains("true")&&Directory.GetFiles(estimateRoot,"*.tmp").Length==2,"Preferences replace atomically without leftover staging files");
                }
                finally{Directory.Delete(estimateRoot,true);}
                results.Add("PASS: all UI tests; no installations or real cleanup performed.");
                File.WriteAllLines(Path.Combine(Paths.LogDirectory,"shell-ui-tests.txt"),results);return 0;
            }
            catch(Exception error)
            {
                results.Add("FAIL: "+error);
                File.WriteAllLines(Path.Combine(Paths.LogDirectory,"shell-ui-tests.txt"),results);return 1;
            }
        }
        /// <summary>
        /// Depth-first walk that yields each control before its children.
        /// </summary>
        static IEnumerable<Control>Descendants(Control parent){foreach(Control child in parent.Controls){yield return child; foreach(var nested in Descendants(child)) yield return nested;}}
        /// <summary>
        /// Nine fresh windows, one for each size and outcome. Each attaches an empty progress form
        /// and completes it, then checks the heading against the outcome and that closing restores
        /// navigation and Start.
        /// </summary>
        static void TestCompletionShell(Action<bool,string> check)
        {
            foreach(var size in new[]{new Size(1080,620),new Size(1280,720),new Size(1536,720)})
            foreach(string result in new[]{"success","failure","cancel"})
            {
                using var shell=new MainForm(false,true);
                shell.Size=size;shell.Show();
                var progress=new ProgressForm(new List<UpdateItem>(),false,false,CareOptions.None(),false,false);
                shell.AttachProgressView(progress);Application.DoEvents();
                check(!shell.allInOneButton.Visible,"No inactive Start button during an operation");
                progress.CompleteForTest(result,check);
                Application.DoEvents();
                check(!shell.statusLabel.Text.Contains("running"),"Completion clears the running subtitle: "+result);
                check(shell.pageTitle.Text==(result=="success"?"PC Care completed":result=="cancel"?"PC Care canceled":"PC Care needs attention"),"Shell reflects actual outcome: "+result);
                progress.Close();Application.DoEvents();
                check(shell.activeProgress is null&&shell.allInOneButton.Visible&&shell.navigationButtons.Values.All(button=>button.Enabled),"Back to overview restores navigation without launching another operation");
                shell.Close();
            }
        }
        /// <summary>
        /// Exercises Installer result handling, with log lines collected in a list. The two
        /// negative exit codes must count as skipped updates rather than failures, 1603 must set
        /// AppFailed, and a canceled result must throw OperationCanceledException.
        /// </summary>
        static void TestUpdateOutcomes(Action<bool,string> check)
        {
            var logged=new List<string>();
            var app=new UpdateItem{Name="Example app",Id="Example.App",Source="msstore"};
            check(Installer.BuildAppArguments(app).Contains("--source "+ArgumentQuoter.Quote("msstore")),"App upgrades retain the selected package source");
            var installer=new Installer(logged.Add,_=>{},_=>{});
            check(!installer.ApplyAppResult(app,new CommandResult{ExitCode=-1978335212})&&!installer.AppFailed&&installer.SkippedUpdates==1,"Missing installed package is skipped, not reported as an installer failure");
            check(!installer.ApplyAppResult(app,new CommandResult{ExitCode=-1978335189})&&!installer.AppFailed&&installer.SkippedUpdates==2,"Non-applicable upgrade is skipped, not marked installed");
            check(!installer.ApplyAppResult(app,new CommandResult{ExitCode=1603})&&installer.AppFailed,"Real installer errors remain failures");
            bool canceled=false;try{installer.ApplyAppResult(app,new CommandResult{ExitCode=0,Canceled=true});}catch(OperationCanceledException){canceled=true;}
            check(canceled,"Canceled app command cannot become a successful install");
            var requested=new List<UpdateItem>
            {
                new UpdateItem{Name="Old Windows revision",Key="Windows|test|1"},
                new UpdateItem{Name="Current driver",Key="Driver|test|2"}
            };
            var windowsInstaller=new Installer(logged.Add,_=>{},_=>{});
            // Two keys are requested, and the available set holds only the driver key plus an
            // unrequested Windows revision. Exactly one selection is unavailable, and that extra
            // revision must not be substituted for it.
            int unavailable=windowsInstaller.RecordUnavailableWindowsSelections(requested,new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Driver|test|2","Windows|test|3"});
            check(unavailable==1&&windowsInstaller.SkippedUpdates==1&&!windowsInstaller.WindowsUpdateFailed&&!windowsInstaller.RepairRecommended,"Missing Windows revision is reported even when other selections remain; no unselected replacement or repair");
        }
        /// <summary>
        /// Skips pages without task rows. Rows must share their left edge and width, with switches
        /// and status labels lined up. They must fit the list's client width with no horizontal
        /// scrollbar, and each must start exactly where the previous one ends.
        /// </summary>
        static void CheckTaskAlignment(Control content,Action<bool,string> check,string context)
        {
            var rows=Descendants(content).OfType<ShellTaskRow>().ToArray();
            if(rows.Length==0)return;
            check(rows.Select(row=>row.Left).Distinct().Count()==1&&rows.Select(row=>row.Width).Distinct().Count()==1,"Task rows share the same horizontal bounds: "+context+"; widths="+string.Join(",",rows.Select(row=>row.Width)));
            check(rows.Select(row=>row.Left+row.Switch.Left).Distinct().Count()==1&&rows.Select(row=>row.Left+row.Status.Right).Distinct().Count()==1,"Status and toggle columns align: "+context);
            check(rows.All(row=>row.Right<=row.Parent!.ClientSize.Width),"Task rows fit the scroll viewport: "+context);
            check(!((ScrollableControl)rows[0].Parent!).HorizontalScroll.Visible,"Task list never needs horizontal scrolling: "+context);
            for(int index=1;index<rows.Length;index++)check(rows[index].Top==rows[index-1].Bottom,"Task rows have consistent spacing: "+context+" row "+index);
        }

        /// <summary>
        /// Checks the portrait is at least 256 pixels with transparent top corners and an opaque
        /// center, then parses the embedded .ico file by hand.
        /// </summary>
        static void TestBrandAssets(Action<bool,string> check)
        {
            using(var portrait=LoadPortrait())
            using(var image=new Bitmap(portrait))
            {
                check(image.Width>=256&&image.Height>=256,"Lorletor portrait has a high-resolution embedded source");
                check(image.GetPixel(0,0).A==0&&image.GetPixel(image.Width-1,0).A==0,"Lorletor portrait preserves transparent corners");
                check(image.GetPixel(image.Width/2,image.Height/2).A>0,"Lorletor portrait is not blank");
                check(BrandImage.Get().Size==portrait.Size,"Legacy care views use the same Lorletor portrait");
            }

            string iconName=typeof(MainForm).Assembly.GetManifestResourceNames().Single(name=>name.EndsWith("lorletor-app.ico",StringComparison.OrdinalIgnoreCase));
            using(Stream stream=typeof(MainForm).Assembly.GetManifestResourceStream(iconName)!)
            using(var reader=new BinaryReader(stream))
            {
                // ICO header: a reserved 0, type 1 for icons, then the image count. Directory
                // entries of 16 bytes each start at offset 6.
                check(reader.ReadUInt16()==0&&reader.ReadUInt16()==1,"Embedded application icon has a valid ICO header");
                check(reader.ReadUInt16()==7,"Embedded icon includes seven resolutions");
                int[] expected={16,24,32,48,64,128,256};
                for(int index=0;index<expected.Length;index++)
                {
                    stream.Position=6+index*16;
                    // Each entry holds width and height bytes (0 meaning 256), the colour-count
                    // and reserved bytes, planes, bit depth, data size and data offset.
                    int width=reader.ReadByte(),height=reader.ReadByte();reader.ReadUInt16();reader.ReadUInt16();
                    int bits=reader.ReadUInt16();int size=(int)reader.ReadUInt32();long offset=reader.ReadUInt32();
                    check((width==0?256:width)==expected[index]&&(height==0?256:height)==expected[index]&&bits==32,"Icon resolution metadata: "+expected[index]);
                    // Each image's bytes are decoded separately to confirm their pixel size
                    // matches the directory entry.
                    stream.Position=offset;
                    using var pngData=new MemoryStream(reader.ReadBytes(size));
                    using var decoded=Image.FromStream(pngData);
                    check(decoded.Width==expected[index]&&decoded.Height==expected[index],"Icon PNG decodes at "+expected[index]+" pixels");
                }
            }

            using(var icon=AppIcons.Get())check(icon.Width==32&&icon.Height==32,"Window icon loads from the embedded Lorletor asset");
        }
        /// <summary>
        /// 6*60*60*1000 is 21,600,000 ms. Ticks are skipped while care runs or a scan is busy, and
        /// the timer never starts in test mode.
        /// </summary>
        void InitializeSelfUpdates()
        {
            selfUpdater=new SelfUpdater(AppendLog,testMode);
            // Changed can fire when no Settings page is open, or after a page rebuild disposed the
            // label, hence both checks.
            selfUpdater.Changed+=()=>{if(selfUpdateStatus is not null&&!selfUpdateStatus.IsDisposed)selfUpdateStatus.Text=selfUpdater.Status;};
            selfUpdateTimer=new System.Windows.Forms.Timer{Interval=6*60*60*1000};
            selfUpdateTimer.Tick+=async(_,_)=>{if(!testMode&&activeProgress is null&&!scanBusy)await selfUpdater.CheckAsync(false);};
            if(!testMode)selfUpdateTimer.Start();
        }
        /// <summary>
        /// Runs on every Settings rebuild, so each visit replaces selfUpdateStatus with a new
        /// label.
        /// </summary>
        void AddSelfUpdateSettings(FlowLayoutPanel list)
        {
            var enabled=new CheckBox
            {
                Text="Automatically update Lorletor",Checked=selfUpdater.Enabled,AutoSize=true,
                Margin=new Padding(32,20,0,6),AccessibleName="Automatically update Lorletor"
            };
            // Turning the option on starts an immediate check outside test mode; errors from
            // saving or checking are logged, not thrown.
            enabled.CheckedChanged+=async(_,_)=>
            {
                try
                {
                    selfUpdater.SetEnabled(enabled.Checked,testMode);
                    if(!testMode&&enabled.Checked)await selfUpdater.CheckAsync(false);
                }
                catch(Exception error){AppendLog("Could not save automatic update preference: "+error.Message);}
            };
            list.Controls.Add(enabled);
            selfUpdateStatus=new Label
            {
                Text=selfUpdater.Status,AutoSize=true,MaximumSize=new Size(600,0),
                ForeColor=ShellMuted,Margin=new Padding(32,0,0,8)
            };
            list.Controls.Add(selfUpdateStatus);
            var check=ShellButton("Check Lorletor version",false);check.Size=new Size(230,34);check.Dock=DockStyle.None;check.Margin=new Padding(32,0,0,12);check.Enabled=selfUpdater.Configured&&!testMode;
            // Disabled during the check. The page can be rebuilt while awaiting, so the button is
            // re-enabled only if it still exists, and only when the updater is configured.
            check.Click+=async(_,_)=>{check.Enabled=false;try{await selfUpdater.CheckAsync(true);}finally{if(!check.IsDisposed)check.Enabled=selfUpdater.Configured;}};
            actionToolTip.SetToolTip(check,"Check for a new version of Lorletor itself. Signed updates apply only after Lorletor closes normally.");
            list.Controls.Add(check);
        }
    }
