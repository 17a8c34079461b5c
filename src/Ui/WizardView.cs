/*
 * A WPF user control that runs a four-page setup wizard: Welcome, Choose, Install and Finished.
 * The constructor first works out which years are ready, meaning Revit is found and the payload
 * carries that year, and enables only those checkboxes. ShowPage swaps the visible page and styles
 * the breadcrumbs, then calls UpdateButtons, which derives Back, Next and Cancel from the page
 * plus the installing and installed flags. On the Install page, Next runs Installer.Install on a
 * worker thread and feeds its progress back through the Dispatcher, while the installing flag
 * blocks all navigation. ShowForRender puts the control into fixed states without running an
 * install.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Threading.Tasks;

namespace Dordenor.Setup.Ui {
    public partial class WizardView : UserControl {
        /// <summary>
        /// Prefix added to each completed-step line in the done list.
        /// </summary>
        private const string Tick = "✓  ";

        /// <summary>
        /// Raised by Next on the Finished page and by Cancel; the host does the closing.
        /// </summary>
        public event EventHandler? CloseRequested;
        /// <summary>
        /// True only while RunInstall awaits the worker, so a host can refuse to close mid-install.
        /// </summary>
        public bool IsBusy => installing;

        private readonly SetupContext ctx;
        /// <summary>
        /// Bound as DoneList's items source, so each added line appears in the list at once.
        /// </summary>
        private readonly ObservableCollection<string> doneLines = new();
        /// <summary>
        /// Indexed in step with SetupPaths.Years, so the two orders must match.
        /// </summary>
        private readonly CheckBox[] checks;
        private Page page = Page.Welcome;
        /// <summary>
        /// installed is never reset once true and switches the Install page to its finished form.
        /// </summary>
        private bool installing, installed;

        /// <summary>
        /// foundOverride, when given, replaces Revit detection with one entry per year in
        /// SetupPaths.Years.
        /// </summary>
        internal WizardView(SetupContext ctx, bool[]? foundOverride = null) {
            this.ctx = ctx;
            InitializeComponent();
            VersionText.Text = "Version " + SetupPaths.Version;
            DoneList.ItemsSource = doneLines;
            // Must be set before ShowPage, because UpdateButtons reads the boxes through
            // SelectedYears.
            checks = new[] { Check2025, Check2026 };
            DetectRevit(foundOverride);
            ShowPage(Page.Welcome);
        }

        /// <summary>
        /// Example: Revit 2026 is found but the payload lacks 2026, so that box is disabled and
        /// unchecked, its label is faint, and its note reads "not in this setup file".
        /// </summary>
        private void DetectRevit(bool[]? foundOverride) {
            var labels = new[] { Label2025, Label2026 };
            var notes = new[] { Note2025, Note2026 };
            int ready = 0, found = 0;
            for (int i = 0; i < SetupPaths.Years.Length; i++) {
                int year = SetupPaths.Years[i];
                bool revitFound = foundOverride != null ? foundOverride[i] : ctx.RevitFound(year);
                bool contains = Payload.Has(year), ok = revitFound && contains;
                if (revitFound) { found++; }
                if (ok) { ready++; }
                checks[i].IsEnabled = ok;
                checks[i].IsChecked = ok;
                labels[i].Foreground = ok ? (Brush)FindResource("InkBrush") : (Brush)FindResource("FaintBrush");
                // A missing Revit is reported ahead of a missing payload; a ready year gets an
                // empty note.
                notes[i].Text = !revitFound ? "  -  not found on this PC" : !contains ? "  -  not in this setup file" : "";
            }
            // With nothing ready, the message tells apart no Revit at all from Revit the file does
            // not carry; Next on Choose then stays disabled.
            if (ready == 0) {
                ChooseNoneText.Text = found == 0
                    ? "No Revit 2025 or Revit 2026 was found on this PC, so there is nothing to install."
                    : "This setup file does not carry the DORDENOR tab for the Revit versions on this PC.";
                ChooseNoneBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A box counts only if it is enabled and checked, so the list follows the order of Years.
        /// </summary>
        private List<int> SelectedYears() {
            var years = new List<int>();
            for (int i = 0; i < checks.Length; i++) {
                if (checks[i].IsEnabled && checks[i].IsChecked == true) {
                    years.Add(SetupPaths.Years[i]);
                }
            }
            return years;
        }

        /// <summary>
        /// This can run while InitializeComponent is still loading the checkboxes, before checks is
        /// assigned; the null test skips UpdateButtons then.
        /// </summary>
        private void Choice_Changed(object sender, RoutedEventArgs e) {
            if (checks != null) { UpdateButtons(); }
        }

        private void ShowPage(Page p) {
            page = p;
            PageWelcome.Visibility = p == Page.Welcome ? Visibility.Visible : Visibility.Collapsed;
            PageChoose.Visibility = p == Page.Choose ? Visibility.Visible : Visibility.Collapsed;
            PageInstall.Visibility = p == Page.Install ? Visibility.Visible : Visibility.Collapsed;
            PageFinished.Visibility = p == Page.Finished ? Visibility.Visible : Visibility.Collapsed;

            // Breadcrumbs are matched by the enum's numeric value. For example, on Install (2),
            // Step3 is teal and semibold, Step1 and Step2 are muted, and Step4 is faint.
            var crumbs = new[] { Step1, Step2, Step3, Step4 };
            for (int i = 0; i < crumbs.Length; i++) {
                bool here = i == (int)p;
                crumbs[i].FontWeight = here ? FontWeights.SemiBold : FontWeights.Normal;
                crumbs[i].Foreground = here
                    ? (Brush)FindResource("TealBrush")
                    : (i < (int)p ? (Brush)FindResource("MutedBrush") : (Brush)FindResource("FaintBrush"));
            }

            // Entering Install before any run refreshes the intro for the current selection and
            // clears leftover error, progress and lines; after success the result is kept.
            if (p == Page.Install && !installed && !installing) {
                InstallIntro.Text = "The DORDENOR tab will be added to " + Installer.YearsText(SelectedYears()) + ". Press Install to start.";
                HideError();
                Progress.Visibility = Visibility.Collapsed;
                DoneBox.Visibility = Visibility.Collapsed;
                doneLines.Clear();
            }
            UpdateButtons();
        }

        private void UpdateButtons() {
            switch (page) {
                case Page.Welcome:
                    Set(BackButton, false); Set(NextButton, true, true, "Next"); Set(CancelButton, true);
                    break;
                case Page.Choose:
                    Set(BackButton, true); Set(NextButton, true, SelectedYears().Count > 0, "Next"); Set(CancelButton, true);
                    break;
                case Page.Install:
                    // During a run all three buttons are disabled; after success Back and Cancel
                    // are hidden and Next is relabelled from Install to Next.
                    Set(BackButton, !installed, !installing); Set(NextButton, true, !installing, installed ? "Next" : "Install"); Set(CancelButton, !installed, !installing);
                    break;
                case Page.Finished:
                    Set(BackButton, false); Set(NextButton, true, true, "Close"); Set(CancelButton, false);
                    break;
            }
        }

        /// <summary>
        /// Hidden buttons are collapsed; a null text leaves the content unchanged.
        /// </summary>
        private static void Set(Button b, bool visible, bool enabled = true, string? text = null) {
            b.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            b.IsEnabled = enabled;
            if (text != null) { b.Content = text; }
        }

        /// <summary>
        /// Back only moves Choose to Welcome, or Install to Choose before success; anywhere else it
        /// does nothing.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) {
            if (installing) { return; }
            if (page == Page.Choose) { ShowPage(Page.Welcome); }
            else if (page == Page.Install && !installed) { ShowPage(Page.Choose); }
        }

        private async void Next_Click(object sender, RoutedEventArgs e) {
            // A second guard beside the disabled buttons, so a click can't start a second run.
            if (installing) { return; }
            switch (page) {
                case Page.Welcome:
                    ShowPage(Page.Choose); break;
                case Page.Choose:
                    // Rechecking the selection keeps the Install page from opening with no years.
                    if (SelectedYears().Count > 0) { ShowPage(Page.Install); } break;
                case Page.Install:
                    // Before success, Next starts the install, and after a failure it starts it
                    // again.
                    if (installed) { ShowPage(Page.Finished); } else { await RunInstall(); } break;
                case Page.Finished:
                    CloseRequested?.Invoke(this, EventArgs.Empty); break;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            if (installing) { return; }
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// If Revit is running, the install is refused before installing is set, so pressing
        /// Install again retries the check.
        /// </summary>
        private async Task RunInstall() {
            HideError();
            if (ctx.RevitIsRunning()) {
                ctx.Log.Line("Install refused: Revit is running.");
                ShowError(Program.CloseRevitInstall);
                return;
            }
            // The years are captured once, so the list given to Install stays fixed for the whole
            // run.
            var years = SelectedYears();
            installing = true;
            doneLines.Clear();
            Progress.Value = 0;
            Progress.Visibility = Visibility.Visible;
            DoneBox.Visibility = Visibility.Visible;
            InstallIntro.Text = "Installing the DORDENOR tab for " + Installer.YearsText(years) + " ...";
            // Called after installing is set, so the buttons are disabled for the run.
            UpdateButtons();
            try {
                // Install runs off the UI thread, and its line and fraction callbacks come back
                // through Dispatcher.Invoke because the list and progress bar belong to the UI
                // thread. ctx.RevitIsRunning is passed along for Installer to call during the run.
                await Task.Run(() => Installer.Install(ctx.Paths, years, ctx.Log,
                    line => Dispatcher.Invoke(() => AddDone(line)),
                    frac => Dispatcher.Invoke(() => Progress.Value = frac),
                    ctx.RevitIsRunning));
                installed = true;
                Progress.Value = 1;
                InstallIntro.Text = "Done. The DORDENOR tab is installed for " + Installer.YearsText(years) + ". Press Next.";
                ctx.Log.Line("Install finished.");
            } catch (Exception ex) {
                ctx.Log.Line("ERROR during install: " + ex);
                InstallIntro.Text = "The install stopped before the end.";
                ShowError("Could not finish: " + ex.Message + " Press Install to try again.");
            } finally {
                // Clearing the flag in finally re-enables the buttons after both success and
                // failure.
                installing = false;
                UpdateButtons();
            }
        }

        private void AddDone(string line) {
            doneLines.Add(Tick + line);
            // Scrolling to the end keeps the latest step visible.
            DoneScroll.ScrollToEnd();
        }

        private void ShowError(string text) {
            InstallErrorText.Text = text;
            InstallErrorBox.Visibility = Visibility.Visible;
        }

        private void HideError() {
            InstallErrorBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sets up named states with sample lines and errors without running Installer; an unknown
        /// state string changes nothing.
        /// </summary>
        internal void ShowForRender(string state) {
            switch (state) {
                case "welcome":
                    ShowPage(Page.Welcome);
                    break;
                case "choose":
                    ShowPage(Page.Choose);
                    break;
                case "install-ready":
                    ShowPage(Page.Install);
                    break;
                case "install-revit-open":
                    ShowPage(Page.Install);
                    ShowError(Program.CloseRevitInstall);
                    break;
                // Builds the lines Install would report: per year a copy line and an add-in line,
                // then the exe and entry lines. ShowPage comes last, so with installed already
                // true its reset is skipped and the lines stay.
                case "install-done": {
                    var years = SelectedYears();
                    installed = true;
                    doneLines.Clear();
                    foreach (int y in years) {
                        doneLines.Add(Tick + Installer.Msg.Copied(y, Payload.For(y).Count));
                        doneLines.Add(Tick + Installer.Msg.AddinWritten(y));
                    }
                    doneLines.Add(Tick + Installer.Msg.ExeSaved);
                    doneLines.Add(Tick + Installer.Msg.EntryAdded);
                    Progress.Value = 1;
                    Progress.Visibility = Visibility.Visible;
                    DoneBox.Visibility = Visibility.Visible;
                    InstallIntro.Text = "Done. The DORDENOR tab is installed for " + Installer.YearsText(years) + ". Press Next.";
                    ShowPage(Page.Install);
                    break;
                }
                // ShowPage comes first here, while installed is false, so its reset runs before
                // the sample lines are added; years[0] assumes at least one year is selected.
                case "install-error": {
                    ShowPage(Page.Install);
                    var years = SelectedYears();
                    doneLines.Add(Tick + Installer.Msg.Copied(years[0], Payload.For(years[0]).Count));
                    doneLines.Add(Tick + Installer.Msg.AddinWritten(years[0]));
                    Progress.Value = 0.4;
                    Progress.Visibility = Visibility.Visible;
                    DoneBox.Visibility = Visibility.Visible;
                    InstallIntro.Text = "The install stopped before the end.";
                    ShowError("Could not finish: Access to the path '%APPDATA%\\Autodesk\\Revit\\Addins\\2026\\DordenorTab\\DordenorTab.dll' is denied. Press Install to try again.");
                    break;
                }
                case "finished":
                    installed = true;
                    ShowPage(Page.Finished);
                    break;
            }
        }

        /// <summary>
        /// The order must match Step1 to Step4, because ShowPage compares pages by their numeric
        /// value.
        /// </summary>
        private enum Page {
            Welcome,
            Choose,
            Install,
            Finished
        }
    }
}
