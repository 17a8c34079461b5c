using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Dordenor.Setup.Ui;

/// <summary>
/// Draws every page once, to a PNG each, so the pages can be reviewed as pictures instead of
/// by launching the wizard and clicking through it.
/// </summary>
static class PageRenderer {
  // The wizard is drawn at 96 DPI; re-rendering at more gives readable pictures.
  const double Scale = 1.5;

  /// <summary>
  /// Each state after the first shown one gets a fresh view, because ShowRemoved and other states
  /// change text and buttons that later states cannot undo.
  /// </summary>
  public static int Run(SetupContext ctx, string outDir) {
    Directory.CreateDirectory(outDir);
    // RenderTargetBitmap and the views need a WPF Application for resources; one is made only when
    // the process has none.
    if (Application.Current == null) new Application();

    var wizard = new WizardView(ctx, null);
    Save(ctx, wizard, () => wizard.ShowForRender("welcome"),          outDir, "1-welcome.png");
    Save(ctx, wizard, () => wizard.ShowForRender("choose"),           outDir, "2-choose-revit.png");
    Save(ctx, wizard, () => wizard.ShowForRender("install-ready"),    outDir, "3a-install-ready.png");
    Save(ctx, wizard, () => wizard.ShowForRender("install-revit-open"), outDir, "3b-install-revit-open.png");

    var wizardDone = new WizardView(ctx, null);
    Save(ctx, wizardDone, () => wizardDone.ShowForRender("install-done"), outDir, "3c-install-done.png");
    Save(ctx, wizardDone, () => wizardDone.ShowForRender("finished"),     outDir, "4-finished.png");

    // The bool arrays follow the order of Years, so { false, true } means Revit 2025 was not found
    // and 2026 was.
    var oneMissing = new WizardView(ctx, new[] { false, true });
    Save(ctx, oneMissing, () => oneMissing.ShowForRender("choose"), outDir, "2b-choose-2025-not-found.png");
    var noneFound = new WizardView(ctx, new[] { false, false });
    Save(ctx, noneFound, () => noneFound.ShowForRender("choose"), outDir, "2c-choose-no-revit.png");

    var remove = new UninstallView(ctx);
    Save(ctx, remove, () => { },                             outDir, "5a-remove-confirm.png");
    var removeBlocked = new UninstallView(ctx);
    Save(ctx, removeBlocked, () => removeBlocked.ShowForRender("revit-open"), outDir, "5b-remove-revit-open.png");
    var removed = new UninstallView(ctx);
    Save(ctx, removed, () => removed.ShowForRender("removed"), outDir, "5c-removed.png");
    var removeError = new UninstallView(ctx);
    Save(ctx, removeError, () => removeError.ShowForRender("error"), outDir, "5d-remove-error.png");

    var wizardError = new WizardView(ctx, null);
    Save(ctx, wizardError, () => wizardError.ShowForRender("install-error"), outDir, "3d-install-error.png");

    return 0;
  }

  static void Save(SetupContext ctx, FrameworkElement el, Action setState, string dir, string name) {
    setState();
    // The new state only marks the parts inside the view as changed, so the layout is brought up
    // to date first; otherwise the measure below keeps the height of the page before.
    el.UpdateLayout();
    // Width is fixed at 560 in the views; a height left as Auto is measured against unlimited
    // space so the full page fits.
    el.Measure(new Size(el.Width, double.IsNaN(el.Height) ? double.PositiveInfinity : el.Height));
    var size = new Size(el.Width, double.IsNaN(el.Height) ? el.DesiredSize.Height : el.Height);
    el.Arrange(new Rect(size));
    el.UpdateLayout();
    DoEvents();   // let the text blocks settle before the picture is taken
    el.UpdateLayout();

    // At Scale 1.5 a 560-wide page becomes an 840-pixel-wide picture, and the DPI is raised by the
    // same factor so the page is drawn larger, not cropped.
    var bmp = new RenderTargetBitmap(
      (int)Math.Round(size.Width * Scale), (int)Math.Round(size.Height * Scale),
      96 * Scale, 96 * Scale, PixelFormats.Pbgra32);
    bmp.Render(el);

    var enc = new PngBitmapEncoder();
    enc.Frames.Add(BitmapFrame.Create(bmp));
    string path = Path.Combine(dir, name);
    using (var fs = File.Create(path)) enc.Save(fs);
    ctx.Log.Line("Page picture: " + path);
  }

  // Yield once so layout can run before we photograph the page — a picture taken
  // immediately can be a frame behind.
  static void DoEvents() {
    var frame = new DispatcherFrame();
    // Background priority runs after layout and render work, so pushing the frame until this
    // callback runs waits for that work to finish.
    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
      new Action(() => frame.Continue = false));
    Dispatcher.PushFrame(frame);
  }
}
