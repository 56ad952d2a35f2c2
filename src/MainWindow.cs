/*
 * Runs the launcher's single main window. On Loaded, Boot tries to resume a saved session and then
 * shows either the sign-in area or the main area. Navigate puts one page at a time into PageHost
 * and keeps a back stack of key and show-delegate pairs. On every move it clears the per-page
 * updaters and hooks, so only the visible page reacts to download and social events. Store data is
 * cached in games and storeOrder, and owned slugs in owned. While signed in, two dispatcher timers
 * poll friends, invites and presence; a deep link that arrives before sign-in waits in pendingLink
 * until EnterMain replays it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace PelreVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by SetAuthMode; OnAuthSubmit reads it to choose between the register checks and
    /// call and the login checks and call.
    /// </summary>
    private bool registerMode;
    private bool libInstalledOnly;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Stopped by Navigate and Logout, so its ticks end once the page that started it is left.
    /// </summary>
    private DispatcherTimer? heroTimer;
    private const double CardW = 288;
    /// <summary>
    /// Holds a deep link until the main area is visible; EnterMain takes it, clears it and handles
    /// it once.
    /// </summary>
    private string? pendingLink;
    /// <summary>
    /// When true, ShowAuth does not move keyboard focus into the form.
    /// </summary>
    private readonly bool testMode;
    /// <summary>
    /// Installed by the current page and reset to null by Navigate, so download events never reach
    /// a page that is gone.
    /// </summary>
    private Action<DownloadJob>? pageDownloadHook;
    private Action? pageSocialHook;
    /// <summary>
    /// Last successful friends response; null before the first refresh and after logout.
    /// </summary>
    private JsonObject? friendsData;
    /// <summary>
    /// Keeps timer ticks and direct calls from running two RefreshSocial requests at the same time;
    /// the finally block always clears it.
    /// </summary>
    private bool socialBusy;

    /// <summary>
    /// Called once from SourceInitialized, the first point at which the window has a native handle.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private readonly Api api = new();
    private readonly DownloadManager downloadManager = new();
    /// <summary>
    /// Keeps the server's list order for the store, while games below is the slug lookup that list
    /// and detail fetches share.
    /// </summary>
    private readonly List<Game> storeOrder = new();
    /// <summary>
    /// Slug lookups ignore case, so two slugs that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Game> games = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Refilled as a whole by LoadStore from the library response; Logout empties it.
    /// </summary>
    private readonly HashSet<string> owned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a slug to its launched process; UpdateRunningState shows the first entry whose process
    /// has not exited.
    /// </summary>
    private readonly Dictionary<string, Process> running = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Callbacks registered by the visible page, such as a sidebar's UpdateProgress; Navigate
    /// clears them on each page change.
    /// </summary>
    private readonly List<Action> pageUpdaters = new();
    /// <summary>
    /// Key of the visible page, such as "store" or "game:" plus a slug; async page builders compare
    /// it after each await and drop stale results.
    /// </summary>
    private string currentKey = "";
    private Func<Task>? currentShow;
    /// <summary>
    /// Back stack of earlier pages; each entry stores its show delegate, so going back rebuilds the
    /// page instead of restoring controls.
    /// </summary>
    private readonly Stack<(string key, Func<Task> show)> history = new();
    private JsonArray invitesData = new();
    /// <summary>
    /// Ticks call RefreshSocial; the timer runs only between EnterMain and Logout.
    /// </summary>
    private readonly DispatcherTimer friendTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer presenceTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Completed in Boot's finally block whether the resume succeeded, fell back to sign-in or
    /// threw.
    /// </summary>
    private readonly TaskCompletionSource bootDone = new();
    /// <summary>
    /// Download address from the last launcher check; OnUpdateLauncher does nothing while it is
    /// null.
    /// </summary>
    private string? updateUrl;

    private static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Only builds and wires the window; no network call happens until Loaded runs Boot.
    /// </summary>
    public MainWindow(string? link, bool testMode)
    {
        this.testMode = testMode;
        pendingLink = link;
        InitializeComponent();
        Title = "PelreVio";
        Width = 1180;
        Height = 700;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.FindBrush("Bg");
        Root.Background = Ui.FindBrush("Bg");
        // The top 46 pixels act as a draggable caption, and a 6-pixel edge resizes the borderless
        // window.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 46, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0) });
        // Başlık şeridine giren düğmeler sürüklemeye değil tıklamaya gitsin.
        foreach (var el in new[] { (UIElement)MaxBtn.Parent, BackBtn, SearchBox, NavStore })
            WindowChrome.SetIsHitTestVisibleInChrome(el, true);
        // Runs here and not in the constructor because the window handle exists only after
        // SourceInitialized.
        SourceInitialized += (_, _) =>
        {
            int dark = 1; // koyu pencere çerçevesi
            DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref dark, sizeof(int));
        };
        BootSpin.Content = Ui.Spinner(36);
        AuthBtnSpin.Content = Ui.Spinner(20, "Text");
        BackBtn.Visibility = Visibility.Collapsed;
        // Download events are wired once for the window's lifetime; page-specific reactions go
        // through pageUpdaters and pageDownloadHook.
        downloadManager.Changed += OnDownloadChanged;
        downloadManager.Completed += OnDownloadCompleted;
        downloadManager.Failed += j => Toast(j.Game.Title + " indirilemedi", j.Error ?? "", "error");
        // The returned tasks are discarded; RefreshSocial catches its own errors, so a failed poll
        // does not surface.
        friendTimer.Tick += (_, _) => _ = RefreshSocial();
        presenceTimer.Tick += (_, _) => _ = SendPresence();
        // Boot waits for Loaded so the named controls and overlays exist before any area is shown.
        Loaded += async (_, _) => await Boot();
    }

    // ---------------- Açılış ----------------
    private async Task Boot()
    {
        try
        {
            // A false result means no usable saved session; an exception is shown as an error on
            // the sign-in form.
            if (await api.Resume()) await EnterMain();
            else ShowAuth();
        }
        catch (Exception ex)
        {
            ShowAuth();
            AuthError(ex.Message);
        }
        finally { bootDone.TrySetResult(); }
    }

    private async Task EnterMain()
    {
        // Hides the boot spinner overlay, then swaps the sign-in area for the main area.
        HideOverlay(BootArea);
        AuthArea.Visibility = Visibility.Collapsed;
        MainArea.Visibility = Visibility.Visible;
        Ui.FadeIn(MainArea, 0, 300);
        UpdateUserUi();
        history.Clear();
        // Emptied so Navigate's store page loads the list again together with the library.
        storeOrder.Clear(); // giriş ekranının listesi kütüphanesizdi: mağaza kütüphaneyle birlikte bir kez yüklensin
        // remember is false and history was just cleared, so the store becomes the bottom page
        // with no back entry.
        await Navigate("store", ShowStore, false);
        friendTimer.Start();
        presenceTimer.Start();
        _ = RefreshSocial();
        _ = SendPresence();
        // The automatic check passes false, so it only shows the banner and never a toast.
        _ = CheckLauncherUpdate(false);
        if (pendingLink != null)
        {
            // The field is cleared before HandleLink runs, so that call cannot find it still set.
            string link = pendingLink;
            pendingLink = null;
            HandleLink(link);
        }
    }

    private void HideOverlay(FrameworkElement overlay) => overlay.Visibility = Visibility.Collapsed;

    private void UpdateUserUi()
    {
        UserName.Text = api.Nickname;
        // The avatar is always drawn in the online state; the status line is set by
        // UpdateRunningState.
        AvatarHost.Content = Ui.Avatar(api.Nickname, 32, "online");
        UpdateRunningState();
    }

    private void UpdateRunningState()
    {
        // Only processes still alive count; with several alive, dictionary enumeration order
        // decides which title is shown.
        var playing = running.Where(p => !p.Value.HasExited).Select(p => GameTitle(p.Key)).FirstOrDefault();
        UserState.Text = playing != null ? playing + " oynuyor" : "Çevrimiçi";
    }

    private async Task Logout()
    {
        // Timers stop first so no poll starts during or after the logout call.
        friendTimer.Stop();
        presenceTimer.Stop();
        heroTimer?.Stop();
        await api.Logout();
        // Drops per-account state so the next sign-in starts empty; the store cache in games is
        // kept.
        owned.Clear();
        friendsData = null;
        invitesData = new JsonArray();
        // An empty key makes any page builder still awaiting see a key mismatch and stop.
        currentKey = "";
        FriendBadge.Visibility = Visibility.Collapsed;
        OnlineCount.Text = "";
        ShowAuth();
    }

    // ---------------- Gezinme ----------------
    private async Task Navigate(string key, Func<Task> show, bool remember = true)
    {
        if (remember && currentShow != null && currentKey != key) history.Push((currentKey, currentShow));
        currentKey = key;
        currentShow = show;
        // Eski sayfanın güncelleyicileri ve kancaları yeni sayfaya taşınmaz.
        pageUpdaters.Clear();
        pageDownloadHook = null;
        pageSocialHook = null;
        heroTimer?.Stop();
        SearchPopup.IsOpen = false;
        // The back button is shown only when there is somewhere to return to.
        BackBtn.Visibility = history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NavStore.IsChecked = key == "store";
        NavLibrary.IsChecked = key == "library";
        NavDownloads.IsChecked = key == "downloads";
        NavFriends.IsChecked = key == "friends";
        NavSettings.IsChecked = key == "settings";
        // The page builder runs last, after the header state matches the new key.
        await show();
    }

    /// <summary>
    /// PageHost holds exactly one page, so the old page is removed before the new one fades in.
    /// </summary>
    private void SetPage(FrameworkElement page)
    {
        PageHost.Children.Clear();
        PageHost.Children.Add(page);
        Ui.FadeIn(page, 10, 260);
    }

    /// <summary>
    /// The slug is part of the key, so two different games form separate history entries.
    /// </summary>
    private Task GoGame(string slug) => Navigate("game:" + slug, () => ShowGame(slug));

    /// <summary>
    /// These wrappers turn the synchronous Show methods into the Func&lt;Task&gt; shape that
    /// Navigate and the history stack need.
    /// </summary>
    private Task OpenLibrary() => ShowLibrary();

    private Task OpenDownloads()
    {
        ShowDownloads();
        return Task.CompletedTask;
    }

    private Task OpenFriends()
    {
        ShowFriends();
        return Task.CompletedTask;
    }

    private Task OpenSettings()
    {
        ShowSettings();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Going back pops without remembering, so the page being left is discarded; there is no
    /// forward stack.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (history.Count == 0) return;
        var (key, show) = history.Pop();
        _ = Navigate(key, show, false);
    }

    /// <summary>
    /// Each navigation button maps to one page key; the same keys drive the IsChecked states in
    /// Navigate.
    /// </summary>
    private void OnNav(object sender, RoutedEventArgs e)
    {
        if (sender == NavStore) _ = Navigate("store", ShowStore);
        else if (sender == NavLibrary) _ = Navigate("library", OpenLibrary);
        else if (sender == NavDownloads) _ = Navigate("downloads", OpenDownloads);
        else if (sender == NavFriends) _ = Navigate("friends", OpenFriends);
        else if (sender == NavSettings) _ = Navigate("settings", OpenSettings);
    }

    private void OnMiniDl(object sender, RoutedEventArgs e) => _ = Navigate("downloads", OpenDownloads);

    // ---------------- Veri ----------------
    private async Task LoadStore()
    {
        var r = await api.Get("games");
        // Null entries in the games array are skipped; a missing array gives an empty store.
        var list = (r["games"] as JsonArray ?? new JsonArray()).Where(n => n != null).Select(n => Game.From(n!, api)).ToList();
        foreach (var g in list)
        {
            // Passes the entry already cached for this slug, or null when there is none, so the
            // new list entry is merged with any detail fetched earlier.
            g.MergeDetail(games.GetValueOrDefault(g.Slug));
            games[g.Slug] = g;
        }
        storeOrder.Clear();
        storeOrder.AddRange(list);
        // Before sign-in only the list is loaded; LoadAuthArt uses it for the background art.
        if (api.User == null) return; // giriş ekranı: okunacak kütüphane yok
        var lib = await api.Get("library");
        owned.Clear();
        foreach (var n in lib["games"] as JsonArray ?? new JsonArray())
            if (n?["slug"]?.ToString() is { Length: > 0 } slug) owned.Add(slug);
    }

    /// <summary>
    /// Returns null only for a 404; other failures propagate to ShowGame, which shows an error page
    /// with a retry.
    /// </summary>
    private async Task<Game?> GetDetail(string slug)
    {
        try
        {
            // The slug is escaped, so spaces or ampersands in it cannot break the query suffix.
            var r = await api.Get("game", "&slug=" + Uri.EscapeDataString(slug));
            var g = Game.From(r["game"]!, api);
            games[g.Slug] = g;
            return g;
        }
        catch (Api.ApiException e) when (e.Status == 404) { return null; }
    }

    /// <summary>
    /// Both requests must succeed before any field or badge changes, so a failed poll leaves the
    /// previous state on screen.
    /// </summary>
    private async Task RefreshSocial()
    {
        if (socialBusy || api.User == null) return;
        socialBusy = true;
        try
        {
            var friends = await api.Get("friends");
            var invites = await api.Get("invites");
            friendsData = friends;
            invitesData = invites["invites"] as JsonArray ?? new JsonArray();
            // Example: 2 incoming requests and 1 invite give a badge of 3; at 0 the badge is
            // hidden.
            int waiting = ((friends["incoming"] as JsonArray)?.Count ?? 0) + invitesData.Count;
            FriendBadge.Visibility = waiting > 0 ? Visibility.Visible : Visibility.Collapsed;
            FriendBadgeText.Text = waiting.ToString();
            // Counts friends whose online field reads as the text "true"; with none, the status
            // line is left empty.
            int online = (friends["friends"] as JsonArray)?.Count(u => u?["online"]?.ToString() == "true") ?? 0;
            OnlineCount.Text = online > 0 ? online + " arkadaş çevrimiçi" : "";
            // Lets the visible page, such as a friends page, redraw from the new data.
            pageSocialHook?.Invoke();
        }
        catch { /* bir sonraki turda yeniden denenir */ }
        finally { socialBusy = false; }
    }

    // ---------------- Bağlantılar ----------------
    public void HandleLink(string link)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // "show" only raises the window and carries no target.
        if (link == "show") return;
        if (api.User == null || MainArea.Visibility != Visibility.Visible)
        {
            // Links that arrive before sign-in are kept and replayed by EnterMain.
            pendingLink = link; // girişten sonra açılır
            return;
        }
        if (!Uri.TryCreate(link, UriKind.Absolute, out var u)) return;
        // For a link whose host is "game" and whose path is "/my-game", the slug becomes "my-game"
        // after trimming slashes and unescaping.
        string slug = Uri.UnescapeDataString(u.AbsolutePath.Trim('/'));
        // A "play" link passes its join query value to PlayFlow, or null when the link has none.
        if (u.Host == "game") _ = GoGame(slug);
        else if (u.Host == "play") _ = PlayFlow(slug, System.Web.HttpUtility.ParseQueryString(u.Query)["join"]);
    }

    private void OpenUrl(string url)
    {
        // Shell execution hands the URL to the system's default handler; a failure becomes an
        // error toast.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Toast("Açılamadı", ex.Message, "error"); }
    }

    private string LegalUrl(string page) => api.BaseUrl + "/" + page;

    /// <summary>
    /// Chooses the page from the first text run of the clicked hyperlink; any text that matches
    /// neither prefix opens the terms page.
    /// </summary>
    private void OnLegal(object sender, RoutedEventArgs e)
    {
        string text = (sender as Hyperlink)?.Inlines.FirstInline is Run r ? r.Text : "";
        OpenUrl(LegalUrl(text.StartsWith("Gizlilik") ? "gizlilik" : text.StartsWith("Çerez") ? "cerez" : "kosullar"));
    }

    // ---------------- Pencere ----------------
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // ---------------- Bildirimler ----------------
    private void Toast(string title, string text = "", string kind = "info", (string, Action, bool)[]? actions = null)
    {
        var (glyph, brush) = kind switch { "success" => (Ui.IcCheck, "Ok"), "error" => (Ui.IcError, "Danger"), _ => (Ui.IcInfo, "Accent") };
        var row = new DockPanel();
        var icon = Ui.Icon(glyph, 18, brush, new Thickness(0, 1, 12, 0));
        icon.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(icon);
        var body = new StackPanel();
        body.Children.Add(Ui.CreateText(title, 14, "Text", FontWeights.SemiBold, null, true));
        if (text.Length > 0) body.Children.Add(Ui.CreateText(text, 12.5, "Muted", null, new Thickness(0, 3, 0, 0), true));
        row.Children.Add(body);
        var toast = new Border { Width = 360, Background = Ui.FindBrush("Panel2"), BorderBrush = Ui.FindBrush("Line2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 10, 0, 0), Effect = Ui.Shadow(30, .5, 8), Child = row };
        // Local so the buttons and the timer all remove this same toast instance.
        void Dismiss() => ToastHost.Children.Remove(toast);
        if (actions is { Length: > 0 })
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            foreach (var (label, action, primary) in actions)
                buttons.Children.Add(Ui.Btn(label, primary ? "Btn.Small" : "Btn.SmallSecondary", null, () => { Dismiss(); action(); }, new Thickness(0, 0, 8, 0)));
            body.Children.Add(buttons);
        }
        ToastHost.Children.Add(toast);
        Ui.FadeIn(toast, 12, 260);
        // Toasts with buttons stay for 10 seconds, others for 5.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(actions is { Length: > 0 } ? 10 : 5) };
        timer.Tick += (_, _) => { timer.Stop(); Dismiss(); };
        timer.Start();
    }

    // ---------------- Launcher güncellemesi ----------------
    private async Task CheckLauncherUpdate(bool manual)
    {
        try
        {
            var r = await api.Get("launcher");
            string version = r["version"]?.ToString() ?? "";
            updateUrl = r["url"]?.ToString();
            // Example: server "1.5.0" against app "1.4.2" shows the banner. An unparsable version
            // or an empty URL goes to the else branch.
            if (Version.TryParse(version, out var v) && v > Version.Parse(AppVersion) && !string.IsNullOrEmpty(updateUrl))
            {
                UpdateText.Text = $"PelreVio {version} hazır (şu an {AppVersion}).";
                UpdateBanner.Visibility = Visibility.Visible;
                if (manual) Toast("Güncelleme var", "PelreVio " + version + " indirilebilir.", "info");
            }
            else if (manual) Toast("PelreVio güncel", "Sürüm " + AppVersion + " en son sürüm.", "success");
        }
        catch (Exception ex) { if (manual) Toast("Güncelleme denetlenemedi", ex.Message, "error"); }
    }

    /// <summary>
    /// async void because it is a click handler; it catches its own exceptions.
    /// </summary>
    private async void OnUpdateLauncher(object sender, RoutedEventArgs e)
    {
        if (updateUrl == null) return;
        UpdateBtn.IsEnabled = false;
        UpdateText.Text = "Güncelleme indiriliyor…";
        try
        {
            string exe = Environment.ProcessPath!;
            using var http = new HttpClient();
            // The whole file is downloaded into memory and then written next to the running
            // executable with a ".new" suffix.
            await File.WriteAllBytesAsync(exe + ".new", await http.GetByteArrayAsync(api.Asset(updateUrl)));
            // Çalışan exe silinemez ama adı değişebilir: eskisi kenara, yenisi yerine.
            File.Move(exe, exe + ".old", true);
            File.Move(exe + ".new", exe);
            // Yeni sürüm bu süreç kapanınca başlar; tek örnek kilidi o zamana dek serbest kalır.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & start \"\" \"{exe}\"") { CreateNoWindow = true, UseShellExecute = false });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateBtn.IsEnabled = true;
            UpdateText.Text = "Güncelleme indirilemedi.";
            Toast("Güncellenemedi", ex.Message, "error");
        }
    }

    private void OnHideBanner(object sender, RoutedEventArgs e) => UpdateBanner.Visibility = Visibility.Collapsed;

    // ---------------- Arayüz testi ----------------
    private async Task CaptureAsync(string name, int ms)
    {
        await Task.Delay(ms);
        // --uitest user pass png: görüntü verilen yolun yanına yazılır ("" o yolun kendisi).
        string full = Path.GetFullPath(Environment.GetCommandLineArgs()[^1]);
        // Example: with a last argument of "out/shot.png" and name "store", the file is
        // "out/shot_store.png".
        string file = name.Length == 0 ? full : Path.Combine(Path.GetDirectoryName(full)!, Path.GetFileNameWithoutExtension(full) + "_" + name + ".png");
        // Renders Root at 96 DPI and at least 1×1 pixel, so a window not yet laid out still gives
        // a valid bitmap.
        var bmp = new RenderTargetBitmap((int)Math.Max(1, Root.ActualWidth), (int)Math.Max(1, Root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(Root);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(file);
        png.Save(fs);
    }

    // ---------------- Auth ----------------
    private async System.Threading.Tasks.Task LoadAuthArt()
    {
        try
        {
            // Loads the list only when empty; before sign-in LoadStore stops after the list.
            if (storeOrder.Count == 0) await LoadStore();
            var g = storeOrder.FirstOrDefault(x => x.Featured) ?? storeOrder.FirstOrDefault();
            if (g == null) return;
            AuthGameTitle.Text = g.Title.ToUpper(Ui.Culture);
            AuthGameTag.Text = g.Tagline;
            AuthGameBadge.Visibility = Visibility.Visible;
            var img = await ImageCache.Get(g.Hero, 1920);
            if (img == null) return;
            AuthBg.Source = img;
            // Fades the image in to 0.9 opacity, then scales it slowly between 1.08 and 1.0 over
            // 24 seconds, back and forth without end.
            AuthBg.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.9, TimeSpan.FromMilliseconds(900)));
            var ken = new DoubleAnimation(1.08, 1.0, TimeSpan.FromSeconds(24)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            AuthBgScale.BeginAnimation(ScaleTransform.ScaleXProperty, ken);
            AuthBgScale.BeginAnimation(ScaleTransform.ScaleYProperty, ken);
        }
        catch { /* atmosfer onu yakar, patlamaz */ }
    }

    /// <summary>
    /// Shows the sign-in area in login or register mode and focuses that mode's first field.
    /// </summary>
    private void ShowAuth(bool register = false)
    {
        HideOverlay(BootArea);
        MainArea.Visibility = Visibility.Collapsed;
        AuthArea.Visibility = Visibility.Visible;
        Ui.FadeIn(AuthArea, 0, 400);
        // Art loads only while no background is set, so repeated logouts do not reload it.
        if (AuthBg.Source == null) _ = LoadAuthArt();
        if (register)
        {
            TabRegister.IsChecked = true;
            SetAuthMode(true);
        }
        else
        {
            TabLogin.IsChecked = true;
            SetAuthMode(false);
        }
        if (!testMode) (register ? (FrameworkElement)RMail : LUser).Focus();
    }

    private void OnAuthTab(object sender, RoutedEventArgs e)
    {
        // IsChecked assignments during InitializeComponent raise this before the panels are
        // created.
        if (LoginPanel == null) return; // kurulum içindeki ilk IsChecked atamaları şablon hazır olmadan geçer
        SetAuthMode(sender == TabRegister);
    }

    /// <summary>
    /// Switches panel, titles, button text and legal line together, and clears any old error.
    /// </summary>
    private void SetAuthMode(bool register)
    {
        registerMode = register;
        LoginPanel.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
        RegPanel.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        AuthTitle.Text = register ? "Hesap oluştur" : "Tekrar hoş geldin";
        AuthSub.Text = register ? "Ücretsiz bir Telrano hesabıyla oyunlarını ve arkadaşlarını tek yerde topla." : "Telrano hesabınla giriş yap.";
        AuthBtnText.Text = register ? "Hesap oluştur" : "Giriş yap";
        AuthLegalLine.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
        AuthError(null);
        Ui.FadeIn(register ? (FrameworkElement)RegPanel : LoginPanel, 8);
    }

    /// <summary>
    /// Null or empty hides the error box; any other text shows it and plays the shake.
    /// </summary>
    private void AuthError(string? msg)
    {
        AuthErr.Text = msg ?? "";
        AuthErrBox.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        if (!string.IsNullOrEmpty(msg))
        {
            // Kısa yatay sarsıntı - form hatasını gözle de anlaşılır yapar
            var shake = new TranslateTransform();
            AuthErrBox.RenderTransform = shake;
            var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360) };
            // Offsets in pixels shrink toward zero and end at 0 at 360 ms, so the box always
            // settles in place.
            foreach (var (ms, x) in new[] { (0, 0.0), (60, -7.0), (120, 6.0), (180, -4.0), (240, 3.0), (360, 0.0) })
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            shake.BeginAnimation(TranslateTransform.XProperty, anim);
        }
    }

    /// <summary>
    /// Enter in any form field submits like the button.
    /// </summary>
    private void OnAuthKey(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnAuthSubmit(sender, e); }

    /// <summary>
    /// Checks run in a fixed order and only the first failing message is shown; nothing is sent
    /// until every check passes.
    /// </summary>
    private async void OnAuthSubmit(object sender, RoutedEventArgs e)
    {
        // The button is disabled while a request runs, so repeated Enter presses are ignored.
        if (!AuthBtn.IsEnabled) return;
        AuthError(null);
        string? error = null;
        if (registerMode)
        {
            if (!Regex.IsMatch(RMail.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) error = "Geçerli bir e-posta adresi gir.";
            else if (RFirst.Text.Trim().Length == 0 || RLast.Text.Trim().Length == 0) error = "Adını ve soyadını gir.";
            else if (!NickRx.IsMatch(RNick.Text.Trim())) error = "Takma ad 3-20 karakter olmalı (harf, rakam, _ . -).";
            else if (RPass.Password.Length < 8) error = "Şifre en az 8 karakter olmalı.";
            else if (RPass.Password != RPass2.Password) error = "Şifreler aynı değil.";
            else if (CTerms.IsChecked != true) error = "Devam etmek için Kullanım Koşulları, Lisans Sözleşmesi ve Gizlilik Politikası'nı kabul etmelisin.";
            else if (CAge.IsChecked != true) error = "PelreVio'e kayıt olmak için 16 yaşından büyük olmalısın.";
        }
        else if (LUser.Text.Trim().Length == 0 || LPass.Password.Length == 0) error = "E-posta / takma ad ve şifreni gir.";
        if (error != null) { AuthError(error); return; }

        // Busy state: the disabled button and a spinner in place of its text.
        AuthBtn.IsEnabled = false;
        AuthBtnText.Visibility = Visibility.Hidden;
        AuthBtnSpin.Visibility = Visibility.Visible;
        try
        {
            if (registerMode)
            {
                await api.Register(RMail.Text.Trim(), RFirst.Text.Trim(), RLast.Text.Trim(), RNick.Text.Trim(), RPass.Password);
                // Passwords are cleared only after success, so a failed attempt can be retried
                // without typing them again.
                RPass.Clear(); RPass2.Clear();
                Toast("Hoş geldin, " + api.Nickname + "!", "Hesabın oluşturuldu.", "success");
            }
            else
            {
                await api.Login(LUser.Text.Trim(), LPass.Password);
                LPass.Clear();
            }
            // Inside the try, so a failure while entering the main area also appears on the
            // sign-in form.
            await EnterMain();
        }
        catch (Exception ex) { AuthError(ex.Message); }
        finally
        {
            // Always restores the button, whether sign-in succeeded or failed.
            AuthBtn.IsEnabled = true;
            AuthBtnText.Visibility = Visibility.Visible;
            AuthBtnSpin.Visibility = Visibility.Collapsed;
        }
    }

    // ---------------- Game detail ----------------
    private async System.Threading.Tasks.Task ShowGame(string slug)
    {
        // Captured before any await; if the user leaves the page, the later checks drop the
        // result.
        var key = currentKey;
        Game? g = games.TryGetValue(slug, out var cur) && cur.HasDetail ? cur : null;
        if (g == null)
        {
            SetPage(DetailSkeleton());
            try { g = await GetDetail(slug); }
            catch (Exception ex)
            {
                // The retry rebuilds in place and is not pushed to history.
                if (currentKey == key) SetPage(ErrorState("Oyun yüklenemedi", ex.Message, () => ShowGame(slug)));
                return;
            }
            if (currentKey != key) return;
            if (g == null)
            {
                // The button goes to the store with remember true, so Back returns to this page.
                SetPage(EmptyState("\uE719", "Oyun bulunamadı", "Bu oyun mağazada yok ya da kaldırılmış.", "Mağazaya dön", () => Navigate("store", ShowStore, true)));
                return;
            }
        }

        var page = new StackPanel { Margin = new Thickness(28, 0, 28, 56) };

        // Hero
        var hero = new Grid { Height = 420 };
        hero.Children.Add(Ui.Picture(g.Hero, 18, 1920, Stretch.UniformToFill));
        hero.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop(Color.FromArgb(0x10, 0, 0, 0), 0), new GradientStop(Color.FromArgb(0x40, 12, 12, 15), .5),
                    new GradientStop(Color.FromArgb(0xF5, 12, 12, 15), 1) },
                new Point(0, 0), new Point(0, 1))
        });
        hero.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = new LinearGradientBrush(Color.FromArgb(0xB0, 12, 12, 15), Color.FromArgb(0, 0, 0, 0), 0),
        });
        // The 420-pixel right margin leaves room for the sidebar card, which overlaps the hero.
        var heroBody = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(44, 0, 420, 40) };
        var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Rozetler: demo + yaş + tür
        if (g.IsDemo)
        {
            var demo = Ui.Badge("DEMO", "Gold", "#1B1405", 11);
            demo.Margin = new Thickness(0, 0, 8, 6);
            chips.Children.Add(demo);
        }
        if (g.Age.Length > 0)
        {
            var age = Ui.Badge(g.Age, "#33FFFFFF", "#FFFFFF", 11);
            age.Margin = new Thickness(0, 0, 8, 6);
            chips.Children.Add(age);
        }
        // "Action, RPG" gives two chips; empty parts and surrounding spaces are dropped.
        foreach (var gn in g.Genre.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            chips.Children.Add(Ui.Chip(gn));
        heroBody.Children.Add(chips);
        // With a logo image the title text is not drawn; otherwise the title is shown in upper
        // case.
        if (!string.IsNullOrEmpty(g.Logo))
        {
            var logo = new Image { MaxHeight = 130, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };
            Ui.SetImage(logo, g.Logo, 920);
            heroBody.Children.Add(logo);
        }
        else heroBody.Children.Add(Ui.DisplayText(g.Title.ToUpper(Ui.Culture), 68, new Thickness(-2, 0, 0, 2)));
        var tagline = Ui.CreateText(g.Tagline, 17, null, null, null, true);
        tagline.Foreground = Ui.Hex("#E6FFFFFF");
        heroBody.Children.Add(tagline);
        hero.Children.Add(heroBody);
        page.Children.Add(hero);

        // Body: galeri + sidebar
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(350) });
        var left = new StackPanel { Margin = new Thickness(0, 30, 0, 0) };
        body.Children.Add(left);

        // The gallery is added only when there are screenshots; the tabs are always added.
        if (g.Shots.Count > 0) left.Children.Add(Gallery(g));
        left.Children.Add(Tabs(g));

        var sidebar = Sidebar(g);
        Grid.SetColumn(sidebar, 2);
        // The negative top margin lifts the sidebar 230 pixels up into the hero.
        sidebar.Margin = new Thickness(0, -230, 24, 0);
        sidebar.VerticalAlignment = VerticalAlignment.Top;
        body.Children.Add(sidebar);
        page.Children.Add(body);

        SetPage(Ui.PageScroller(page));
    }

    /// <summary>
    /// Small stacked icon-and-label button; the label also serves as the tooltip.
    /// </summary>
    private static Button ToolButton(string glyph, string text, Action click)
    {
        var b = new Button { Style = Ui.FindStyle("Btn.SmallSecondary"), Height = 54, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(4, 0, 4, 0) };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) });
        b.Content = panel;
        b.ToolTip = text;
        b.Click += (_, _) => click();
        return b;
    }

    private FrameworkElement Sidebar(Game g)
    {
        // The context holds the sidebar's live controls and the commands that its buttons call.
        var ctx = new SidebarContext { Owner = this, Game = g };
        var card = new StackPanel();
        var border = new Border { Background = Ui.FindBrush("Panel"), BorderBrush = Ui.FindBrush("Line2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(22), Effect = Ui.Shadow(40, .6, 10), Child = card };
        var cover = Ui.Picture(g.Cover, 12, 700, Stretch.UniformToFill);
        // Fixed height so the cover keeps the same shape whatever the image size.
        cover.Height = 172.125;
        card.Children.Add(cover);
        var priceRow = new DockPanel { Margin = new Thickness(0, 20, 0, 16) };
        if (g.Age.Length > 0)
        {
            var age = Ui.Badge(g.Age, "Panel3", "Text", 12);
            // Docked right before the price is added, so the price fills the remaining space.
            DockPanel.SetDock(age, Dock.Right);
            priceRow.Children.Add(age);
        }
        var priceStack = new StackPanel();
        if (g.IsDemo) priceStack.Children.Add(Ui.CreateText("DEMO SÜRÜMÜ", 10.5, "Gold", FontWeights.Bold, new Thickness(0, 0, 0, 2), false));
        priceStack.Children.Add(Ui.CreateText(g.Price, 22, "Text", FontWeights.Bold, null, false));
        priceRow.Children.Add(priceStack);
        card.Children.Add(priceRow);

        var actionBtn = ActionButton(g, true, null);
        card.Children.Add(actionBtn);

        // İlerleme bloğu: çubuk + durum satırı + kontrol düğmeleri
        ctx.prog = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        ctx.bar = new ProgressBar { Maximum = 1, Height = 6 };
        var progLine = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        ctx.right = Ui.CreateText("", 12, "Muted", null, null, false);
        DockPanel.SetDock(ctx.right, Dock.Right);
        progLine.Children.Add(ctx.right);
        ctx.left = Ui.CreateText("", 12, "Muted", null, null, false);
        progLine.Children.Add(ctx.left);
        ctx.ControlPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        ctx.prog.Children.Add(ctx.bar);
        ctx.prog.Children.Add(progLine);
        ctx.prog.Children.Add(ctx.ControlPanel);
        card.Children.Add(ctx.prog);

        ctx.tools = new UniformGrid { Columns = 3, Margin = new Thickness(0, 12, 0, 0) };
        ctx.tools.Children.Add(ToolButton("\uE9F5", "Doğrula", ctx.VerifyCommand));
        ctx.tools.Children.Add(ToolButton("\uE838", "Klasör", ctx.OpenFolderCommand));
        ctx.tools.Children.Add(ToolButton("\uE74D", "Kaldır", ctx.UninstallCommand));
        card.Children.Add(ctx.tools);

        ctx.status = Ui.CreateText("", 12, "Subtle", null, new Thickness(0, 12, 0, 0), true);
        card.Children.Add(ctx.status);
        // Runs once now for the current state, then stays in pageUpdaters until the next
        // navigation clears it.
        ctx.UpdateProgress();
        pageUpdaters.Add(ctx.UpdateProgress);

        // Bilgi satırları
        ctx.info = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        ctx.AddInfoRow("Geliştirici", g.Developer);
        ctx.AddInfoRow("Yayıncı", "PelreVio");
        ctx.AddInfoRow("Tür", g.Genre);
        // Free text wins; otherwise MaxPlayers 4 gives "4 oyuncuya kadar".
        ctx.AddInfoRow("Oyuncu", g.Players.Length > 0 ? g.Players : $"{g.MaxPlayers} oyuncuya kadar");
        // A size of zero gives an empty value.
        ctx.AddInfoRow("Boyut", g.SizeBytes > 0 ? Ui.Size(g.SizeBytes) : "");
        ctx.AddInfoRow("Sürüm", g.Version.Length > 0 ? g.Version : "Yakında");
        ctx.AddInfoRow("Diller", g.Languages);
        card.Children.Add(ctx.info);

        var links = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        links.Children.Add(Ui.Btn("Web sayfası", "Btn.SmallSecondary", "\uE774", ctx.OpenStoreCommand, new Thickness(0, 0, 8, 8)));
        // The trailer button appears only when a trailer link exists; the web page button is
        // always shown.
        if (g.Trailer.Length > 0) links.Children.Add(Ui.Btn("Fragman", "Btn.SmallSecondary", "\uE768", ctx.OpenTrailerCommand, new Thickness(0, 0, 8, 8)));
        card.Children.Add(links);

        return border;
    }
}
