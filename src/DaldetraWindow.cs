/*
 * Hosts a web workspace in a borderless WinForms window built on WebView2. The constructor builds
 * a title bar, a hidden preview strip and a waiting panel. The Shown event then starts
 * InitializeView, which points the WebView2 loader at the process architecture's folder, creates
 * one shared environment and the main controller, and navigates to the workspace page.
 * ConfigureView's navigation and new-window handlers divert allowed links into a second preview
 * controller opened by OpenPreview, and the navigation counter discards stale async results.
 * Startup failures and browser crashes fall back to the waiting panel with retry, runtime install
 * and offline catalogue buttons; a user close only hides the window, and ShutDown is the real
 * exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class DaldetraWindow : Form
{
  /// <summary>
  /// Only its scheme, host and port (GetLeftPart Authority) and its root path decide which
  /// navigations stay in the main view; the current section is appended to it as a fragment.
  /// </summary>
  private readonly Uri workspace;
  private readonly Uri company;
  /// <summary>
  /// WebView2 user data folder under appData; its parent folder also receives desktop-startup.log.
  /// </summary>
  private readonly string browserProfile;
  private readonly string assetsRoot;
  private readonly Button catalogueButton;
  private readonly Panel webHost;
  private readonly Panel waiting;
  private readonly Panel browserStrip;
  private readonly Button sizeButton;
  private readonly Button restartButton;
  private readonly Button browserBack;
  private readonly Label loading;
  private readonly Label browserTitle;
  private readonly ToolTip tips = new System.Windows.Forms.ToolTip();
  internal static readonly Color Surface = Color.FromArgb(20, 19, 18);
  internal static readonly Color TitleSurface = Color.FromArgb(25, 23, 21);
  internal static readonly Color Gold = Color.FromArgb(218, 187, 128);
  /// <summary>
  /// Fragment section for the main view; Reveal stores it even before a view exists, so
  /// InitializeView navigates straight to it.
  /// </summary>
  private string page = "home";
  /// <summary>
  /// Starts true because the constructor sizes the form to the whole primary screen; while true,
  /// caption dragging and edge resizing are disabled.
  /// </summary>
  private bool fullscreen = true;
  private CoreWebView2Environment environment;
  private CoreWebView2Controller mainView;
  /// <summary>
  /// Created on first use by OpenPreview and then reused; ClosePreview only hides it, and it is
  /// released only by RecoverBrowser or ShutDown.
  /// </summary>
  private CoreWebView2Controller previewView;
  /// <summary>
  /// Address requested through ShowDownloads before mainView exists; InitializeView opens it once
  /// and clears it.
  /// </summary>
  private Uri pendingDownloads;
  private Rectangle restoreBounds;
  /// <summary>
  /// opening blocks a second InitializeView while one is awaiting, installing blocks a second
  /// install, exiting is set by ShutDown and rechecked after awaits, and preview selects which
  /// controller ResizeViews shows.
  /// </summary>
  private bool opening;
  private bool installing;
  private bool exiting;
  private bool preview;
  /// <summary>
  /// Generation counter: OpenPreview captures it, and ClosePreview, RecoverBrowser and any newer
  /// OpenPreview increment it, so an older OpenPreview resuming after its await sees a mismatch and
  /// stops.
  /// </summary>
  private int navigation;
  [DllImport("user32.dll")] private static extern bool ReleaseCapture();
  [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
  [DllImport("kernel32.dll")] private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
  [DllImport("kernel32.dll")] private static extern void GetSystemInfo(IntPtr info);
  /// <summary>
  /// Static, so the loader folder is set once per process even when InitializeView runs again after
  /// a failure.
  /// </summary>
  private static bool loaderConfigured;
  /// <summary>
  /// Returns the native subfolder name for the WebView2 loader, trying IsWow64Process2 first and
  /// falling back to GetSystemInfo when that export is missing, the call fails, or the machine is
  /// not one of the three listed.
  /// </summary>
  private static string LoaderArchitecture()
  {
    ushort machine, native;
    try
    {
      // IsWow64Process2 reports 0 for the process machine when the process is not a WOW64 process,
      // which includes an x64 process emulated on ARM64, so GetSystemInfo below answers instead. The
      // machine codes are the standard PE image values for ARM64, x64 and x86.
      if (IsWow64Process2(Process.GetCurrentProcess().Handle, out machine, out native))
      {
        if (machine == 0xaa64)
        {
          return "arm64";
        }
        if (machine == 0x8664)
        {
          return "x64";
        }
        if (machine == 0x014c)
        {
          return "x86";
        }
      }
    }
    catch (EntryPointNotFoundException)
    {
    }
    IntPtr info = Marshal.AllocHGlobal(64);
    try
    {
      GetSystemInfo(info);
      // Only the first 16-bit field of the filled structure is read: 12 maps to arm64, 9 to x64,
      // and any other value to x86.
      short architecture = Marshal.ReadInt16(info);
      return architecture == 12 ? "arm64" : architecture == 9 ? "x64" : "x86";
    }
    finally
    {
      Marshal.FreeHGlobal(info);
    }
  }

  /// <summary>
  /// Builds the whole control tree without any browser; the controllers are created later from
  /// Shown, because they are parented to webHost's window handle.
  /// </summary>
  public DaldetraWindow(string assets, string appData, Uri address, Uri service)
  {
    workspace = address;
    assetsRoot = assets;
    company = service;
    browserProfile = Path.Combine(appData, "WebView");
    // Must run before anything creates browserProfile, since MigrateStorage returns at once when
    // that folder exists.
    MigrateStorage(Path.Combine(appData, "Browser"), browserProfile);
    Text = "Daldetra Global";
    AccessibleName = Text;
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.Manual;
    BackColor = Surface;
    ForeColor = Color.FromArgb(242, 237, 226);
    Font = new Font("Segoe UI", 10f);
    AutoScaleMode = AutoScaleMode.Dpi;
    MinimumSize = new Size(540, 360);
    Icon = new Icon(Path.Combine(assets, "assets", "daldetra.ico"));
    KeyPreview = true;
    // Three rows: a 40-pixel title bar, the preview strip row held at height 0 until OpenPreview
    // sets it to 39, and the web area taking the rest.
    TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
    content.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
    content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    TableLayoutPanel titleBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty, BackColor = TitleSurface };
    titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    // One flexible caption column followed by three 48-pixel columns for the minimize, size and
    // close buttons.
    for (int i = 0; i < 3; i++)
    {
      titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
    }
    Label caption = new Label { Text = "Daldetra Global", Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(15, 0, 0, 0), ForeColor = Gold, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 9f) };
    caption.MouseDown += DragWindow;
    caption.DoubleClick += delegate { ToggleFullscreen(); };
    titleBar.Controls.Add(caption, 0, 0);
    titleBar.Controls.Add(CaptionButton("\uE921", "Minimize", delegate { WindowState = FormWindowState.Minimized; }), 1, 0);
    sizeButton = CaptionButton("\uE923", "Restore window (F11)", delegate { ToggleFullscreen(); });
    titleBar.Controls.Add(sizeButton, 2, 0);
    Button closeButton = CaptionButton("\uE8BB", "Close window", delegate { Close(); });
    closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(158, 42, 48);
    titleBar.Controls.Add(closeButton, 3, 0);
    content.Controls.Add(titleBar, 0, 0);
    browserStrip = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = TitleSurface };
    Button done = CaptionButton(null, "Back to app", delegate { ClosePreview(); });
    done.Dock = DockStyle.Left;
    done.Width = 111;
    browserBack = CaptionButton(null, "Back", delegate { if (previewView != null && previewView.CoreWebView2.CanGoBack) { previewView.CoreWebView2.GoBack(); } });
    browserBack.Dock = DockStyle.Left;
    browserBack.Width = 61;
    browserTitle = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(11, 0, 0, 0), ForeColor = Gold };
    // WinForms docks the last-added control first, so adding the fill title before the two
    // left-docked buttons puts Back to app at the far left, Back beside it, and the title in the
    // remaining space.
    browserStrip.Controls.Add(browserTitle);
    browserStrip.Controls.Add(browserBack);
    browserStrip.Controls.Add(done);
    browserStrip.Visible = false;
    // The row style is kept in Tag so OpenPreview and ClosePreview can change the strip's row
    // height directly.
    browserStrip.Tag = content.RowStyles[1];
    content.Controls.Add(browserStrip, 0, 1);
    webHost = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Margin = Padding.Empty };
    waiting = new Panel { Dock = DockStyle.Fill, BackColor = Surface };
    loading = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Gold, Text = "Opening Daldetra Global…", Font = new Font("Segoe UI Semibold", 16f), Padding = new Padding(24, 24, 24, 12) };
    restartButton = new Button { Dock = DockStyle.Bottom, Height = 49, Text = "Try again", FlatStyle = FlatStyle.Flat, BackColor = TitleSurface, ForeColor = Gold, Visible = false };
    restartButton.FlatAppearance.BorderSize = 0;
    restartButton.Click += RetryLoading;
    catalogueButton = new Button { Dock = DockStyle.Bottom, Height = 45, Text = RecoveryText.Labels[0], FlatStyle = FlatStyle.Flat, BackColor = TitleSurface, ForeColor = Gold, Visible = false };
    // The offline catalogue is modal, disposed when closed, and needs only assetsRoot, so it works
    // while no browser exists.
    catalogueButton.Click += delegate
    {
      using (OfflineCatalogue catalogue = new OfflineCatalogue(assetsRoot))
      {
        catalogue.ShowDialog(this);
      }
    };
    // By the same docking order the restart button sits at the very bottom, the catalogue button
    // above it, and the message fills the rest.
    waiting.Controls.Add(loading);
    waiting.Controls.Add(catalogueButton);
    waiting.Controls.Add(restartButton);
    webHost.Controls.Add(waiting);
    // The form's Resize alone is not enough, because webHost also changes size when the strip row
    // opens or collapses.
    webHost.Resize += delegate { ResizeViews(); };
    content.Controls.Add(webHost, 0, 2);
    Controls.Add(content);
    // restoreBounds starts as a centred window on the work area, while the form itself opens
    // covering the whole primary screen.
    restoreBounds = CenteredWindow(Screen.PrimaryScreen.WorkingArea);
    Bounds = Screen.PrimaryScreen.Bounds;
    // Each controller is told when the host form moves, through NotifyParentWindowPositionChanged.
    LocationChanged += delegate
    {
      if (mainView != null)
      {
        mainView.NotifyParentWindowPositionChanged();
      }
      if (previewView != null)
      {
        previewView.NotifyParentWindowPositionChanged();
      }
    };
    Resize += delegate { ResizeViews(); };
    Shown += async delegate { await InitializeView(); };
    // A user close only hides the window, and ResizeViews then marks both controllers invisible;
    // other close reasons, or any close after ShutDown sets exiting, proceed.
    FormClosing += delegate(object sender, FormClosingEventArgs args)
    {
      if (!exiting && args.CloseReason == CloseReason.UserClosing)
      {
        args.Cancel = true;
        Hide();
        ResizeViews();
      }
    };
  }

  protected override CreateParams CreateParams { get { CreateParams parameters = base.CreateParams; parameters.Style |= 0x000a0000; return parameters; } }
  /// <summary>
  /// Returns a rectangle 90 percent of the area each way, capped at 1310 by 900 and centred; for a
  /// 1920 by 1040 work area, width is min(1310, 1728) = 1310, height min(900, 936) = 900, offset
  /// (305, 70) from the area's corner.
  /// </summary>
  private static Rectangle CenteredWindow(Rectangle area)
  {
    int width = Math.Min(1310, area.Width * 9 / 10);
    int height = Math.Min(900, area.Height * 9 / 10);
    return new Rectangle(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
  }
  /// <summary>
  /// With a glyph the button shows that character in the Segoe MDL2 Assets icon font; with a null
  /// glyph, as in the preview strip, it shows the accessible text in Segoe UI. The same text is the
  /// accessible name, description and tooltip.
  /// </summary>
  private Button CaptionButton(string glyph, string accessible, Action action)
  {
    Button button = new Button { AccessibleName = accessible, AccessibleDescription = accessible, Text = glyph ?? accessible, Dock = DockStyle.Fill, Margin = Padding.Empty, FlatStyle = FlatStyle.Flat, BackColor = TitleSurface, ForeColor = Color.FromArgb(241, 235, 222), Font = new Font(glyph == null ? "Segoe UI" : "Segoe MDL2 Assets", glyph == null ? 9f : 10f) };
    button.FlatAppearance.BorderSize = 0;
    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(57, 49, 39);
    button.Click += delegate { action(); };
    tips.SetToolTip(button, accessible);
    return button;
  }
  /// <summary>
  /// Switches between covering the current screen and windowed bounds. Leaving fullscreen reuses
  /// restoreBounds only while they overlap this screen's work area, otherwise it uses a fresh
  /// centred rectangle.
  /// </summary>
  private void ToggleFullscreen()
  {
    if (WindowState == FormWindowState.Minimized)
    {
      WindowState = FormWindowState.Normal;
    }
    Screen screen = Screen.FromHandle(Handle);
    if (fullscreen)
    {
      fullscreen = false;
      Bounds = screen.WorkingArea.IntersectsWith(restoreBounds) ? restoreBounds : CenteredWindow(screen.WorkingArea);
    }
    else
    {
      // Saved before expanding so the next toggle returns to the same windowed position.
      restoreBounds = Bounds;
      fullscreen = true;
      Bounds = screen.Bounds;
    }
    // Glyph and label name the action the button performs next, so fullscreen shows the restore
    // choice.
    sizeButton.Text = fullscreen ? "\uE923" : "\uE922";
    sizeButton.AccessibleName = fullscreen ? "Restore window (F11)" : "Full screen (F11)";
    tips.SetToolTip(sizeButton, sizeButton.AccessibleName);
    ResizeViews();
  }
  /// <summary>
  /// Hands a single left-button press on the caption to Windows by releasing capture and sending
  /// the form's handle a message. It ignores fullscreen, other buttons and the second press of a
  /// double click, leaving DoubleClick free to toggle fullscreen.
  /// </summary>
  private void DragWindow(object sender, MouseEventArgs e)
  {
    if (!fullscreen && e.Button == MouseButtons.Left && e.Clicks == 1)
    {
      ReleaseCapture();
      SendMessage(Handle, 0x00a1, new IntPtr(2), IntPtr.Zero);
    }
  }
  /// <summary>
  /// Gives the borderless form resize borders. After default processing, a client result within 7
  /// pixels of an edge is replaced by an edge or corner code, with top, then bottom, then the sides
  /// checked. This applies only to a normal window that is not fullscreen.
  /// </summary>
  protected override void WndProc(ref Message message)
  {
    base.WndProc(ref message);
    const int hitTest = 0x0084;
    const int client = 1;
    if (message.Msg != hitTest || fullscreen || WindowState != FormWindowState.Normal || message.Result != new IntPtr(client))
    {
      return;
    }
    // LParam packs the screen point as two signed 16-bit values; the casts keep negative
    // coordinates on monitors left of or above the primary one. For 0xFFF60032, x is 50 and y is
    // -10.
    long position = message.LParam.ToInt64();
    short x = unchecked((short)(position & 0xffff));
    short y = unchecked((short)((position >> 16) & 0xffff));
    Point point = PointToClient(new Point(x, y));
    bool left = point.X < 7;
    bool right = point.X > ClientSize.Width - 7;
    bool top = point.Y < 7;
    bool bottom = point.Y > ClientSize.Height - 7;
    // With an 800 by 600 client, (3, 2) is top and left and gets 13; (400, 596) is bottom only and
    // gets 15; (400, 300) stays client.
    int result = top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : client;
    message.Result = new IntPtr(result);
  }
  /// <summary>
  /// Covers F11 while the form has focus; while a browser view has focus, the controller's
  /// AcceleratorKeyPressed handler does the same.
  /// </summary>
  protected override bool ProcessCmdKey(ref Message message, Keys keyData)
  {
    if (keyData == Keys.F11)
    {
      ToggleFullscreen();
      return true;
    }
    return base.ProcessCmdKey(ref message, keyData);
  }
  /// <summary>
  /// With a section, any preview closes and the main view's fragment is set by script. The section
  /// is JSON-serialized so quotes stay inside the string literal, and it is remembered for
  /// InitializeView. The window is then shown, restored, refit to its screen if fullscreen, and
  /// activated.
  /// </summary>
  public void Reveal(string section)
  {
    if (!String.IsNullOrEmpty(section))
    {
      if (mainView != null)
      {
        ClosePreview();
        mainView.CoreWebView2.ExecuteScriptAsync("location.hash = " + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("#" + section));
      }
      page = section;
    }
    if (!Visible) { Show(); }
    if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
    if (fullscreen) { Bounds = Screen.FromHandle(Handle).Bounds; }
    ResizeViews();
    Activate();
  }
  /// <summary>
  /// Gives both controllers the whole web area, at least 1 by 1, and shows only one: the preview
  /// while preview is true, otherwise the main view, and neither while the form is hidden or
  /// minimized.
  /// </summary>
  private void ResizeViews()
  {
    Rectangle bounds = new Rectangle(0, 0, Math.Max(1, webHost.ClientSize.Width), Math.Max(1, webHost.ClientSize.Height));
    bool visible = Visible && WindowState != FormWindowState.Minimized;
    if (mainView != null) { mainView.Bounds = bounds; mainView.IsVisible = visible && !preview; }
    if (previewView != null) { previewView.Bounds = bounds; previewView.IsVisible = visible && preview; }
  }
  /// <summary>
  /// Creates the environment and main controller step by step, recording each step's name for the
  /// error screen. The controller stays in candidate until configured and navigated, so finally
  /// closes it if a step throws or exiting interrupts. Only on success are environment and mainView
  /// set and a deferred downloads request opened.
  /// </summary>
  private async Task InitializeView()
  {
    if (mainView != null || opening || exiting) { return; }
    opening = true;
    waiting.Show();
    loading.Text = "Opening Daldetra Global…";
    restartButton.Visible = false;
    catalogueButton.Visible = false;
    CoreWebView2Controller candidate = null;
    string step = "Microsoft WebView2 Runtime";
    try
    {
      if (!loaderConfigured)
      {
        // The loader folder has to be set before any other environment call, including the version
        // check below.
        CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(assetsRoot, "native", LoaderArchitecture()));
        loaderConfigured = true;
      }
      // An empty version string means no runtime is installed, so the install prompt replaces the
      // creation attempt.
      if (String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
      {
        ShowRuntimeInstallation();
        return;
      }
      step = "browser profile";
      Directory.CreateDirectory(browserProfile);
      CoreWebView2Environment current = await CoreWebView2Environment.CreateAsync(null, browserProfile);
      // Each await can resume after ShutDown, so exiting is checked before the result is used.
      if (exiting) { return; }
      step = "embedded browser";
      candidate = await current.CreateCoreWebView2ControllerAsync(webHost.Handle);
      if (exiting) { return; }
      ConfigureView(candidate, true);
      candidate.Bounds = new Rectangle(Point.Empty, webHost.ClientSize);
      candidate.IsVisible = Visible && WindowState != FormWindowState.Minimized;
      step = "home page";
      candidate.CoreWebView2.Navigate(new Uri(workspace, "#" + page).AbsoluteUri);
      environment = current;
      mainView = candidate;
      // Clearing candidate hands ownership to mainView, so finally leaves it open.
      candidate = null;
      waiting.Hide();
      if (pendingDownloads != null)
      {
        Uri destination = pendingDownloads;
        pendingDownloads = null;
        OpenPreview(destination);
      }
    }
    catch (WebView2RuntimeNotFoundException)
    {
      if (!exiting) { ShowRuntimeInstallation(); }
    }
    catch (Exception error)
    {
      if (!exiting) { ShowStartupError(step, error); }
    }
    finally
    {
      CloseController(candidate);
      opening = false;
    }
  }
  /// <summary>
  /// Accepts null for use in finally blocks and ignores InvalidOperationException and COMException
  /// from Close.
  /// </summary>
  private static void CloseController(CoreWebView2Controller controller)
  {
    if (controller == null)
    {
      return;
    }
    try { controller.Close(); } catch (InvalidOperationException) { } catch (System.Runtime.InteropServices.COMException) { }
  }
  /// <summary>
  /// Shows the innermost exception's HRESULT as eight hex digits with the failing step. Clearing
  /// Tag makes Try again rerun InitializeView. Log write failures from IO or permissions are
  /// ignored, leaving the error screen in place.
  /// </summary>
  private void ShowStartupError(string step, Exception error)
  {
    Exception exception = error.GetBaseException();
    waiting.Show();
    loading.Text = RecoveryText.Labels[2] + Environment.NewLine + step + " (0x" + exception.HResult.ToString("X8") + ")";
    restartButton.Text = RecoveryText.Labels[1];
    restartButton.Tag = null;
    restartButton.Visible = catalogueButton.Visible = true;
    try { System.IO.File.AppendAllText(Path.Combine(Path.GetDirectoryName(browserProfile), "desktop-startup.log"), DateTime.UtcNow.ToString("s") + "Z  " + step + "  " + exception.GetType().Name + "  0x" + exception.HResult.ToString("X8") + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Runs on the UI thread after a browser or renderer process exits. A report from a controller
  /// that is no longer current is ignored, so repeated reports do nothing. Otherwise it cancels
  /// in-flight previews, drops both controllers and the environment for InitializeView to rebuild,
  /// closes the strip and shows the retry screen.
  /// </summary>
  private void RecoverBrowser(CoreWebView2Controller failed)
  {
    if (exiting || (mainView != failed && previewView != failed)) { return; }
    navigation++;
    CoreWebView2Controller oldMain = mainView;
    CoreWebView2Controller oldPreview = previewView;
    mainView = previewView = null;
    // A null environment also makes any later OpenPreview return at once.
    environment = null;
    CloseController(oldMain);
    CloseController(oldPreview);
    ClosePreview();
    ShowStartupError("embedded browser", new InvalidOperationException("Browser process exited."));
  }
  /// <summary>
  /// Tagging the restart button with runtime makes RetryLoading download and run the installer
  /// instead of retrying startup.
  /// </summary>
  private void ShowRuntimeInstallation()
  {
    loading.Text = RecoveryText.Labels[3];
    restartButton.Text = RecoveryText.Labels[4];
    restartButton.Tag = "runtime";
    waiting.Show();
    restartButton.Visible = catalogueButton.Visible = true;
  }
  /// <summary>
  /// Without the runtime tag this just retries InitializeView. Otherwise it downloads the WebView2
  /// installer to a unique temp file and runs it only after MicrosoftSignature.IsValid accepts it.
  /// It waits for exit on a pool thread, then retries startup, keeping the button disabled
  /// meanwhile and deleting the file afterwards.
  /// </summary>
  private async void RetryLoading(object sender, EventArgs args)
  {
    if (installing) { return; }
    if (!Object.Equals(restartButton.Tag, "runtime"))
    {
      await InitializeView();
      return;
    }
    installing = true;
    restartButton.Enabled = false;
    loading.Text = "Installing Microsoft WebView2 Runtime…";
    string installer = Path.Combine(Path.GetTempPath(), "Daldetra-WebView2-" + Guid.NewGuid().ToString("N") + ".exe");
    try
    {
      using (WebClient client = new WebClient())
      {
        await client.DownloadFileTaskAsync(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"), installer);
      }
      // A failed check throws, so the catch shows the install error and finally deletes the file
      // without running it.
      if (!MicrosoftSignature.IsValid(installer)) { throw new InvalidDataException(); }
      if (exiting) { return; }
      using (Process process = Process.Start(new ProcessStartInfo(installer, "/silent /install") { UseShellExecute = true }))
      {
        // Process.Start returns null when no new process was started, which counts as a failed
        // install.
        if (process == null)
        {
          throw new InvalidOperationException();
        }
        await Task.Factory.StartNew(delegate { process.WaitForExit(); });
      }
      await InitializeView();
    }
    catch (Exception)
    {
      loading.Text = "WebView2 Runtime could not be installed. Check your connection and try again.";
    }
    finally
    {
      installing = false;
      restartButton.Enabled = true;
      try { System.IO.File.Delete(installer); } catch (IOException) { }
    }
  }
  /// <summary>
  /// app is true for the main view and false for the preview. Only the main view takes web
  /// messages, and only the preview tracks history for Back. Allowed links reach OpenPreview
  /// through BeginInvoke, so the preview opens after the browser event returns.
  /// </summary>
  private void ConfigureView(CoreWebView2Controller controller, bool app)
  {
    // These two exception types from setting the background are ignored so configuration
    // continues.
    try { controller.DefaultBackgroundColor = Surface; } catch (NotImplementedException) { } catch (NotSupportedException) { }
    CoreWebView2 engine = controller.CoreWebView2;
    engine.Settings.AreDevToolsEnabled = false;
    engine.Settings.AreDefaultContextMenusEnabled = false;
    engine.Settings.AreHostObjectsAllowed = false;
    engine.Settings.IsStatusBarEnabled = false;
    engine.Settings.IsWebMessageEnabled = app;
    // Only browser or renderer exits start recovery, marshalled to the UI thread and skipped once
    // exiting or without a window handle.
    engine.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
      if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
      {
        if (!exiting && IsHandleCreated)
        {
          BeginInvoke((MethodInvoker)delegate { RecoverBrowser(controller); });
        }
      }
    };
    // Checked in order: unparsable addresses are cancelled, about:blank passes, the main view may
    // load only the workspace root with no query, and the preview any PreviewAllowed address.
    // Everything else is cancelled, and allowed main-view links reopen in the preview; workspace
    // /#contact loads, /assets/brochures/fr.pdf opens in the preview.
    engine.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
      Uri target;
      if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)) { e.Cancel = true; return; }
      if (target.AbsoluteUri == "about:blank") { return; }
      if (app && target.GetLeftPart(UriPartial.Authority) == workspace.GetLeftPart(UriPartial.Authority) && target.AbsolutePath == "/" && target.Query.Length == 0) { return; }
      if (!app && PreviewAllowed(target)) { return; }
      e.Cancel = true;
      if (app && PreviewAllowed(target)) { BeginInvoke((MethodInvoker)delegate { OpenPreview(target); }); }
    };
    // Every request is marked handled so no popup window appears; allowed targets open in the
    // preview and the rest are dropped.
    engine.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
      Uri target;
      e.Handled = true;
      if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) && PreviewAllowed(target)) { BeginInvoke((MethodInvoker)delegate { OpenPreview(target); }); }
    };
    if (app) { engine.WebMessageReceived += AppMessage; }
    else { engine.HistoryChanged += delegate { browserBack.Enabled = engine.CanGoBack; }; }
    controller.AcceleratorKeyPressed += delegate(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
    {
      // The browser consumes keys before the form sees them, so F11 is handled here, and key
      // repeats are ignored so holding the key toggles only once.
      if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown || e.VirtualKey != (uint)Keys.F11) { return; }
      e.Handled = true;
      if (e.PhysicalKeyStatus.WasKeyDown == 0) { BeginInvoke((MethodInvoker)ToggleFullscreen); }
    };
  }
  private bool PreviewAllowed(Uri address)
  {
    if (address.GetLeftPart(UriPartial.Authority) == workspace.GetLeftPart(UriPartial.Authority) && Regex.IsMatch(address.AbsolutePath, @"^/assets/brochures/(en|zh|ar|es|fr|pt)\.pdf$")) { return true; }
    if (address.Scheme != Uri.UriSchemeHttps || !address.IsDefaultPort || address.UserInfo.Length > 0) { return false; }
    return address.Host.Equals(company.Host, StringComparison.OrdinalIgnoreCase) || address.Host.Equals("www." + company.Host, StringComparison.OrdinalIgnoreCase) || address.Host == "wa.me" || address.Host == "api.whatsapp.com" || address.Host == "web.whatsapp.com" || address.Host == "www.whatsapp.com" || address.Host == "whatsapp.com";
  }
  /// <summary>
  /// Accepts only messages from the workspace origin's root page. A copy: message with 1 to 11995
  /// characters after the prefix goes to the clipboard, ignoring clipboard errors. An open: message
  /// with an absolute allowed address opens the preview. Anything else, including non-string
  /// messages, is ignored.
  /// </summary>
  private void AppMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
  {
    Uri origin;
    Uri destination;
    if (!Uri.TryCreate(args.Source, UriKind.Absolute, out origin) || origin.AbsolutePath != "/" || origin.GetLeftPart(UriPartial.Authority) != workspace.GetLeftPart(UriPartial.Authority)) { return; }
    string message;
    try { message = args.TryGetWebMessageAsString(); }
    catch (ArgumentException) { return; }
    if (message.StartsWith("copy:", StringComparison.Ordinal) && message.Length > 5 && message.Length <= 12000)
    {
      try { Clipboard.SetText(message.Substring(5)); } catch (System.Runtime.InteropServices.ExternalException) { }
      return;
    }
    if (message.StartsWith("open:", StringComparison.Ordinal) && message.Length <= 12000 && Uri.TryCreate(message.Substring(5), UriKind.Absolute, out destination) && PreviewAllowed(destination))
    {
      BeginInvoke((MethodInvoker)delegate { OpenPreview(destination); });
    }
  }
  /// <summary>
  /// Before the main view exists the address is stored for InitializeView, and a later call
  /// replaces an earlier one.
  /// </summary>
  public void ShowDownloads(Uri destination)
  {
    if (mainView == null) { pendingDownloads = destination; return; }
    OpenPreview(destination);
  }
  /// <summary>
  /// Shows the strip at once, creates the preview controller on first use, then navigates. If
  /// ClosePreview, recovery or a newer request bumps navigation during the await, this call stops,
  /// and finally closes a controller that was never handed to previewView.
  /// </summary>
  private async void OpenPreview(Uri destination)
  {
    if (environment == null || exiting || !PreviewAllowed(destination)) { return; }
    int request = ++navigation;
    preview = true;
    ((RowStyle)browserStrip.Tag).Height = 39f;
    browserStrip.Visible = true;
    // Workspace-host pages get the catalogue title; other pages show their bare host.
    browserTitle.Text = destination.Host == workspace.Host ? "Daldetra catalogue" : destination.Host;
    waiting.Visible = previewView == null;
    loading.Text = "Opening page…";
    restartButton.Visible = false;
    ResizeViews();
    CoreWebView2Controller pending = null;
    try
    {
      if (previewView == null)
      {
        pending = await environment.CreateCoreWebView2ControllerAsync(webHost.Handle);
        if (exiting || request != navigation) { return; }
        ConfigureView(pending, false);
        previewView = pending;
        pending = null;
      }
      if (request != navigation || exiting) { return; }
      waiting.Hide();
      previewView.CoreWebView2.Navigate(destination.AbsoluteUri);
      ResizeViews();
    }
    catch (Exception)
    {
      if (request == navigation && !exiting)
      {
        waiting.Show();
        loading.Text = "This page could not open. Go back to the app and try again.";
      }
    }
    finally
    {
      CloseController(pending);
    }
  }
  /// <summary>
  /// Collapses the strip, switches back to the main view and bumps navigation so a pending
  /// OpenPreview gives up; the preview controller stays for reuse. The waiting panel remains when
  /// there is no main view, keeping an error screen visible.
  /// </summary>
  private void ClosePreview()
  {
    if (!preview) { return; }
    navigation++;
    preview = false;
    browserStrip.Visible = false;
    ((RowStyle)browserStrip.Tag).Height = 0f;
    if (mainView != null) { waiting.Hide(); }
    ResizeViews();
  }
  /// <summary>
  /// exiting is set first so the FormClosing handler lets Close proceed and pending async work
  /// stops at its next check; controllers close before the form, icon and tooltip are disposed.
  /// </summary>
  public void ShutDown()
  {
    exiting = true;
    if (previewView != null) { previewView.Close(); previewView = null; }
    if (mainView != null) { mainView.Close(); mainView = null; }
    Close();
    if (Icon != null) { Icon.Dispose(); }
    tips.Dispose();
    Dispose();
  }
  /// <summary>
  /// Copies an old profile's Local Storage leveldb files into the new profile layout, only when the
  /// new profile is absent and the old store has CURRENT. Files go into a uniquely named sibling
  /// folder that is moved into place whole. IO and permission failures delete that folder and are
  /// otherwise ignored.
  /// </summary>
  private static void MigrateStorage(string oldProfile, string newProfile)
  {
    string oldStorage = Path.Combine(oldProfile, "Default", "Local Storage", "leveldb");
    string newStorage = Path.Combine(newProfile, "EBWebView", "Default", "Local Storage", "leveldb");
    if (Directory.Exists(newProfile) || !File.Exists(Path.Combine(oldStorage, "CURRENT"))) { return; }
    string temporary = Path.Combine(Path.GetDirectoryName(newProfile), ".profile-" + Guid.NewGuid().ToString("N"));
    try
    {
      // A reparse point on the store folder ends the migration, and one on any copied file aborts
      // it through the IOException path.
      if ((File.GetAttributes(oldStorage) & FileAttributes.ReparsePoint) != 0) { return; }
      // Opening LOCK without sharing fails while another process holds it, aborting through the
      // IOException catch; the handle stays open for the whole copy.
      using (File.Open(Path.Combine(oldStorage, "LOCK"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
      {
        Directory.CreateDirectory(temporary);
        foreach (string source in Directory.EnumerateFiles(oldStorage))
        {
          string name = Path.GetFileName(source);
          // Only CURRENT, MANIFEST-n and numbered .log, .ldb or .sst files are copied; LOCK, LOG
          // and anything else stays behind.
          if (name == "CURRENT" || Regex.IsMatch(name, @"^(MANIFEST-\d+|\d+\.(log|ldb|sst))$"))
          {
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) { throw new IOException(); }
            File.Copy(source, Path.Combine(temporary, name));
          }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(newStorage));
        // Directory.Move fails if the target exists, and that IOException removes the temporary
        // copy.
        Directory.Move(temporary, newStorage);
      }
    }
    catch (IOException)
    {
      if (Directory.Exists(temporary)) { try { Directory.Delete(temporary, true); } catch (IOException) { } }
    }
    catch (UnauthorizedAccessException)
    {
      if (Directory.Exists(temporary)) { try { Directory.Delete(temporary, true); } catch (IOException) { } }
    }
  }
}
