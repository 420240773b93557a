/*
 * Runs a Windows Forms wizard for diagnosing a game problem. The user sets scope and consents,
 * picks the game executable (and optionally steam.exe), opens a timed measurement window, and then
 * a background collector builds a snapshot that drives a ranked action plan. The fields below are
 * shared state for every handler. targetPath and targetSession identify the capture context,
 * current and baseline hold committed snapshots, plan and states back the action list, and journal
 * records what the user tried. busy and measureStart gate concurrent work. updating suppresses
 * event handlers while code sets control values. Nearly every state change ends with UpdateButtons
 * so enablement follows the new state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace Welvinix.Diagnostics {
    internal sealed class MainForm : Form {
        /// <summary>
        /// steamExe is a full path or null. pendingRetestActionId is the plan step selected when a
        /// retest starts, and it becomes retestActionId only after a Retest capture commits.
        /// </summary>
        private string targetPath, steamExe, pendingRetestActionId;
        /// <summary>
        /// selectedGame, selectedSymptom and selectedStore hold the last accepted combo values, so
        /// a change the user refuses can be undone by writing them back into the combos under
        /// updating.
        /// </summary>
        private GameKind selectedGame;
        private GameSymptom selectedSymptom;
        private GameStore selectedStore;
        /// <summary>
        /// A new Guid is made whenever the target, Steam executable, store or scope changes, or
        /// when the session is reset or a history is loaded. Collect passes it to the collector and
        /// checks it again with AcceptsCapture and TryCommit, so a capture started under an older
        /// session is not committed.
        /// </summary>
        private Guid targetSession;
        /// <summary>
        /// current is the latest committed snapshot and null means nothing has been captured yet.
        /// baseline comes from the commit transition and is handed to Rules.BuildReport next to
        /// current.
        /// </summary>
        private Snapshot current, baseline;
        /// <summary>
        /// Non-null means a measurement window is open, and most actions check this instead of a
        /// separate flag. It is cleared by FinishMeasurement, CancelWork or the timer's 24-hour
        /// cutoff.
        /// </summary>
        private DateTime? measureStart;
        /// <summary>
        /// busy covers background work. measurementIsRetest picks the capture mode when the window
        /// closes. sessionRestartObserved stays set once an unclean restart is seen, blocks further
        /// measurements, and is cleared again only in ResetSession.
        /// </summary>
        private bool busy, updating, measurementIsRetest, sessionRestartObserved;
        /// <summary>
        /// Each background operation disposes the previous source and creates a fresh one. The
        /// Cancel button and form closing cancel whichever source is current.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// The outcome combo handler records the trial result against this step id. Only a
        /// committed Retest capture sets it; an initial capture clears it and a refresh keeps it.
        /// </summary>
        private string retestActionId;
        /// <summary>
        /// Several handlers cast these combos' SelectedIndex straight to enums such as GameKind,
        /// GameSymptom, GameStore, GameScene, Frequency and GraphicsTrial, so the item order must
        /// follow each enum's numeric order.
        /// </summary>
        private readonly ComboBox profile = Combo(new[]{L.T("MainForm.001"),L.T("MainForm.002")}), symptom = Combo(GameProfile.SymptomLabels), store=Combo(new[]{L.T("MainForm.003"),"Steam",L.T("MainForm.004")}), scene=Combo(GameProfile.SceneLabels), frequency=Combo(GameProfile.FrequencyLabels), lowerGraphics=Combo(GameProfile.GraphicsTrialLabels);
        /// <summary>
        /// Rebuilt by RefreshResults. The actions list box shows exactly one line per plan item, so
        /// a list index is also a plan index.
        /// </summary>
        private List<ActionPlanItem> plan = new List<ActionPlanItem>();
        /// <summary>
        /// Maps a step id to the state the user set. It is written together with journal.Record,
        /// and it is rebuilt from journal records when a history is loaded.
        /// </summary>
        private readonly Dictionary<string, StepState> states = new Dictionary<string, StepState>();
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        /// <summary>
        /// The three consent boxes are width-capped so long consent text wraps instead of widening
        /// the page. FitFlow later narrows the cap to the tab width.
        /// </summary>
        private readonly CheckBox traceConsent = new CheckBox {
            Text = L.T("MainForm.005"), AutoSize = true,
            MaximumSize = new Size(940, 0)
        };
        private readonly CheckBox archiveConsent = new CheckBox {
            Text = L.T("MainForm.006"), AutoSize = true,
            MaximumSize = new Size(940, 0)
        };
        private readonly CheckBox steamConsent = new CheckBox {
            Text = L.T("MainForm.007"), AutoSize = true,
            MaximumSize = new Size(940, 0)
        };
        /// <summary>
        /// Enabled only when general consent and Steam consent are both checked and the store is
        /// Steam.
        /// </summary>
        private readonly Button chooseSteam=Button(L.T("MainForm.008"));
        /// <summary>
        /// Two refresh buttons, one on the report tab and one on the actions tab, run the same
        /// RefreshCapture.
        /// </summary>
        private readonly Button reread=Button(CaptureWorkflow.RefreshButtonText), rereadFromActions=Button(CaptureWorkflow.RefreshButtonText),
            pickArchive=Button(L.T("MainForm.009"));
        private readonly CheckBox consent = new CheckBox { Text = L.T("MainForm.010"), AutoSize = true };
        private readonly Button find=Button(L.T("MainForm.011")), choose=Button(L.T("MainForm.012")),
            reset=Button(L.T("MainForm.013"));
        private readonly Label targetLabel = Label(L.T("MainForm.014"));
        /// <summary>
        /// Answers casts this combo's index to LaunchStage, so the items are listed in the enum's
        /// numeric order and the unhandled-exception stage comes last. The other answer combos cast
        /// to Answer or VerifyResult the same way.
        /// </summary>
        private readonly ComboBox stage = Combo(new[]{WildsProfile.StageText(LaunchStage.ImmediateExit),
            WildsProfile.StageText(LaunchStage.CrashReporter),WildsProfile.StageText(LaunchStage.ShaderPreparation),
            WildsProfile.StageText(LaunchStage.GraphicsError),WildsProfile.StageText(LaunchStage.SecurityNotice),
            WildsProfile.StageText(LaunchStage.Other),WildsProfile.StageText(LaunchStage.UnhandledException)}), worked = Combo(new[]{L.T("MainForm.015"),L.T("MainForm.016"),L.T("MainForm.017")}),
            demo = Combo(new[]{L.T("MainForm.015"),L.T("MainForm.018"),L.T("MainForm.019")}), capture = Combo(new[]{L.T("MainForm.015"),L.T("MainForm.020"),L.T("MainForm.021")}), mods = Combo(new[]{L.T("MainForm.015"),L.T("MainForm.022"),L.T("MainForm.023")}), textures=Combo(new[]{L.T("MainForm.015"),L.T("MainForm.024"),L.T("MainForm.025")}),
            pcIssue=Combo(new[]{L.T("MainForm.015"),L.T("MainForm.026"),L.T("MainForm.027")}),
            verify = Combo(new[]{L.T("MainForm.028"),L.T("MainForm.029"),L.T("MainForm.030"),L.T("MainForm.031")});
        /// <summary>
        /// begin and recent change their captions in UpdateButtons once a snapshot exists.
        /// </summary>
        private readonly Button begin=Button(L.T("MainForm.032")), recent=Button(L.T("MainForm.033")),
            finish=Button(CaptureWorkflow.FinishButtonText),
            cancel=Button(L.T("MainForm.034"));
        /// <summary>
        /// progress sits in the header and shows the latest status. elapsed is filled by the timer
        /// while a measurement is open.
        /// </summary>
        private readonly Label progress = Label(L.T("MainForm.035")), measureLabel = Label(L.T("MainForm.036")),
            elapsed = Label(""), resultSummary = Label(L.T("MainForm.037"));
        /// <summary>
        /// One line per plan item, prefixed with the step's state in brackets and rebuilt from
        /// scratch by RefreshResults.
        /// </summary>
        private readonly ListBox actions = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
        private readonly TextBox actionDetail = ReadBox();
        /// <summary>
        /// The selected index is cast to StepState, so these four items follow that enum's order.
        /// </summary>
        private readonly ComboBox actionState = Combo(new[]{L.T("MainForm.028"),L.T("MainForm.038"),L.T("MainForm.039"),L.T("MainForm.040")});
        /// <summary>
        /// The selected index is cast to TrialOutcome. Collect sets it from the commit transition
        /// under updating.
        /// </summary>
        private readonly ComboBox outcome = Combo(new[]{L.T("MainForm.041"),L.T("MainForm.042"),L.T("MainForm.043"),L.T("MainForm.044"),L.T("MainForm.045")});
        private readonly Button guide=Button(L.T("MainForm.046")),official=Button(L.T("MainForm.047")),retest=Button(L.T("MainForm.048"));
        private readonly TextBox report = ReadBox();
        private readonly Button export = Button(L.T("MainForm.049"));
        /// <summary>
        /// Ticks once a second only while a measurement is open, to update the elapsed label and
        /// enforce the 24-hour limit.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Replaced with a new instance rather than cleared whenever scope, target or session is
        /// reset, or a saved history is loaded.
        /// </summary>
        private ActionJournal journal = new ActionJournal();
        /// <summary>
        /// While unchecked, saving, loading and clearing the stored history stay disabled.
        /// </summary>
        private readonly CheckBox historyConsent = new CheckBox { Text = L.T("MainFormHistory.001"), AutoSize = true,
            MaximumSize = new Size(940, 0) };
        /// <summary>
        /// Filled from GameProfile.Steps here; ResetHistoryCatalog and ChangeLanguage later refill
        /// it from GameProfile.Catalog, which recordHistory and ShowHistoryAction index into.
        /// </summary>
        private readonly ComboBox historyAction = Combo(GameProfile.Steps.Select(x => x.Title).ToArray()),
            historyState = Combo(new[]{L.T("MainFormHistory.002"),L.T("MainFormHistory.003"),L.T("MainFormHistory.004"),L.T("MainFormHistory.005")}), historyOutcome = Combo(new[]{L.T("MainFormHistory.006"),L.T("MainFormHistory.007"),L.T("MainFormHistory.008"),L.T("MainFormHistory.009"),L.T("MainFormHistory.010"),L.T("MainFormHistory.011"),L.T("MainFormHistory.012")});
        private readonly Button recordHistory=Button(L.T("MainFormHistory.013")), saveHistory=Button(L.T("MainFormHistory.014")), loadHistory=Button(L.T("MainFormHistory.015")),
            clearHistory=Button(L.T("MainFormHistory.016"));
        private readonly Button feedbackExport=Button(L.T("MainFormHistory.017"));
        private readonly TextBox historyReport = ReadBox();
        /// <summary>
        /// TranslateControls skips this combo, since its two items are already bilingual and index
        /// 1 always means Japanese.
        /// </summary>
        private readonly ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150,
            AccessibleName = "Language / 言語" };

        /// <summary>
        /// Builds the window, wires every handler, and finishes with UpdateButtons so the controls
        /// start in their disabled state.
        /// </summary>
        internal MainForm() {
            Text = L.T("MainForm.050") + Rules.Version; Width = 1100; Height = 850; MinimumSize = new Size(800, 650);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Yu Gothic UI", 10F);
            // Dpi scaling, together with the fixed pixel sizes used throughout, keeps layouts
            // proportional on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            // Three rows: an auto-sized header, the tab control taking the remaining height, and
            // an auto-sized footer label.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(14) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var header = Flow(); header.Controls.Add(new Label { Text = L.T("MainForm.051"), Font = new Font(Font.FontFamily, 18, FontStyle.Bold), AutoSize=true }); BuildLanguageSelector(header); header.Controls.Add(progress);
            layout.Controls.Add(header,0,0); layout.Controls.Add(tabs,0,1);
            layout.Controls.Add(Label(L.T("MainForm.052")),0,2); Controls.Add(layout);
            // The call order fixes tab indexes: 0 setup, 1 measurement, 2 actions, 3 report, 4
            // history. Later code switches tabs by these numbers.
            BuildSetup(); BuildMeasurement(); BuildActions(); BuildReportTab(); BuildHistoryTab();
            profile.SelectedIndexChanged += delegate { ChangeScope(); };
            symptom.SelectedIndexChanged += delegate { ChangeScope(); };
            store.SelectedIndexChanged += delegate { ChangeStore(); };
            consent.CheckedChanged += delegate { UpdateButtons(); };
            steamConsent.CheckedChanged += delegate { UpdateButtons(); };
            chooseSteam.Click += delegate { ChooseSteamTarget(); };
            traceConsent.CheckedChanged += delegate { UpdateButtons(); };
            archiveConsent.CheckedChanged += delegate { UpdateButtons(); };
            // These async handlers await methods that catch their own exceptions, so failures end
            // in a status message rather than escaping the handler.
            reread.Click += async delegate { await RefreshCapture(); };
            rereadFromActions.Click += async delegate { await RefreshCapture(); };
            pickArchive.Click += async delegate { await PickArchive(); };
            choose.Click += delegate { ChooseTarget(); };
            find.Click += async delegate { await FindTarget(); };
            reset.Click += delegate { ResetSession(); };
            // Both buttons enter the same method. A plain begin still becomes a retest inside
            // BeginMeasurement when a snapshot already exists.
            begin.Click += delegate { BeginMeasurement(false); };
            retest.Click += delegate { BeginMeasurement(true); };
            recent.Click += async delegate { await ReadRecent(); };
            finish.Click += async delegate { await FinishMeasurement(); };
            cancel.Click += delegate { CancelWork(); };
            // Any answer change rebuilds the plan, unless the change comes from code running under
            // updating, as when answers are cleared.
            foreach (var step in new[]{stage,worked,demo,capture,mods,textures,pcIssue,verify,scene,frequency,lowerGraphics}) step.SelectedIndexChanged += delegate { if(!updating){RefreshResults(false);UpdateButtons();} };
            actions.SelectedIndexChanged += delegate { ShowAction(); };
            // Changing a step's state in the actions tab stores it in states and also writes a
            // journal record with no outcome. The guard ignores changes made by ShowAction and any
            // index outside the plan.
            actionState.SelectedIndexChanged += delegate {
                if (updating || actions.SelectedIndex < 0 || actions.SelectedIndex>=plan.Count) return;
                var id = plan[actions.SelectedIndex].Step.Id;
                var stepState=(StepState)actionState.SelectedIndex;
                states[id] = stepState;
                journal.Record(id, stepState, ActionOutcome.Unrecorded, null, null);
                RefreshResults(false); RefreshJournal();
            };
            // A trial result is recorded only when a retest committed with both snapshots present.
            // It then marks the retested step as Tried with the outcome mapped through
            // ActionJournal.FromTrial.
            outcome.SelectedIndexChanged += delegate {
                if (updating) return;
                if (retestActionId != null && baseline != null && current != null) {
                    journal.Record(retestActionId, StepState.Tried, ActionJournal.FromTrial((TrialOutcome)outcome.SelectedIndex), baseline, current);
                    states[retestActionId]=StepState.Tried; RefreshJournal();
                }
                // Same and Worse move the selection to the next untried step. Other
                // outcomes keep the current selection.
                RefreshResults((TrialOutcome)outcome.SelectedIndex==TrialOutcome.Same || (TrialOutcome)outcome.SelectedIndex==TrialOutcome.Worse);
            };
            guide.Click += delegate { OpenLink(false); };
            official.Click += delegate { OpenLink(true); };
            export.Click += delegate { ShowExport(); };
            // Shows time since measureStart as hh:mm:ss. Once 24 hours pass, the window is
            // abandoned without any collection: measureStart is cleared, the timer stops and
            // buttons are re-evaluated.
            timer.Tick += delegate { if(measureStart!=null){var value=DateTime.UtcNow-measureStart.Value;elapsed.Text=L.T("MainForm.053")+value.ToString(@"hh\:mm\:ss");if(value.TotalHours>=24){measureStart=null;timer.Stop();progress.Text=L.T("MainForm.054");UpdateButtons();}} };
            // Cancelling on close lets a running collection stop. Disposal waits for FormClosed so
            // a late handler still finds the timer and source intact.
            FormClosing += delegate { cancellation?.Cancel(); timer.Stop(); };
            FormClosed += delegate { timer.Dispose(); cancellation?.Dispose(); };
            UpdateButtons();
        }

        /// <summary>
        /// Builds the setup tab as one top-down scrolling column: scope combos, consents, target
        /// buttons, the symptom questions, and the start buttons last.
        /// </summary>
        private void BuildSetup() {
            var page = new TabPage(L.T("MainForm.055")); var flow=Flow(); flow.Dock=DockStyle.Fill; flow.AutoScroll=true;
            flow.Controls.Add(Label(L.T("MainForm.056")));
            flow.Controls.Add(Label(L.T("MainForm.057")));
            flow.Controls.Add(Row(Label(L.T("MainForm.058")),profile)); flow.Controls.Add(Row(Label(L.T("MainForm.059")),symptom)); flow.Controls.Add(Row(Label(L.T("MainForm.060")),store));
            flow.Controls.Add(consent); flow.Controls.Add(traceConsent); flow.Controls.Add(archiveConsent); flow.Controls.Add(steamConsent);
            flow.Controls.Add(Label(L.T("MainForm.061")));
            flow.Controls.Add(Row(find, choose, reset)); flow.Controls.Add(chooseSteam); flow.Controls.Add(targetLabel);
            flow.Controls.Add(Label(L.T("MainForm.062")));
            flow.Controls.Add(Row(Label(L.T("MainForm.063")),scene)); flow.Controls.Add(Row(Label(L.T("MainForm.064")),frequency)); flow.Controls.Add(Row(Label(L.T("MainForm.065")),lowerGraphics));
            flow.Controls.Add(Row(Label(L.T("MainForm.066")),stage)); flow.Controls.Add(Row(Label(L.T("MainForm.067")),worked)); flow.Controls.Add(Row(Label(L.T("MainForm.068")),demo));
            flow.Controls.Add(Row(Label(L.T("MainForm.069")),capture)); flow.Controls.Add(Row(Label(L.T("MainForm.070")),mods)); flow.Controls.Add(Row(Label(L.T("MainForm.071")),textures));
            flow.Controls.Add(Row(Label(L.T("MainForm.072")),pcIssue)); flow.Controls.Add(Row(Label(L.T("MainForm.073")),verify));
            flow.Controls.Add(Label(L.T("MainForm.074"))); flow.Controls.Add(Row(begin,recent));
            // FitFlow must run before the page is sized, because it hooks SizeChanged and also
            // applies the first width cap at once.
            FitFlow(flow, page); page.Controls.Add(flow); tabs.TabPages.Add(page);
        }
        /// <summary>
        /// The measurement tab only shows status and the Finish and Cancel buttons.
        /// BeginMeasurement and Collect switch to it.
        /// </summary>
        private void BuildMeasurement() {
            var page = new TabPage(L.T("MainForm.075")); var flow=Flow(); flow.Dock=DockStyle.Fill; flow.AutoScroll=true;
            flow.Controls.Add(new Label{Text = L.T("MainForm.076"),AutoSize=true,Font=new Font(Font.FontFamily,16,FontStyle.Bold)});
            flow.Controls.Add(measureLabel); flow.Controls.Add(elapsed); flow.Controls.Add(Label(L.T("MainForm.077"))); flow.Controls.Add(Label(L.T("MainForm.078"))); flow.Controls.Add(Row(finish,cancel));
            flow.Controls.Add(Label(L.T("MainForm.079"))); FitFlow(flow, page); page.Controls.Add(flow); tabs.TabPages.Add(page);
        }
        /// <summary>
        /// Six rows: summary, refresh button, a 145-pixel plan list, the step detail filling the
        /// rest, the state and link row, and the retest and outcome row.
        /// </summary>
        private void BuildActions() {
            var page = new TabPage(L.T("MainForm.080"));
            var layout = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(8)};
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,145));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(resultSummary,0,0); layout.Controls.Add(Row(rereadFromActions),0,1); layout.Controls.Add(actions,0,2); layout.Controls.Add(actionDetail,0,3);
            layout.Controls.Add(Row(actionState,guide,official),0,4); layout.Controls.Add(Row(retest,outcome),0,5);
            page.Controls.Add(layout); tabs.TabPages.Add(page);
        }
        /// <summary>
        /// The report text box takes all spare height between the caption and the export and
        /// refresh buttons.
        /// </summary>
        private void BuildReportTab() {
            var page = new TabPage(L.T("MainForm.081"));
            var layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Padding=new Padding(8) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(Label(L.T("MainForm.082")),0,0);
            layout.Controls.Add(report,0,1);
            layout.Controls.Add(Row(export,reread,pickArchive),0,2);
            page.Controls.Add(layout);
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Each factory returns a fresh control, so every field gets its own instance with shared
        /// styling.
        /// </summary>
        private static Button Button(string t) { return new Button { Text=t, AutoSize=true, Padding=new Padding(8,4,8,4), Margin=new Padding(3,5,3,5) }; }
        private static Label Label(string t) { return new Label { Text=t,AutoSize=true,MaximumSize=new Size(950,0),Margin=new Padding(3,7,3,7) }; }
        /// <summary>
        /// Selecting index 0 at creation means a combo built with items is never left without a
        /// selection, which the enum casts elsewhere depend on.
        /// </summary>
        private static ComboBox Combo(params string[] items) { var c = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=330 }; c.Items.AddRange(items); c.SelectedIndex=0; c.DropDownWidth=700; return c; }
        /// <summary>
        /// Read-only multi-line box. Its text goes through ForTextBox so line breaks display.
        /// </summary>
        private static TextBox ReadBox() { return new TextBox { Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=true,Dock=DockStyle.Fill,BackColor=Color.White }; }
        private static FlowLayoutPanel Flow() { return new FlowLayoutPanel { FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Padding=new Padding(8) }; }
        /// <summary>
        /// Rows wrap at 970 pixels. FitFlow narrows this further to match the tab width.
        /// </summary>
        private static FlowLayoutPanel Row(params Control[] controls) { var p=new FlowLayoutPanel{AutoSize=true,WrapContents=true,MaximumSize=new Size(970,0)}; p.Controls.AddRange(controls); return p; }
        /// <summary>
        /// Converts each answer combo's index to its enum. Index 0 of each answer combo is the
        /// neutral first entry.
        /// </summary>
        private WildsAnswers Answers() { return new WildsAnswers{Stage=(LaunchStage)stage.SelectedIndex,WorkedBefore=(Answer)worked.SelectedIndex,DemoWorked=(Answer)demo.SelectedIndex,CaptureTools=(Answer)capture.SelectedIndex,Mods=(Answer)mods.SelectedIndex,TexturePack=(Answer)textures.SelectedIndex,WholePcIssue=(Answer)pcIssue.SelectedIndex,Verification=(VerifyResult)verify.SelectedIndex}; }
        /// <summary>
        /// Symptom comes from selectedSymptom, the accepted value, rather than the combo, which can
        /// briefly hold a value awaiting confirmation. Store is read from the combo.
        /// </summary>
        private GameAnswers GeneralAnswers() {
            return new GameAnswers {
                Symptom = selectedSymptom, Store = (GameStore)store.SelectedIndex,
                Scene = (GameScene)scene.SelectedIndex, Frequency = (Frequency)frequency.SelectedIndex,
                LowerGraphics = (GraphicsTrial)lowerGraphics.SelectedIndex, Shared = Answers()
            };
        }
        /// <summary>
        /// Binds a journal once, and only when a target exists, so the journal carries the target,
        /// game and symptom that LoadJournal later checks with Matches.
        /// </summary>
        private void BindJournal() {
            if (targetPath != null && !journal.Bound) journal.Bind(targetPath, selectedGame, selectedSymptom);
        }
        /// <summary>
        /// Callers set updating first, so resetting eleven combos does not rebuild the plan eleven
        /// times.
        /// </summary>
        private void ClearGameAnswers() {
            foreach (var step in new[]{stage,worked,demo,capture,mods,textures,pcIssue,verify,scene,frequency,lowerGraphics}) step.SelectedIndex=0;
        }
        /// <summary>
        /// Changing the store throws away the capture and Steam selection but keeps the journal and
        /// step states.
        /// </summary>
        private void ChangeStore() {
            if (updating) return;
            var next = (GameStore)store.SelectedIndex;
            // Wilds accepts only Steam. For example, choosing the first store entry while Wilds is
            // selected puts selectedStore back into the combo and shows a notice.
            if (selectedGame==GameKind.Wilds && next!=GameStore.Steam) {
                updating=true; store.SelectedIndex=(int)selectedStore; updating=false;
                MessageBox.Show(this, L.T("MainForm.083")); return;
            }
            // With an existing snapshot, the user must agree before it is discarded. Declining
            // restores the previous store.
            if (current!=null && MessageBox.Show(this, L.T("MainForm.084"), L.T("MainForm.085"), MessageBoxButtons.YesNo) != DialogResult.Yes) {
                updating=true; store.SelectedIndex=(int)selectedStore; updating=false; return;
            }
            // Steam consent and the chosen steam.exe belong to the old store choice, so both are
            // cleared.
            selectedStore=next; updating=true; steamConsent.Checked=false; steamExe=null; updating=false;
            // A new session id makes any capture still in flight under the old one fail
            // AcceptsCapture.
            current=baseline=null; targetSession=Guid.NewGuid(); retestActionId=pendingRetestActionId=null;
            plan.Clear(); actions.Items.Clear(); actionDetail.Clear(); report.Clear(); resultSummary.Text=L.T("MainForm.086"); UpdateButtons();
        }
        /// <summary>
        /// Changing the game or symptom resets the whole session, including the journal, step
        /// states and trace and archive consents.
        /// </summary>
        private void ChangeScope() {
            if (updating) return;
            var nextGame=(GameKind)profile.SelectedIndex;
            var nextSymptom=(GameSymptom)symptom.SelectedIndex;
            // Returns early when nothing changed, for example when a rollback below reselects the
            // same values.
            if (nextGame==selectedGame && nextSymptom==selectedSymptom) return;
            // Confirmation is asked only if there is something to lose: a snapshot or at least one
            // journal record.
            if ((current!=null || journal.Records.Count>0) && MessageBox.Show(this, L.T("MainForm.087"), L.T("MainForm.088"), MessageBoxButtons.YesNo)!=DialogResult.Yes) {
                updating=true; profile.SelectedIndex=(int)selectedGame; symptom.SelectedIndex=(int)selectedSymptom; updating=false; return;
            }
            selectedGame=nextGame; selectedSymptom=nextSymptom;
            // The target survives a scope change only if GameProfile.Accepts it for the new game.
            // Otherwise the target and Steam path are dropped.
            if (targetPath!=null && !GameProfile.Accepts(targetPath, selectedGame)) { targetPath=null; steamExe=null; targetLabel.Text=L.T("MainForm.089"); }
            updating=true; ClearGameAnswers();
            // Wilds forces Steam, and selectedStore is set directly because ChangeStore is
            // suppressed while updating is true.
            if (selectedGame==GameKind.Wilds) { store.SelectedIndex=(int)GameStore.Steam; selectedStore=GameStore.Steam; }
            updating=false;
            current=baseline=null; targetSession=Guid.NewGuid();
            // The new journal is bound at once when a target is still set, so later records carry
            // the new scope.
            journal=new ActionJournal(); BindJournal(); states.Clear(); plan.Clear();
            actions.Items.Clear(); actionDetail.Clear(); report.Clear(); retestActionId=pendingRetestActionId=null;
            updating=true; outcome.SelectedIndex=0; traceConsent.Checked=archiveConsent.Checked=false; updating=false;
            // The history catalog depends on game and symptom, so it is rebuilt before the journal
            // view refreshes.
            ResetHistoryCatalog(); RefreshJournal(); progress.Text=L.T("MainForm.090"); resultSummary.Text=L.T("MainForm.091"); UpdateButtons();
        }
        /// <summary>
        /// Applies a game path, with an optional steam.exe, picked by dialog or by Steam discovery.
        /// </summary>
        private void SelectTarget(string path, string steam) {
            // The path must be accepted for the current game and pass LocalGuard; otherwise
            // nothing changes.
            if (!GameProfile.Accepts(path, selectedGame) || !LocalGuard.Allowed(path,false)) { MessageBox.Show(this, L.T("MainForm.092")); return; }
            // Re-selecting the same target, compared case-insensitively, keeps the journal and
            // only updates the Steam executable if a different one came with it.
            if (string.Equals(path,targetPath,StringComparison.OrdinalIgnoreCase)) {
                if (!string.IsNullOrEmpty(steam)) {
                    var selected=Path.GetFullPath(steam);
                    if (!string.Equals(selected,steamExe,StringComparison.OrdinalIgnoreCase)) {
                        // A new steam.exe invalidates the snapshot, so the user confirms first
                        // when one exists.
                        if (current!=null && MessageBox.Show(this,L.T("MainForm.093"),L.T("MainForm.094"),MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
                        steamExe=selected;current=baseline=null;targetSession=Guid.NewGuid();retestActionId=pendingRetestActionId=null;
                        report.Clear();plan.Clear();actions.Items.Clear();actionDetail.Clear();resultSummary.Text=L.T("MainForm.095");
                    }
                    progress.Text=L.T("MainForm.096"); UpdateButtons();
                }
                return;
            }
            // Switching to a different target discards the journal, so confirmation is asked only
            // when a previous target has records.
            if (targetPath != null && journal.Records.Count>0 && MessageBox.Show(this,L.T("MainForm.097"),L.T("MainForm.098"),MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
            // Answers and Steam consent are cleared only when replacing an earlier target. The
            // store returns to Steam for Wilds and to Unknown otherwise.
            updating=true; if(targetPath!=null){ClearGameAnswers();steamConsent.Checked=false;store.SelectedIndex=(int)(selectedGame==GameKind.Wilds?GameStore.Steam:GameStore.Unknown);selectedStore=(GameStore)store.SelectedIndex;}
            journal=new ActionJournal(); retestActionId=pendingRetestActionId=null; updating=false;
            // Paths are stored in full form so later case-insensitive comparisons work on the same
            // representation.
            targetPath=Path.GetFullPath(path); steamExe=steam==null?null:Path.GetFullPath(steam);
            // A new session and empty plan start here. BindJournal then ties the fresh journal to
            // the new target.
            targetSession=Guid.NewGuid(); current=baseline=null;states.Clear();plan.Clear();actions.Items.Clear();outcome.SelectedIndex=0; BindJournal();
            targetLabel.Text=L.T("MainForm.099")+Rules.LocalLabel(path); progress.Text=L.T("MainForm.100"); report.Clear();actionDetail.Clear();resultSummary.Text=L.T("MainForm.091");
            RefreshJournal(); UpdateButtons();
        }
        /// <summary>
        /// Ignored without consent or while work or a measurement is running. A cancelled dialog
        /// changes nothing.
        /// </summary>
        private void ChooseTarget() {
            if (!consent.Checked || busy || measureStart!=null) return;
            using(var dialog=new OpenFileDialog{ Title=L.T("MainForm.101"),Filter=L.T("MainForm.102"),FileName="",CheckFileExists=true,Multiselect=false,RestoreDirectory=true})
                if(dialog.ShowDialog(this)==DialogResult.OK) SelectTarget(dialog.FileName,null);
        }
        /// <summary>
        /// Lets the user point at steam.exe by hand. It needs both general and Steam consent.
        /// </summary>
        private void ChooseSteamTarget() {
            if (!consent.Checked || !steamConsent.Checked || busy || measureStart!=null) return;
            using(var dialog=new OpenFileDialog{ Title=L.T("MainForm.103"),Filter=L.T("MainForm.104"),FileName="steam.exe",CheckFileExists=true,Multiselect=false,RestoreDirectory=true}) {
                if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                // The file must pass LocalGuard and be named exactly steam.exe, ignoring case.
                if(!LocalGuard.Allowed(dialog.FileName,false) || !string.Equals(Rules.FileName(dialog.FileName),"steam.exe",StringComparison.OrdinalIgnoreCase)) {
                    MessageBox.Show(this, L.T("MainForm.105")); return;
                }
                var selected=Path.GetFullPath(dialog.FileName);
                // Picking the executable already in use does nothing, so the snapshot is kept.
                if (string.Equals(selected,steamExe,StringComparison.OrdinalIgnoreCase)) return;
                if (current!=null && MessageBox.Show(this,L.T("MainForm.106"),L.T("MainForm.107"),MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
                // Unlike a target change, this keeps the journal and step states and discards only
                // the capture.
                steamExe=selected; current=baseline=null; targetSession=Guid.NewGuid(); retestActionId=pendingRetestActionId=null;
                report.Clear(); plan.Clear(); actions.Items.Clear(); actionDetail.Clear(); resultSummary.Text=L.T("MainForm.108");
                progress.Text=L.T("MainForm.109"); UpdateButtons();
            }
        }
        /// <summary>
        /// Searches for Wilds installs through SteamDiscovery on a worker thread. It is allowed
        /// only for Wilds, with consent, and when nothing else is running.
        /// </summary>
        private async Task FindTarget() {
            if (!consent.Checked || selectedGame!=GameKind.Wilds || busy || measureStart!=null) return;
            busy=true; cancellation?.Dispose(); cancellation=new CancellationTokenSource(); UpdateButtons(); progress.Text=L.T("MainForm.110");
            try {
                var token=cancellation.Token;
                var result=await Task.Run(()=>SteamDiscovery.Find(token));
                // The form may have closed during the search. Touching controls after that would
                // fail, so the method stops.
                if(IsDisposed) return;
                // A cancellation requested while the search ran is treated as a cancel even if
                // results came back.
                token.ThrowIfCancellationRequested();
                // With exactly one result it is selected at once. With several, the user picks
                // from a list; with none, a not-found message shows.
                if(result.Entries.Count==1) SelectTarget(result.Entries[0].GamePath,result.Entries[0].SteamExe);
                else if(result.Entries.Count>1) {
                    // A minimal picker: clicking OK sets DialogResult, which closes the modal
                    // form. The first entry is preselected.
                    using(var dlg=new Form{Text=L.T("MainForm.111"),Width=800,Height=300,StartPosition=FormStartPosition.CenterParent}) {
                        var list=new ListBox{Dock=DockStyle.Fill};
                        list.Items.AddRange(result.Entries.Select(x=>(object)x.GamePath).ToArray());
                        list.SelectedIndex=0;
                        var ok=Button(L.T("MainForm.112")); ok.Dock=DockStyle.Bottom;
                        ok.Click += delegate { dlg.DialogResult=DialogResult.OK; };
                        dlg.Controls.Add(list); dlg.Controls.Add(ok);
                        if(dlg.ShowDialog(this)==DialogResult.OK) { var x=result.Entries[list.SelectedIndex]; SelectTarget(x.GamePath,x.SteamExe); }
                    }
                } else progress.Text=L.T("MainForm.113");
                // This message replaces the earlier status only when discovery reported it could
                // not finish and a target is now chosen.
                if(result.Incomplete && targetPath!=null) progress.Text=L.T("MainForm.114");
            } catch(OperationCanceledException) { if(!IsDisposed) progress.Text=L.T("MainForm.115"); }
            catch { if(!IsDisposed) progress.Text=L.T("MainForm.116"); }
            finally { busy=false; if(!IsDisposed) UpdateButtons(); }
        }
        /// <summary>
        /// Starts over for the same target and scope. It is blocked during work and confirmed when
        /// a snapshot or journal records exist.
        /// </summary>
        private void ResetSession() {
            if (busy || measureStart!=null) return;
            if ((current!=null || journal.Records.Count>0) && MessageBox.Show(this,L.T("MainForm.117"),L.T("MainForm.118"),MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
            // ResetSession is where the unclean-restart block is lifted. The new journal is
            // re-bound to the kept target.
            journal=new ActionJournal(); BindJournal(); sessionRestartObserved=false;
            retestActionId=pendingRetestActionId=null;
            current=baseline=null; targetSession=Guid.NewGuid(); states.Clear(); plan.Clear(); actions.Items.Clear(); actionDetail.Clear();
            // Returns to the setup tab so the user can begin again.
            report.Clear();outcome.SelectedIndex=0;progress.Text=L.T("MainForm.119");resultSummary.Text=L.T("MainForm.091"); tabs.SelectedIndex=0; RefreshJournal(); UpdateButtons();
        }
        /// <summary>
        /// Opens a measurement window. Nothing is collected until FinishMeasurement.
        /// </summary>
        private void BeginMeasurement(bool repeat) {
            // An observed unclean restart, or WildsProfile.MayRetest refusing the current answers
            // and snapshot, blocks the window with a message.
            if (busy || measureStart!=null || !consent.Checked || targetPath==null) return; if(sessionRestartObserved || !WildsProfile.MayRetest(current,Answers())) {MessageBox.Show(this,L.T("MainForm.120"));return;}
            // Any measurement after a snapshot exists counts as a retest, whichever button started
            // it.
            repeat=repeat||current!=null;
            // The confirmation defaults to No, so an accidental Enter does not start a window.
            if (MessageBox.Show(this,L.T("MainForm.121")+(repeat?L.T("MainForm.122"):"")+L.T("MainForm.123"),L.T("MainForm.124"),
                MessageBoxButtons.YesNo,MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
            measurementIsRetest=repeat;
            // The plan step selected now is remembered as the action being retested. Collect
            // applies it only if the Retest capture commits.
            pendingRetestActionId=repeat&&actions.SelectedIndex>=0&&actions.SelectedIndex<plan.Count?plan[actions.SelectedIndex].Step.Id:null;
            // The start is taken in UTC, so the elapsed time and the collection range do not
            // depend on local clock changes.
            measureStart=DateTime.UtcNow; timer.Start(); elapsed.Text=L.T("MainForm.125"); tabs.SelectedIndex=1;
            measureLabel.Text=L.T("MainForm.126");
            progress.Text=repeat ? L.T("MainForm.127") : L.T("MainForm.128");
            UpdateButtons();
        }
        /// <summary>
        /// Closes the window and collects events for it. A window shorter than 3 seconds is refused
        /// with a message.
        /// </summary>
        private async Task FinishMeasurement() {
            if (measureStart==null || busy) return;
            var startUtc=measureStart.Value;
            if ((DateTime.UtcNow-startUtc).TotalSeconds<3) { MessageBox.Show(this,L.T("MainForm.129")); return; }
            if (MessageBox.Show(this,L.T("MainForm.130"),L.T("MainForm.131"),MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
            // The window is closed before collecting, so the timer stops and Cancel afterwards
            // targets the collection instead.
            timer.Stop(); measureStart=null;
            // Settle is true, so Collect waits 5 more seconds and moves the end to that moment.
            // For example, a window from 10:00:00 finished at 10:02:00 collects roughly 10:00:00
            // to 10:02:05.
            await Collect(startUtc,DateTime.UtcNow,true,measurementIsRetest?CaptureMode.Retest:CaptureMode.InitialAttempt);
        }
        /// <summary>
        /// Without a snapshot, this reads the last 10 minutes: at 12:00 UTC the range is 11:50 to
        /// 12:00. With a snapshot it turns into a refresh.
        /// </summary>
        private async Task ReadRecent() {
            if (busy||measureStart!=null||!consent.Checked||targetPath==null) return;
            if (current!=null) { await RefreshCapture(); return; }
            var now=DateTime.UtcNow; await Collect(now.AddMinutes(-10),now,false,CaptureMode.InitialRecent);
        }
        /// <summary>
        /// Core capture path. It runs WindowsCollector on a worker thread, checks the result
        /// belongs to the current session, commits it through CaptureWorkflow.TryCommit, then
        /// rebuilds the plan and report.
        /// </summary>
        private async Task Collect(DateTime start,DateTime end,bool settle,CaptureMode mode) {
            busy=true; cancellation?.Dispose(); cancellation=new CancellationTokenSource(); UpdateButtons();
            tabs.SelectedIndex=1;
            try {
                var token=cancellation.Token;
                // The settle delay can be cancelled. It then throws OperationCanceledException and
                // ends in the cancelled message.
                if(settle) { progress.Text=L.T("MainForm.132"); await Task.Delay(5000,token); end=DateTime.UtcNow; }
                progress.Text=L.T("MainForm.133");
                // Consent and store values are read here on the UI thread into locals, and the
                // worker lambda uses those copies. Trace and archive collection apply only to
                // Wilds.
                var wildsSource=selectedGame==GameKind.Wilds;
                var wantsTrace=wildsSource&&traceConsent.Checked;
                var wantsArchive=wildsSource&&archiveConsent.Checked;
                var wantsSteam=(GameStore)store.SelectedIndex==GameStore.Steam && steamConsent.Checked;
                // The Steam path is passed only when the store is Steam, even if steamExe was set
                // earlier.
                var game=selectedGame; var symptomSelection=selectedSymptom; var steamFile=(GameStore)store.SelectedIndex==GameStore.Steam?steamExe:null;
                var snapshot = await Task.Run(()=>WindowsCollector.Collect(targetPath,targetSession,start,end,token,steamFile,wantsTrace,wantsArchive,wantsSteam,game,symptomSelection));
                if(IsDisposed) return;
                // A snapshot AcceptsCapture rejects, for example one from an older session or one
                // cut short by cancellation, is reported as cancelled instead of committed.
                if(!WildsProfile.AcceptsCapture(snapshot,targetSession,token.IsCancellationRequested)) throw new OperationCanceledException();
                // Carries forward a restart already seen in this session, so the snapshot still
                // reports it.
                snapshot.PriorRestartObserved |= sessionRestartObserved;
                // The workflow decides the new current, baseline and outcome. A rejected
                // transition throws, and the general catch turns that into the failure message.
                if(!CaptureWorkflow.TryCommit(snapshot,current,baseline,targetSession,token.IsCancellationRequested,mode,(TrialOutcome)outcome.SelectedIndex,out var transition)) throw new InvalidOperationException("Capture transition rejected.");
                // Step states are cleared only when the transition drops step records and the
                // journal has nothing recorded.
                baseline=transition.Baseline; if(!transition.PreserveStepRecords && journal.Records.Count==0) states.Clear();
                // A refresh keeps the existing retest link. A Retest adopts the pending step, and
                // an initial capture clears the link.
                if(mode!=CaptureMode.Refresh) retestActionId=mode==CaptureMode.Retest?pendingRetestActionId:null;
                // The restart flag only ever turns on here. It is set from the snapshot's own flag
                // or any UncleanRestart system event.
                current=transition.Current; sessionRestartObserved|=current.PriorRestartObserved || current.System.Events.Any(e=>e.Kind==EventKind.UncleanRestart);
                // Setting the outcome under updating stops its handler from writing a journal
                // record for a value the workflow chose.
                updating=true; outcome.SelectedIndex=(int)transition.Outcome; updating=false;
                // After the plan is rebuilt, the view moves to the actions tab.
                RefreshResults(); tabs.SelectedIndex=2;
                progress.Text=mode==CaptureMode.Refresh ? L.T("MainForm.134") : current.Application.Events.Count==0 ? L.T("MainForm.135") : L.T("MainForm.136");
            } catch(OperationCanceledException) { if(!IsDisposed) progress.Text=L.T("MainForm.137"); }
            catch { if(!IsDisposed) progress.Text=L.T("MainForm.138"); }
            finally { busy=false; if(!IsDisposed) UpdateButtons(); }
        }
        /// <summary>
        /// Re-collects from the current snapshot's start time up to now, so the same window gets
        /// any events written late.
        /// </summary>
        private async Task RefreshCapture() {
            if (current==null||busy||measureStart!=null||!consent.Checked) return;
            var now=DateTime.UtcNow;
            // CanRefresh is checked before the confirmation and again after it, since time passes
            // while the dialog is open and the window may no longer qualify.
            if (!CaptureWorkflow.CanRefresh(current, now)) { MessageBox.Show(this,L.T("MainForm.139")); return; }
            if (MessageBox.Show(this,L.T("MainForm.140"),L.T("MainForm.141"),MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
            now=DateTime.UtcNow;
            if (!CaptureWorkflow.CanRefresh(current, now)) { MessageBox.Show(this,L.T("MainForm.142")); return; }
            await Collect(current.StartUtc,now,false,CaptureMode.Refresh);
        }
        /// <summary>
        /// Reads a user-chosen ZIP crash archive into the current Wilds snapshot. It needs archive
        /// consent and an existing Wilds snapshot, and the selected game must still be Wilds.
        /// </summary>
        private async Task PickArchive() {
            if (current==null || current.Game!=GameKind.Wilds || selectedGame!=GameKind.Wilds || busy || !consent.Checked || !archiveConsent.Checked) return;
            using(var dialog=new OpenFileDialog{Title=L.T("MainForm.143"),Filter="ZIP (*.zip)|*.zip",CheckFileExists=true,Multiselect=false,RestoreDirectory=true}) {
                if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                busy=true;cancellation?.Dispose();cancellation=new CancellationTokenSource();var token=cancellation.Token;UpdateButtons();
                // Steam module context is supplied only with Steam consent; otherwise the reader
                // gets null.
                var archivePath=dialog.FileName; var moduleContext=steamConsent.Checked ? SteamLocal.Context(steamExe) : null;
                try{
                    var facts = await Task.Run(()=>OptionalChecks.ReadArchive(archivePath,token,moduleContext));
                    if(IsDisposed) return;
                    // The result is attached to the existing snapshot, with no new session or
                    // commit. The view then moves to the report tab.
                    token.ThrowIfCancellationRequested();current.Archive=facts;RefreshResults();tabs.SelectedIndex=3;
                } catch(OperationCanceledException) {if(!IsDisposed)progress.Text=L.T("MainForm.144");}
                catch{if(!IsDisposed)progress.Text=L.T("MainForm.145");}
                finally{busy=false;if(!IsDisposed)UpdateButtons();}
            }
        }
        /// <summary>
        /// With a window open, cancelling abandons it with no collection. During background work it
        /// only asks for cancellation, and the finally block of that work re-enables controls.
        /// </summary>
        private void CancelWork() {
            if(measureStart!=null) {measureStart=null;timer.Stop();progress.Text=L.T("MainForm.146");UpdateButtons();}
            else if(busy){cancellation?.Cancel();progress.Text=L.T("MainForm.147");cancel.Enabled=false;}
        }

        /// <summary>
        /// Rebuilds the plan from the current snapshot and answers, refreshes the list, summary and
        /// report, and picks which step to select. With advance true it jumps to the next untried
        /// step.
        /// </summary>
        private void RefreshResults(bool advance = false) {
            if (current==null)return;
            // The selected step is remembered by id, not by index, because the new plan may
            // reorder or drop steps.
            var previous=actions.SelectedIndex>=0&&actions.SelectedIndex<plan.Count?plan[actions.SelectedIndex].Step.Id:null;
            // The caller's updating value is restored afterwards, because ChangeLanguage calls
            // this while already updating.
            var oldUpdating=updating;
            plan=GameProfile.Plan(current,GeneralAnswers());
            updating=true;actions.Items.Clear();
            // Steps without a stored state show as NotStarted.
            foreach(var item in plan){StepState state;if(!states.TryGetValue(item.Step.Id,out state))state=StepState.NotStarted;actions.Items.Add("["+Rules.StateText(state)+"] "+item.Step.Title);}
            var nextUntried=WildsProfile.NextUntried(plan,states);
            // Falls back in order: the kept step, then the next untried step, then the records
            // step. If none is found, Math.Max turns -1 into 0. For example, when every step has
            // been tried and the previous one vanished, the records step is selected.
            var selection=advance ? nextUntried : plan.FindIndex(x=>x.Step.Id==previous);
            if(selection<0)selection=nextUntried; if(selection<0)selection=Math.Max(0,plan.FindIndex(x=>x.Step.Id=="wilds-records"||x.Step.Id=="game-records"));
            if (actions.Items.Count>0) actions.SelectedIndex=selection;
            // Setting SelectedIndex already triggers ShowAction. The explicit call covers an empty
            // list or an unchanged index.
            updating=oldUpdating;ShowAction();
            var count=current.Application.Events.Count;
            // The summary counts matched application events split into exact-path and name-only
            // matches. With no events, the hint depends on whether the symptom is a performance
            // one.
            resultSummary.Text=L.T("MainForm.148") + count + L.T("MainForm.149") +
                current.Application.Events.Count(x=>x.Match==MatchKind.ExactPath) + L.T("MainForm.150") +
                current.Application.Events.Count(x=>x.Match==MatchKind.NameOnly) + L.T("MainForm.MatchSummaryClose") +
                Rules.StatusText(current.Application.Status)+"\n"+(count==0 ? (GameProfile.IsPerformance(selectedSymptom) ? L.T("MainForm.151") : CaptureWorkflow.MissingRecordHint) : L.T("MainForm.152"));
            resultSummary.Text += L.T("MainForm.153");
            // A negative NextUntried result means every step in the plan has a state, so a note
            // for that case is appended.
            if(nextUntried<0) resultSummary.Text+=L.T("MainForm.154");
            if(journal.Records.Any(r=>r.Outcome==ActionOutcome.Resolved)) resultSummary.Text+=L.T("MainForm.155");
            if((TrialOutcome)outcome.SelectedIndex==TrialOutcome.Better) resultSummary.Text+=L.T("MainForm.156");
            // The report is regenerated every time the plan changes, so the report tab never shows
            // an older plan.
            RefreshReport(); UpdateButtons();
        }
        /// <summary>
        /// Fills the detail box for the selected step. The closing hint differs for the stop step,
        /// the records step and all others.
        /// </summary>
        private void ShowAction() {
            var index=actions.SelectedIndex; if(index<0||index>=plan.Count)return;
            var item=plan[index];
            var last=item.Step.Id=="wilds-stop"||item.Step.Id=="stop"?L.T("MainForm.157"):item.Step.Id=="wilds-records"||item.Step.Id=="game-records"?L.T("MainForm.158"):L.T("MainForm.159");
            actionDetail.Text=ForTextBox(item.Step.Title+L.T("MainForm.160")+item.Reason+L.T("MainForm.161")+item.Step.Instructions+L.T("MainForm.162")+item.Step.Warning+"\n\n"+last+L.T("MainForm.163")+item.Step.OfficialUrl);
            StepState value; if(!states.TryGetValue(item.Step.Id,out value))value=StepState.NotStarted;
            // Setting the state combo under updating stops its handler from writing a journal
            // record for a value that merely reflects states.
            var oldUpdating=updating;updating=true;actionState.SelectedIndex=(int)value;updating=oldUpdating;
        }
        /// <summary>
        /// Builds the shareable text: profile summary, Wilds-only trace and archive sections, Steam
        /// evidence, journal summary and the comparison report. knownNames is passed through to the
        /// archive summary and Rules.BuildReport.
        /// </summary>
        private string ExportText(bool knownNames=false) {
            return GameProfile.Summary(current,GeneralAnswers(),states) +
                (current.Game==GameKind.Wilds ? TraceEvidence.Summary(current,Answers())+CrashArchive.Summary(current.Archive,current,knownNames) : L.T("MainForm.164")) +
                SteamEvidence.Summary(current.Steam) +
                journal.Summary()+"\n"+Rules.BuildReport(current,baseline,(TrialOutcome)outcome.SelectedIndex,states,false,knownNames);
        }
        /// <summary>
        /// The on-screen report adds the local CPU and GPU names and CrashDetails.LocalDetails in
        /// front of ExportText. ShowExport saves only ExportText, so those lines are not in the
        /// file.
        /// </summary>
        private void RefreshReport() {
            if(current==null)return;
            report.Text=ForTextBox(L.T("Language.OriginalData")+"\n"+L.T("MainForm.165")+L.OriginalValue(current.Hardware.LocalCpuName)+"\nGPU: "+L.OriginalValue(string.Join(" / ",current.Hardware.LocalGpuNames))+"\n\n"+CrashDetails.LocalDetails(current)+"\n"+ExportText());
        }
        /// <summary>
        /// Central enablement rule. normal means no background work and no open measurement. Every
        /// control that could start work, or change the session under it, requires normal.
        /// </summary>
        private void UpdateButtons() {
            var normal=!busy && measureStart==null;
            language.Enabled=normal;
            consent.Enabled=profile.Enabled=symptom.Enabled=store.Enabled=normal;
            traceConsent.Enabled=archiveConsent.Enabled=normal && selectedGame==GameKind.Wilds;
            // Steam consent only applies when the store is Steam.
            steamConsent.Enabled=normal && (GameStore)store.SelectedIndex==GameStore.Steam;
            chooseSteam.Enabled=normal && consent.Checked && steamConsent.Checked && steamConsent.Enabled;
            find.Enabled=normal && consent.Checked && selectedGame==GameKind.Wilds;
            choose.Enabled=normal && consent.Checked;
            reset.Enabled=normal;
            recent.Enabled=normal && consent.Checked && targetPath != null;
            // Once a snapshot exists this button becomes a refresh, matching ReadRecent's
            // behaviour.
            recent.Text=current==null?L.T("MainForm.033"):CaptureWorkflow.RefreshButtonText;
            // Begin needs everything Recent needs, and in addition no observed restart and
            // MayRetest's approval, the same checks BeginMeasurement repeats.
            begin.Enabled=recent.Enabled && !sessionRestartObserved && WildsProfile.MayRetest(current,Answers());
            begin.Text=current==null?L.T("MainForm.032"):L.T("MainForm.166");
            // During a measurement only Finish and Cancel stay usable.
            finish.Enabled=!busy && measureStart!=null; cancel.Enabled=busy||measureStart!=null;
            retest.Enabled=normal && consent.Checked && current!=null && !sessionRestartObserved && WildsProfile.MayRetest(current,Answers());
            export.Enabled=normal && current!=null;
            reread.Enabled=rereadFromActions.Enabled=normal && consent.Checked && current!=null;
            pickArchive.Enabled=normal && consent.Checked && archiveConsent.Checked && current!=null && current.Game==GameKind.Wilds && selectedGame==GameKind.Wilds;
            // All answer combos are enabled first. The next two lines then narrow stage, textures
            // and lowerGraphics, so this order matters.
            foreach(var item in new[]{stage,worked,demo,capture,mods,textures,pcIssue,verify,scene,frequency,lowerGraphics}) item.Enabled=normal;
            stage.Enabled=textures.Enabled=normal && GameProfile.UsesWildsRules(selectedGame,selectedSymptom);
            lowerGraphics.Enabled=normal && GameProfile.IsPerformance(selectedSymptom);
            actions.Enabled=actionState.Enabled=outcome.Enabled=normal && current!=null;
            // The link buttons follow list selection only. OpenLink checks the index again before
            // use.
            guide.Enabled=official.Enabled=normal && actions.SelectedIndex>=0;
            UpdateHistoryButtons();
        }
        /// <summary>
        /// Opens the selected step's official or guide URL after the user confirms, through the
        /// shell's default handler.
        /// </summary>
        private void OpenLink(bool officialLink) {
            if(actions.SelectedIndex<0||actions.SelectedIndex>=plan.Count)return;
            var step=plan[actions.SelectedIndex].Step;
            var url=officialLink ? step.OfficialUrl : step.GuideUrl;
            if(MessageBox.Show(this, L.T("MainForm.167") + L.LinkLabel(url), L.T("MainForm.168"), MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            // UseShellExecute lets the URL open as a document instead of being run as a program.
            // Any failure only shows a message.
            try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
            catch{MessageBox.Show(this, L.T("MainForm.169"));}
        }

        /// <summary>
        /// Converts to CRLF, which a multi-line TextBox needs to break lines. CRLF is collapsed
        /// first so it is not doubled: "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
        /// </summary>
        private static string ForTextBox(string text) { return text.Replace("\r\n","\n").Replace("\n","\r\n"); }
        /// <summary>
        /// Shows the export preview. Saving needs an explicit confirmation tick, and the exported
        /// text is exactly what the preview shows.
        /// </summary>
        private void ShowExport() {
            if(current==null)return;
            var text=ExportText();
            using(var form=new Form{Text=L.T("MainForm.170"),Width=950,Height=700,StartPosition=FormStartPosition.CenterParent,Font=Font}) {
                var box=ReadBox();box.Text=ForTextBox(text);
                var panel=Flow();panel.Dock=DockStyle.Bottom;
                panel.Controls.Add(Label(L.T("MainForm.171")));
                var known=new CheckBox{Text=L.T("MainForm.172"),AutoSize=true};
                var confirm=new CheckBox{Text=L.T("MainForm.173"),AutoSize=true};
                var save=Button(L.T("MainForm.174"));save.Enabled=false;
                confirm.CheckedChanged+=delegate{save.Enabled=confirm.Checked;};
                // Toggling known names regenerates the text and clears the confirmation, so the
                // user must approve the new content before Save is enabled again.
                known.CheckedChanged+=delegate{text=ExportText(known.Checked);box.Text=ForTextBox(text);confirm.Checked=false;};
                save.Click+=delegate {
                    using(var dialog=new SaveFileDialog{Filter=L.T("MainForm.175"),FileName="welvinix-game-diagnosis.txt",
                        InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        OverwritePrompt=true,AddExtension=true,RestoreDirectory=true}) {
                        if(dialog.ShowDialog(form)!=DialogResult.OK)return;
                        try{
                            // The chosen path must pass LocalGuard with its second argument true;
                            // otherwise nothing is written.
                            if(!LocalGuard.Allowed(dialog.FileName,true)){MessageBox.Show(form,L.T("MainForm.176"));return;}
                            // new UTF8Encoding(true) makes File.WriteAllText write a byte order
                            // mark before the text.
                            File.WriteAllText(dialog.FileName,text,new UTF8Encoding(true));
                            MessageBox.Show(form,L.T("MainForm.177")); form.Close();
                        }catch{MessageBox.Show(form,L.T("MainForm.178"));}
                    }
                };
                panel.Controls.Add(known);panel.Controls.Add(confirm);panel.Controls.Add(save);form.Controls.Add(box);form.Controls.Add(panel);form.ShowDialog(this);
            }
        }
        /// <summary>
        /// Builds the history tab: manual action recording, saved-history controls with their own
        /// consent, the journal view, and the feedback export.
        /// </summary>
        private void BuildHistoryTab() {
            var page=new TabPage(L.T("MainFormHistory.018")){AutoScroll=true};
            var grid=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RowCount=4,Padding=new Padding(8)};
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute,240));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var top=Flow();top.Controls.Add(Label(L.T("MainFormHistory.019")));top.Controls.Add(Row(historyAction,historyState));
            top.Controls.Add(Row(historyOutcome,recordHistory));
            grid.Controls.Add(top,0,0);
            var privacy=Flow();privacy.Controls.Add(Label(L.T("MainFormHistory.020")));privacy.Controls.Add(historyConsent);
            privacy.Controls.Add(Label(L.T("MainFormHistory.021")));
            privacy.Controls.Add(Row(saveHistory,loadHistory,clearHistory));
            grid.Controls.Add(privacy,0,1);
            grid.Controls.Add(historyReport,0,2);
            var bottom=Flow();bottom.Controls.Add(Label(L.T("MainFormHistory.022")));bottom.Controls.Add(feedbackExport);
            var delete=Button(L.T("MainFormHistory.023"));delete.Enabled=false;bottom.Controls.Add(delete);
            grid.Controls.Add(bottom,0,3);
            page.Controls.Add(grid);tabs.TabPages.Add(page);
            // Keeps rows and their labels, check boxes and nested rows within the page width, with
            // a minimum of 350 pixels. It runs once now and again on every page resize.
            Action resize=()=>{var width=Math.Max(350,page.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-24);grid.Width=width;foreach(var row in new[]{top,privacy,bottom}){row.MaximumSize=new Size(width-20,0);foreach(Control control in row.Controls)if(control is Label||control is CheckBox||control is FlowLayoutPanel)control.MaximumSize=new Size(width-40,0);}};
            page.SizeChanged+=delegate{resize();};resize();
            historyConsent.CheckedChanged+=delegate{UpdateHistoryButtons();};
            historyAction.SelectedIndexChanged+=delegate{ShowHistoryAction();};
            // Records a manual entry for the chosen catalog step. The state and outcome must pass
            // ActionJournal.Consistent; otherwise nothing is written.
            recordHistory.Click+=delegate {
                var step=GameProfile.Catalog(selectedGame,selectedSymptom)[historyAction.SelectedIndex];
                var stepState=(StepState)historyState.SelectedIndex;
                var result=(ActionOutcome)historyOutcome.SelectedIndex;
                if(!ActionJournal.Consistent(stepState,result)) {MessageBox.Show(this,L.T("MainFormHistory.024"));return;}
                // The entry updates both journal and states, and the plan is rebuilt so the action
                // list shows the new state.
                journal.Record(step.Id,stepState,result,null,null);states[step.Id]=stepState;RefreshResults(false);RefreshJournal();
            };
            saveHistory.Click+=delegate{SaveJournal();};
            loadHistory.Click+=delegate{LoadJournal();};
            clearHistory.Click+=delegate{RecycleJournal();};
            feedbackExport.Click+=delegate{ShowFeedbackExport();};
            RefreshJournal();
        }
        /// <summary>
        /// Saving needs at least one record. Loading needs a target, since a loaded journal must
        /// match it. Feedback export needs the Wilds rules and at least one record with an outcome.
        /// </summary>
        private void UpdateHistoryButtons() {
            var normal=!busy && measureStart==null;
            historyConsent.Enabled=historyAction.Enabled=historyState.Enabled=historyOutcome.Enabled=normal;
            recordHistory.Enabled=normal && targetPath!=null;
            saveHistory.Enabled=normal && historyConsent.Checked && journal.Records.Count>0;
            loadHistory.Enabled=normal && historyConsent.Checked && targetPath!=null;
            clearHistory.Enabled=normal && historyConsent.Checked;
            feedbackExport.Enabled=normal && GameProfile.UsesWildsRules(selectedGame,selectedSymptom) && journal.Records.Any(x=>x.Outcome!=ActionOutcome.Unrecorded);
        }
        /// <summary>
        /// Catalog entries depend on game and symptom, so the list is rebuilt whenever scope
        /// changes.
        /// </summary>
        private void ResetHistoryCatalog() {
            historyAction.Items.Clear();historyAction.Items.AddRange(GameProfile.Catalog(selectedGame,selectedSymptom).Select(x=>(object)x.Title).ToArray());
            historyAction.SelectedIndex=0;
        }
        /// <summary>
        /// Shows the latest journal record for the chosen action. With no record, it shows
        /// NotStarted and Unrecorded.
        /// </summary>
        private void ShowHistoryAction() {
            if(updating||historyAction.SelectedIndex<0)return;
            var record=journal.Latest(GameProfile.Catalog(selectedGame,selectedSymptom)[historyAction.SelectedIndex].Id);
            historyState.SelectedIndex=(int)(record==null?StepState.NotStarted:record.State);
            historyOutcome.SelectedIndex=(int)(record==null?ActionOutcome.Unrecorded:record.Outcome);
        }
        /// <summary>
        /// Redraws the journal text and re-syncs the history combos and buttons after any journal
        /// change.
        /// </summary>
        private void RefreshJournal() { historyReport.Text=ForTextBox(journal.Summary());ShowHistoryAction();UpdateHistoryButtons(); }
        /// <summary>
        /// Stores the in-memory journal through HistoryLocal after a confirmation that defaults to
        /// No.
        /// </summary>
        private void SaveJournal() {
            if(!historyConsent.Checked || busy || measureStart!=null)return;
            if(MessageBox.Show(this,L.T("MainFormHistory.025"),L.T("MainFormHistory.026"),MessageBoxButtons.YesNo,MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            try{HistoryLocal.Save(journal);MessageBox.Show(this,L.T("MainFormHistory.027"));}
            catch{MessageBox.Show(this,L.T("MainFormHistory.028"));}
        }
        /// <summary>
        /// Loads a saved journal, rejects it unless it matches the current target, game and
        /// symptom, then previews it and replaces the session only after a confirmation tick and
        /// the Load click.
        /// </summary>
        private void LoadJournal() {
            if(!historyConsent.Checked || busy || measureStart!=null)return;
            ActionJournal loaded;
            try{loaded=HistoryLocal.Load();} catch{MessageBox.Show(this,L.T("MainFormHistory.029"));return;}
            if(!loaded.Matches(targetPath,selectedGame,selectedSymptom)) { MessageBox.Show(this,L.T("MainFormHistory.030"));return; }
            using(var dialog=new Form{Text=L.T("MainFormHistory.031"),Width=900,Height=650,StartPosition=FormStartPosition.CenterParent,Font=Font}) {
                var box=ReadBox();box.Text=ForTextBox(loaded.Summary());
                var panel=Flow();panel.Dock=DockStyle.Bottom;panel.Controls.Add(Label(L.T("MainFormHistory.032")));
                var confirm=new CheckBox{Text=L.T("MainFormHistory.033"),AutoSize=true};
                var load=Button(L.T("MainFormHistory.034"));load.Enabled=false;
                confirm.CheckedChanged+=delegate{load.Enabled=confirm.Checked;};
                load.Click+=delegate{dialog.DialogResult=DialogResult.OK;};
                panel.Controls.Add(confirm);panel.Controls.Add(load);dialog.Controls.Add(box);dialog.Controls.Add(panel);
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            }
            journal=loaded; states.Clear();
            // States are rebuilt from the records in order, so for a repeated action the last
            // record wins.
            foreach(var item in journal.Records)states[item.ActionId]=item.State;
            // The loaded journal has no snapshot, so the capture, plan and report are discarded
            // under a new session.
            current=baseline=null;targetSession=Guid.NewGuid();retestActionId=pendingRetestActionId=null;
            updating=true;outcome.SelectedIndex=0;updating=false;
            plan.Clear();actions.Items.Clear();report.Clear();actionDetail.Clear();resultSummary.Text=L.T("MainFormHistory.035");
            RefreshJournal();UpdateButtons();
        }
        /// <summary>
        /// Removes the saved history through HistoryLocal. The in-memory journal is left as it is.
        /// </summary>
        private void RecycleJournal() {
            if(!historyConsent.Checked || busy || measureStart!=null)return;
            if(MessageBox.Show(this,L.T("MainFormHistory.036"),L.T("MainFormHistory.016"),MessageBoxButtons.YesNo,MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            try{HistoryLocal.RecycleSavedHistory();MessageBox.Show(this,L.T("MainFormHistory.037"));}
            catch{MessageBox.Show(this,L.T("MainFormHistory.038"));}
        }
        /// <summary>
        /// Exports chosen action results as JSON feedback. Only Wilds-rule sessions qualify, and
        /// the user picks records, a symptom, and whether environment data is included.
        /// </summary>
        private void ShowFeedbackExport() {
            if(!GameProfile.UsesWildsRules(selectedGame,selectedSymptom))return;
            // Keeps the last record per action in journal order, and drops records with no outcome
            // or whose action is not in FeedbackExport.AllowedActions.
            var records=journal.Records.GroupBy(x=>x.ActionId).Select(g=>g.Last()).Where(x=>x.Outcome!=ActionOutcome.Unrecorded && FeedbackExport.AllowedActions.Contains(x.ActionId)).ToArray();
            if(records.Length==0)return;
            using(var form=new Form{Text=L.T("MainFormHistory.039"),Width=960,Height=760,StartPosition=FormStartPosition.CenterParent,Font=Font}) {
                var list=new CheckedListBox{Dock=DockStyle.Top,Height=150,CheckOnClick=true};
                foreach(var record in records)list.Items.Add(WildsProfile.Steps.First(x=>x.Id==record.ActionId).Title+" / "+ActionJournal.OutcomeText(record.Outcome),false);
                var preview=ReadBox();
                var panel=Flow();panel.Dock=DockStyle.Bottom;panel.Controls.Add(Label(L.T("MainFormHistory.040")));
                // This local combo hides the symptom field inside this method. Its index selects
                // an entry of FeedbackExport.Symptoms.
                var symptom=Combo(new[]{L.T("MainFormHistory.041"),L.T("MainFormHistory.042"),L.T("MainFormHistory.043"),L.T("MainFormHistory.044"),L.T("MainFormHistory.045"),L.T("MainFormHistory.046")});
                // Environment details come from the current snapshot, so this option is off when
                // none exists.
                var environment=new CheckBox{Text=L.T("MainFormHistory.047"),AutoSize=true,Enabled=current!=null};
                var confirm=new CheckBox{Text=L.T("MainFormHistory.048"),AutoSize=true};
                var save=Button(L.T("MainFormHistory.049")); save.Enabled=false; string json=null;
                // Rebuilds the JSON preview from the checked records. Any change clears the
                // confirmation and disables Save, so only a confirmed, current preview can be
                // written.
                Action update=delegate{
                    confirm.Checked=false;
                    try{
                        json=FeedbackExport.Build(list.CheckedIndices.Cast<int>().Select(index=>records[index]).ToArray(),current,environment.Checked,FeedbackExport.Symptoms[symptom.SelectedIndex]);
                        preview.Text=ForTextBox(json);
                    }catch{json=null;preview.Text=L.T("MainFormHistory.050");}
                    save.Enabled=false;
                };
                // ItemCheck fires before the check state changes, so the rebuild is queued with
                // BeginInvoke to run after CheckedIndices includes the click.
                list.ItemCheck+=delegate{confirm.Checked=false;save.Enabled=false;json=null;if(form.IsHandleCreated && !form.IsDisposed)form.BeginInvoke((MethodInvoker)delegate{if(!form.IsDisposed)update();});};
                symptom.SelectedIndexChanged+=delegate{update();};environment.CheckedChanged+=delegate{update();};
                // Save needs both the confirmation tick and a JSON text that built without error.
                confirm.CheckedChanged+=delegate{save.Enabled=confirm.Checked && json!=null;};
                save.Click+=delegate {
                    using(var dialog=new SaveFileDialog{Filter="JSON (*.json)|*.json",FileName="welvinix-feedback.json",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),OverwritePrompt=true,AddExtension=true,RestoreDirectory=true}) {
                        if(dialog.ShowDialog(form)!=DialogResult.OK)return;
                        try{
                            // A rejected path is thrown as IOException so it ends in the same
                            // failure message as other write errors.
                            if(!LocalGuard.Allowed(dialog.FileName,true))throw new IOException();
                            using(var stream=new FileStream(dialog.FileName,FileMode.Create,FileAccess.Write,FileShare.None)){
                                // The UTF-8 encoder writes no byte order mark and throws on
                                // invalid characters instead of replacing them. FileMode.Create
                                // overwrites an existing file.
                                var bytes=new UTF8Encoding(false,true).GetBytes(json);
                                stream.Write(bytes,0,bytes.Length);
                            }
                            MessageBox.Show(form,L.T("MainFormHistory.051"));form.Close();
                        }catch{MessageBox.Show(form,L.T("MainFormHistory.052"));}
                    }
                };
                panel.Controls.Add(symptom);panel.Controls.Add(environment);panel.Controls.Add(confirm);panel.Controls.Add(save);
                // The first update runs before the dialog shows, so the preview starts filled.
                form.Controls.Add(preview);form.Controls.Add(list);form.Controls.Add(panel);update();form.ShowDialog(this);
            }
        }
        /// <summary>
        /// Index 1 is Japanese and any other index is English. The initial selection follows
        /// L.Language.
        /// </summary>
        private void BuildLanguageSelector(FlowLayoutPanel header) {
            language.Items.AddRange(new object[]{"English","日本語"});
            language.SelectedIndex= L.Language=="ja" ? 1 : 0;
            var label=Label("Language / 言語");
            header.Controls.Add(Row(label,language));
            header.Controls.Add(Label(L.T("Language.SessionOnly")));
            language.SelectedIndexChanged+=delegate{ChangeLanguage();};
        }

        /// <summary>
        /// Switches the UI language. It is blocked during work or a measurement. Control values are
        /// translated from the previous language, and the selection indexes of the history combos
        /// are kept.
        /// </summary>
        private void ChangeLanguage() {
            if(updating || busy || measureStart!=null)return;
            var selected=language.SelectedIndex==1?"ja":"en";
            if(selected==L.Language)return;
            // The elapsed text and history selections are saved first, because translation and
            // refilling the catalog change them.
            var previous=L.Language;var oldElapsed=elapsed.Text;var oldAction=historyAction.SelectedIndex;
            var oldState=historyState.SelectedIndex;var oldResult=historyOutcome.SelectedIndex;
            updating=true;
            try {
                L.SetLanguage(selected);
                // Must run after SetLanguage, since TranslateUiText maps text from the previous
                // language into the new current one.
                TranslateControls(this,previous);
                Text=L.T("MainForm.050")+Rules.Version;
                // With a target set, the label is rebuilt from the key. Without one, it is
                // translated as plain text.
                targetLabel.Text=targetPath==null?L.TranslateUiText(targetLabel.Text,previous):L.T("MainForm.099")+Rules.LocalLabel(targetPath);
                // Swaps only the prefix and keeps the counter: the old prefix followed by
                // "00:01:05" becomes the new prefix followed by "00:01:05".
                var oldLabel=L.Text("MainForm.053",previous);if(oldElapsed.StartsWith(oldLabel,StringComparison.Ordinal))elapsed.Text=L.T("MainForm.053")+oldElapsed.Substring(oldLabel.Length);
                historyAction.Items.Clear();
                historyAction.Items.AddRange(GameProfile.Catalog(selectedGame,selectedSymptom).Select(x=>(object)x.Title).ToArray());
                historyAction.SelectedIndex=oldAction;
                // Plan titles and the summary are generated text, so they are rebuilt instead of
                // translated.
                if(current!=null)RefreshResults(false);
                historyReport.Text=ForTextBox(journal.Summary());historyState.SelectedIndex=oldState;historyOutcome.SelectedIndex=oldResult;
            } finally {updating=false;UpdateButtons();}
        }
        /// <summary>
        /// Walks the control tree and translates fixed UI text. Text boxes, the target label and
        /// the language combo are skipped. List boxes are left alone because their lines are
        /// regenerated.
        /// </summary>
        private void TranslateControls(Control control,string previous) {
            if(!(control is TextBox) && control!=targetLabel && control!=language) {
                if(control is ComboBox combo) {
                    // Replacing items can reset the selection, so the index is saved and put back.
                    var index=combo.SelectedIndex;
                    for(var i=0;i<combo.Items.Count;i++)combo.Items[i]=L.TranslateUiText((string)combo.Items[i],previous);
                    combo.SelectedIndex=index;
                }
                else if(!(control is ListBox)) control.Text=L.TranslateUiText(control.Text,previous);
            }
            foreach(Control child in control.Controls)TranslateControls(child,previous);
        }
        /// <summary>
        /// Caps the width of labels, check boxes and rows to the tab's client width minus the
        /// scrollbar, at least 300 pixels, so text wraps instead of needing horizontal scrolling.
        /// </summary>
        private static void FitFlow(FlowLayoutPanel flow, TabPage page) {
            Action resize=()=>{var width=Math.Max(300,page.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-35);
                foreach(Control child in flow.Controls){
                    if(child is Label || child is CheckBox || child is FlowLayoutPanel) child.MaximumSize=new Size(width,0);
                    // Labels inside rows get the same cap, so a long label in a row also wraps.
                    if(child is FlowLayoutPanel row) foreach(Control rowChild in row.Controls) if(rowChild is Label) rowChild.MaximumSize=new Size(width,0);
                }
            };
            page.SizeChanged+=delegate{resize();};resize();
        }
    }
}
