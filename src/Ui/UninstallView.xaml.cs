/*
 * Shows the remove page and runs the uninstall on a worker thread when Remove is pressed.
 * Remove_Click refuses to start while Revit is running, then sets busy, disables both buttons and
 * awaits Installer.Uninstall through Task.Run. The result goes into the shared context. Success
 * sets done, which turns Remove into a Close button that raises CloseRequested. Failure restores
 * the question so Remove can be pressed again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Dordenor.Setup.Ui;

/// <summary>
/// The page that removes the DORDENOR tab again, shown when the setup runs with /uninstall.
/// </summary>
public partial class UninstallView : UserControl {
  readonly SetupContext ctx;
  /// <summary>
  /// Blocks a second Remove click and Cancel while the uninstall task runs; finally clears it on
  /// every outcome.
  /// </summary>
  bool busy;
  /// <summary>
  /// Set only by ShowRemoved, and never cleared.
  /// </summary>
  bool done;

  public event EventHandler CloseRequested;
  public bool IsBusy => busy;

  internal UninstallView(SetupContext ctx) {
    this.ctx = ctx;
    InitializeComponent();
    VersionText.Text = "Version " + SetupPaths.Version;
  }

  async void Remove_Click(object sender, RoutedEventArgs e) {
    if (busy) return;
    if (done) { CloseRequested?.Invoke(this, EventArgs.Empty); return; }

    ErrorBox.Visibility = Visibility.Collapsed;

    // Checked before any work starts; the same check is also handed to Installer.Uninstall.
    if (ctx.RevitIsRunning()) {
      ctx.Log.Line("Remove refused: Revit is running.");
      ShowError(Program.CloseRevitRemove);
      return;
    }

    busy = true;
    RemoveButton.IsEnabled = false;
    CancelButton.IsEnabled = false;
    Question.Text = "Removing ...";

    try {
      bool scheduled = await Task.Run(() => Installer.Uninstall(ctx.Paths, ctx.Log, _ => { }, ctx.RevitIsRunning));
      ctx.SelfDeletePending = scheduled;
      ShowRemoved();
      ctx.Log.Line("Remove finished.");
    } catch (Exception ex) {
      ctx.Log.Line("ERROR during remove: " + ex);
      // Undoes the "Removing ..." text; with Years {2025, 2026} it reads "Remove the DORDENOR tab
      // from Revit 2025 and 2026?".
      Question.Text = "Remove the " + SetupPaths.ProductName + " tab from Revit " + string.Join(" and ", SetupPaths.Years) + "?";
      ShowError("Could not finish: " + ex.Message + " Press Remove to try again.");
      CancelButton.IsEnabled = true;
    } finally {
      busy = false;
      // Enabled after success as Close, and after failure as retry.
      RemoveButton.IsEnabled = true;
    }
  }

  void Cancel_Click(object sender, RoutedEventArgs e) {
    if (busy) return;
    CloseRequested?.Invoke(this, EventArgs.Empty);
  }

  void ShowRemoved() {
    done = true;
    Title.Text = "Removed";
    Question.Text = "The " + SetupPaths.ProductName + " tab is removed from Revit " + string.Join(" and ", SetupPaths.Years)
                  + ", and from Windows Settings > Apps.";
    SubText.Text = "Your Revit models were not touched. Your licence and your firm's Drafting " +
                   "Standard files are kept.";
    RemoveButton.Content = "Close";
    CancelButton.Visibility = Visibility.Collapsed;
  }

  void ShowError(string text) {
    ErrorText.Text = text;
    ErrorBox.Visibility = Visibility.Visible;
  }

  // Used by the headless harness to draw this page in each state.
  internal void ShowForRender(string state) {
    // An unknown state changes nothing, so the page stays as built, which is the confirm picture.
    switch (state) {
      case "revit-open":      ShowError(Program.CloseRevitRemove); break;
      case "error":           ShowError(@"Could not finish: Access to the path '%APPDATA%\Autodesk\Revit\Addins\2026\DordenorTab\DordenorTab.dll' is denied. Press Remove to try again."); break;
      case "removed":         ShowRemoved(); break;
    }
  }
}
