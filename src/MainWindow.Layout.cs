/*
 * Builds the launcher's whole window in code and defines small helper classes whose fields and
 * methods back the event handlers and closures that pages use. InitializeComponent stacks layered
 * areas in one root grid: the sidebar and content area, the login/register area, a boot spinner, a
 * toast stack and the window buttons. It wires each control to handlers elsewhere in this class.
 * Most helper classes pair a Game with the controls one page needs, so their methods can refresh
 * labels, switch screenshots or build tab content when events fire. Every internal control field
 * stays null until InitializeComponent has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PelreVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Accepts 3 to 20 characters drawn from ASCII letters, digits, underscore, dot, hyphen and the
    /// listed Turkish letters; "ali_k" matches, while "ab" and "a b c" do not.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex NickRx = new("^[A-Za-z0-9_.ÇĞİÖŞÜçğıöşü-]{3,20}$");
    static readonly TimeSpan HeroInterval = TimeSpan.FromSeconds(7);

    /// <summary>
    /// Each of these fields is assigned once in InitializeComponent and is null before that call.
    /// </summary>
    internal Grid Root;
    internal Grid MainArea;
    internal Button MiniDl;
    internal TextBlock MiniDlPct;
    internal TextBlock MiniDlTitle;
    internal ProgressBar MiniDlBar;
    internal RadioButton NavSettings;
    internal Button AvatarBtn;
    internal ContentControl AvatarHost;
    internal TextBlock UserName;
    internal TextBlock UserState;
    internal Popup UserMenu;
    internal StackPanel UserMenuItems;
    internal RadioButton NavStore;
    internal RadioButton NavLibrary;
    internal RadioButton NavDownloads;
    internal Border DlBadge;
    internal TextBlock DlBadgeText;
    internal RadioButton NavFriends;
    internal Border FriendBadge;
    internal TextBlock FriendBadgeText;
    internal TextBlock OnlineCount;
    internal Button BackBtn;
    internal TextBox SearchBox;
    internal Popup SearchPopup;
    internal StackPanel SearchResults;
    internal Border UpdateBanner;
    internal Button UpdateBtn;
    internal TextBlock UpdateText;
    internal Grid PageHost;
    internal Grid AuthArea;
    internal Image AuthBg;
    internal ScaleTransform AuthBgScale;
    internal Border AuthGameBadge;
    internal TextBlock AuthGameTitle;
    internal TextBlock AuthGameTag;
    internal ScrollViewer AuthScroll;
    internal TextBlock AuthTitle;
    internal TextBlock AuthSub;
    internal RadioButton TabLogin;
    internal RadioButton TabRegister;
    internal StackPanel LoginPanel;
    internal TextBox LUser;
    internal PasswordBox LPass;
    internal StackPanel RegPanel;
    internal TextBox RMail;
    internal TextBox RFirst;
    internal TextBox RLast;
    internal TextBox RNick;
    internal PasswordBox RPass;
    internal PasswordBox RPass2;
    internal CheckBox CTerms;
    internal CheckBox CAge;
    internal Border AuthErrBox;
    internal TextBlock AuthErr;
    internal Button AuthBtn;
    internal TextBlock AuthBtnText;
    internal ContentControl AuthBtnSpin;
    internal TextBlock AuthLegalLine;
    internal Grid BootArea;
    internal ContentControl BootSpin;
    internal StackPanel ToastHost;
    internal Button MaxBtn;

    /// <summary>
    /// Root children are added in paint order, so later ones draw on top: BootArea covers the main
    /// and auth areas, and the toast stack and window buttons lie above everything. MainArea and
    /// AuthArea start collapsed while BootArea is visible, so only the spinner shows at first. In
    /// NavButton, the badge is docked right and added first because a DockPanel's last child fills
    /// the remaining space. AddField hooks every login and register box to OnAuthKey.
    /// </summary>
    void InitializeComponent()
    {
        Root = new Grid();
        Content = Root;

        RadioButton NavButton(string glyph, string text, UIElement badge = null)
        {
            var row = new DockPanel();
            if (badge != null)
            {
                DockPanel.SetDock(badge, Dock.Right);
                row.Children.Add(badge);
            }
            row.Children.Add(Ui.Icon(glyph, 16, "Text", new Thickness(0, 0, 12, 0)));
            row.Children.Add(Ui.CreateText(text, 14, "Text"));
            var rb = new RadioButton { Style = Ui.FindStyle("Tab"), GroupName = "nav", Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 4) };
            rb.Click += OnNav;
            return rb;
        }

        void AddField(Panel host, string label, Control box)
        {
            host.Children.Add(Ui.CreateText(label, 12.5, "Muted", null, new Thickness(0, 10, 0, 4)));
            box.Padding = new Thickness(10, 8, 10, 8);
            box.KeyDown += OnAuthKey;
            host.Children.Add(box);
        }

        void AddLegalLinks(TextBlock t, string before, string after)
        {
            t.Inlines.Add(new Run(before));
            var terms = new Hyperlink(new Run("Kullanım Koşulları"));
            terms.Click += OnLegal;
            t.Inlines.Add(terms);
            t.Inlines.Add(new Run(", "));
            var privacy = new Hyperlink(new Run("Gizlilik Politikası"));
            privacy.Click += OnLegal;
            t.Inlines.Add(privacy);
            t.Inlines.Add(new Run(" ve "));
            var cookies = new Hyperlink(new Run("Çerez Politikası"));
            cookies.Click += OnLegal;
            t.Inlines.Add(cookies);
            t.Inlines.Add(new Run(after));
        }

        MainArea = new Grid { Visibility = Visibility.Collapsed };
        MainArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        MainArea.ColumnDefinitions.Add(new ColumnDefinition());
        Root.Children.Add(MainArea);

        var side = new DockPanel { Margin = new Thickness(14, 40, 14, 14) };
        MainArea.Children.Add(side);

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        side.Children.Add(bottom);

        MiniDlPct = Ui.CreateText("", 12, "Muted");
        MiniDlTitle = Ui.CreateText("", 13, "Text");
        MiniDlBar = new ProgressBar { Height = 4, Maximum = 1, Margin = new Thickness(0, 6, 0, 0) };
        var miniHead = new DockPanel();
        DockPanel.SetDock(MiniDlPct, Dock.Right);
        miniHead.Children.Add(MiniDlPct);
        miniHead.Children.Add(MiniDlTitle);
        var miniBody = new StackPanel();
        miniBody.Children.Add(miniHead);
        miniBody.Children.Add(MiniDlBar);
        MiniDl = new Button { Style = Ui.FindStyle("Btn.Plain"), Padding = new Thickness(10, 9, 10, 9), HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = miniBody, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8) };
        MiniDl.Click += OnMiniDl;
        bottom.Children.Add(MiniDl);

        NavSettings = NavButton("\uE713", "Ayarlar");
        bottom.Children.Add(NavSettings);

        AvatarHost = new ContentControl { Width = 32, Height = 32, Margin = new Thickness(0, 0, 10, 0) };
        UserName = Ui.CreateText("", 13.5, "Text", FontWeights.SemiBold);
        UserState = Ui.CreateText("", 12, "Muted");
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(UserName);
        who.Children.Add(UserState);
        var avatarRow = new StackPanel { Orientation = Orientation.Horizontal };
        avatarRow.Children.Add(AvatarHost);
        avatarRow.Children.Add(who);
        AvatarBtn = new Button { Style = Ui.FindStyle("Btn.Plain"), Padding = new Thickness(10, 9, 10, 9), HorizontalContentAlignment = HorizontalAlignment.Left, Content = avatarRow, Margin = new Thickness(0, 8, 0, 0) };
        AvatarBtn.Click += OnAvatarMenu;
        bottom.Children.Add(AvatarBtn);

        UserMenuItems = new StackPanel { Margin = new Thickness(6) };
        UserMenu = new Popup
        {
            PlacementTarget = AvatarBtn,
            Placement = PlacementMode.Top,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border { Background = Ui.FindBrush("Panel3"), CornerRadius = new CornerRadius(10), MinWidth = 220, Child = UserMenuItems }
        };
        bottom.Children.Add(UserMenu);

        var nav = new StackPanel();
        side.Children.Add(nav);

        NavStore = NavButton("\uE719", "Mağaza");
        nav.Children.Add(NavStore);
        NavLibrary = NavButton("\uE8F1", "Kütüphane");
        nav.Children.Add(NavLibrary);

        DlBadgeText = Ui.CreateText("", 11, "Text", FontWeights.Bold);
        DlBadge = new Border { Background = Ui.FindBrush("Accent"), CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center, Child = DlBadgeText, Visibility = Visibility.Collapsed };
        NavDownloads = NavButton("\uE896", "İndirmeler", DlBadge);
        nav.Children.Add(NavDownloads);

        FriendBadgeText = Ui.CreateText("", 11, "Text", FontWeights.Bold);
        FriendBadge = new Border { Background = Ui.FindBrush("Accent"), CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center, Child = FriendBadgeText, Visibility = Visibility.Collapsed };
        NavFriends = NavButton("\uE716", "Arkadaşlar", FriendBadge);
        nav.Children.Add(NavFriends);

        OnlineCount = Ui.CreateText("", 12, "Muted", null, new Thickness(12, 12, 0, 0));
        nav.Children.Add(OnlineCount);

        var content = new Grid();
        Grid.SetColumn(content, 1);
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        MainArea.Children.Add(content);

        var top = new DockPanel { Margin = new Thickness(20, 40, 20, 10) };
        content.Children.Add(top);

        BackBtn = new Button { Style = Ui.FindStyle("Btn.Plain"), Padding = new Thickness(10, 9, 10, 9), Margin = new Thickness(0, 0, 12, 0), Content = Ui.Icon("\uE72B", 14, "Text", null) };
        BackBtn.Click += OnBack;
        DockPanel.SetDock(BackBtn, Dock.Left);
        top.Children.Add(BackBtn);

        var searchHost = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        SearchBox = new TextBox { Width = 340, Padding = new Thickness(10, 7, 10, 7), VerticalContentAlignment = VerticalAlignment.Center };
        SearchBox.TextChanged += OnSearchChanged;
        SearchBox.KeyDown += OnSearchKey;
        SearchBox.GotKeyboardFocus += OnSearchFocus;
        searchHost.Children.Add(SearchBox);

        SearchResults = new StackPanel { Margin = new Thickness(6) };
        SearchPopup = new Popup
        {
            PlacementTarget = SearchBox,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = Ui.FindBrush("Panel3"),
                CornerRadius = new CornerRadius(10),
                Width = 340,
                Child = new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = SearchResults }
            }
        };
        searchHost.Children.Add(SearchPopup);
        top.Children.Add(searchHost);

        var hideBanner = new Button { Style = Ui.FindStyle("Btn.Plain"), Padding = new Thickness(8), Margin = new Thickness(8, 0, 0, 0), Content = Ui.Icon("\uE711", 12, "Text", null) };
        hideBanner.Click += OnHideBanner;
        DockPanel.SetDock(hideBanner, Dock.Right);
        UpdateBtn = new Button { Style = Ui.FindStyle("Btn.SmallSecondary"), Content = "Güncelle" };
        UpdateBtn.Click += OnUpdateLauncher;
        DockPanel.SetDock(UpdateBtn, Dock.Right);
        UpdateText = Ui.CreateText("", 13, "Text");
        UpdateText.VerticalAlignment = VerticalAlignment.Center;
        var bannerRow = new DockPanel();
        bannerRow.Children.Add(hideBanner);
        bannerRow.Children.Add(UpdateBtn);
        bannerRow.Children.Add(UpdateText);
        UpdateBanner = new Border { Background = Ui.FindBrush("Panel3"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 10, 10), Margin = new Thickness(20, 0, 20, 10), Child = bannerRow, Visibility = Visibility.Collapsed };
        Grid.SetRow(UpdateBanner, 1);
        content.Children.Add(UpdateBanner);

        PageHost = new Grid();
        Grid.SetRow(PageHost, 2);
        content.Children.Add(PageHost);

        AuthArea = new Grid { Visibility = Visibility.Collapsed, ClipToBounds = true };
        AuthArea.ColumnDefinitions.Add(new ColumnDefinition());
        AuthArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(460) });
        Root.Children.Add(AuthArea);

        AuthBgScale = new ScaleTransform(1, 1);
        AuthBg = new Image { Stretch = Stretch.UniformToFill, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = AuthBgScale };
        Grid.SetColumnSpan(AuthBg, 2);
        AuthArea.Children.Add(AuthBg);

        AuthGameTitle = Ui.CreateText("", 20, "Text", FontWeights.Bold);
        AuthGameTag = Ui.CreateText("", 13, "Muted");
        var badgeBody = new StackPanel();
        badgeBody.Children.Add(AuthGameTitle);
        badgeBody.Children.Add(AuthGameTag);
        AuthGameBadge = new Border { Background = Ui.FindBrush("Panel3"), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(32), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Child = badgeBody };
        AuthArea.Children.Add(AuthGameBadge);

        var form = new StackPanel { Margin = new Thickness(40, 56, 40, 32) };
        AuthScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Ui.FindBrush("Panel3"), Content = form };
        Grid.SetColumn(AuthScroll, 1);
        AuthArea.Children.Add(AuthScroll);

        AuthTitle = Ui.CreateText("", 26, "Text", FontWeights.Bold);
        form.Children.Add(AuthTitle);
        AuthSub = Ui.CreateText("", 13.5, "Muted", null, new Thickness(0, 6, 0, 20));
        AuthSub.TextWrapping = TextWrapping.Wrap;
        form.Children.Add(AuthSub);

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        TabLogin = new RadioButton { Style = Ui.FindStyle("Tab"), GroupName = "auth", Content = "Giriş yap", IsChecked = true };
        TabLogin.Checked += OnAuthTab;
        tabs.Children.Add(TabLogin);
        TabRegister = new RadioButton { Style = Ui.FindStyle("Tab"), GroupName = "auth", Content = "Kayıt ol" };
        TabRegister.Checked += OnAuthTab;
        tabs.Children.Add(TabRegister);
        form.Children.Add(tabs);

        LoginPanel = new StackPanel();
        LUser = new TextBox();
        AddField(LoginPanel, "E-posta veya kullanıcı adı", LUser);
        LPass = new PasswordBox();
        AddField(LoginPanel, "Şifre", LPass);
        form.Children.Add(LoginPanel);

        RegPanel = new StackPanel { Visibility = Visibility.Collapsed };
        RMail = new TextBox();
        AddField(RegPanel, "E-posta", RMail);
        RFirst = new TextBox();
        AddField(RegPanel, "Ad", RFirst);
        RLast = new TextBox();
        AddField(RegPanel, "Soyad", RLast);
        RNick = new TextBox();
        AddField(RegPanel, "Kullanıcı adı", RNick);
        RPass = new PasswordBox();
        AddField(RegPanel, "Şifre", RPass);
        RPass2 = new PasswordBox();
        AddField(RegPanel, "Şifre (tekrar)", RPass2);

        var termsText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.FindBrush("Muted") };
        AddLegalLinks(termsText, "", " metinlerini okudum ve kabul ediyorum.");
        CTerms = new CheckBox { Margin = new Thickness(0, 14, 0, 0), Content = termsText };
        RegPanel.Children.Add(CTerms);
        CAge = new CheckBox { Margin = new Thickness(0, 8, 0, 0), Content = Ui.CreateText("Yaş şartını karşıladığımı onaylıyorum.", 12.5, "Muted") };
        RegPanel.Children.Add(CAge);
        form.Children.Add(RegPanel);

        AuthErr = Ui.CreateText("", 13, "Text");
        AuthErr.TextWrapping = TextWrapping.Wrap;
        AuthErrBox = new Border { Background = Ui.FindBrush("Panel3"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 14, 0, 0), Child = AuthErr, Visibility = Visibility.Collapsed };
        form.Children.Add(AuthErrBox);

        AuthBtnText = Ui.CreateText("", 14, "Text", FontWeights.SemiBold);
        AuthBtnText.HorizontalAlignment = HorizontalAlignment.Center;
        AuthBtnText.VerticalAlignment = VerticalAlignment.Center;
        AuthBtnSpin = new ContentControl { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var authBtnBody = new Grid();
        authBtnBody.Children.Add(AuthBtnText);
        authBtnBody.Children.Add(AuthBtnSpin);
        AuthBtn = new Button { Style = Ui.FindStyle("Btn.Plain"), Background = Ui.FindBrush("Accent"), Height = 44, Margin = new Thickness(0, 20, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center, Content = authBtnBody };
        AuthBtn.Click += OnAuthSubmit;
        form.Children.Add(AuthBtn);

        AuthLegalLine = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Ui.FindBrush("Muted"), Margin = new Thickness(0, 16, 0, 0) };
        AddLegalLinks(AuthLegalLine, "Devam ederek ", " metinlerini kabul etmiş olursun.");
        form.Children.Add(AuthLegalLine);

        BootArea = new Grid();
        BootSpin = new ContentControl { Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        BootArea.Children.Add(BootSpin);
        Root.Children.Add(BootArea);

        ToastHost = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 20, 20) };
        Root.Children.Add(ToastHost);

        var windowButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        var minBtn = new Button { Style = Ui.FindStyle("Btn.Plain"), Width = 46, Height = 32, Content = Ui.Icon("\uE921", 10, "Text", null) };
        minBtn.Click += OnMinimize;
        windowButtons.Children.Add(minBtn);
        MaxBtn = new Button { Style = Ui.FindStyle("Btn.Plain"), Width = 46, Height = 32, Content = Ui.Icon("\uE922", 10, "Text", null) };
        MaxBtn.Click += OnMaximize;
        windowButtons.Children.Add(MaxBtn);
        var closeBtn = new Button { Style = Ui.FindStyle("Btn.Plain"), Width = 46, Height = 32, Content = Ui.Icon("\uE8BB", 10, "Text", null) };
        closeBtn.Click += OnClose;
        windowButtons.Children.Add(closeBtn);
        Root.Children.Add(windowButtons);
    }

    /// <summary>
    /// Wraps a ContextMenu so CreateMenuItem can take it by ref; Menu must be set before the call,
    /// or Items throws a NullReferenceException.
    /// </summary>
    struct ContextMenuHolder { public ContextMenu Menu; }

    /// <summary>
    /// Builds an item whose icon is the glyph in the icon font, appends it to holder.Menu and
    /// returns it so the caller can adjust it further.
    /// </summary>
    static MenuItem CreateMenuItem(string glyph, string text, Action a, bool enabled, ref ContextMenuHolder holder)
    {
        var m = new MenuItem { Header = text, Icon = new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 14 }, IsEnabled = enabled };
        // Sender and arguments are discarded, and every click runs the action.
        m.Click += (_, _) => a();
        holder.Menu.Items.Add(m);
        return m;
    }

    /// <summary>
    /// Each instance makes its own four-column grid, so children fill row by row: six children give
    /// one full row of four and a second row of two.
    /// </summary>
    sealed class UniformGrid4 { public readonly System.Windows.Controls.Primitives.UniformGrid Grid = new() { Columns = 4, Margin = new Thickness(0, 18, 0, 0) }; }

    /// <summary>
    /// Appends one row to the avatar popup; the brush key colors both the icon and the text.
    /// </summary>
    void AddUserMenuItem(string glyph, string text, Action a, string brush = "Text")
    {
        var itm = new Button { Style = Ui.FindStyle("Btn.Plain"), Padding = new Thickness(10, 9, 10, 9) };
        var cont = new StackPanel { Orientation = Orientation.Horizontal };
        cont.Children.Add(Ui.Icon(glyph, 14, brush, new Thickness(0, 0, 12, 0)));
        cont.Children.Add(Ui.CreateText(text, 13.5, brush));
        itm.Content = cont;
        // The popup is closed before the action runs, so it is already shut by the time the action
        // does its work.
        itm.Click += (_, _) => { UserMenu.IsOpen = false; a(); };
        UserMenuItems.Children.Add(itm);
    }

    /// <summary>
    /// Keeps delegate fields alongside the instance methods that serve as their bodies;
    /// IsNodePresent, IsNodeAvailable and IsNodeSet all return the same null check.
    /// </summary>
    private sealed class LambdaCache
    {
        public static readonly LambdaCache Instance = new();

        /// <summary>
        /// These static delegates start out null until some code assigns them.
        /// </summary>
        public static Func<Game, bool> GameValidFilter;
        public static Func<DownloadJob, bool> PausedJobFilter;
        public static Func<DownloadJob, bool> NotActiveJobFilter;
        public static Func<DownloadJob, DateTime> JobFinishedSelector;
        public static Func<DownloadJob, string> JobSlugSelector;
        public static Func<JsonNode, bool> NodeAvailableFilter;
        public static Func<JsonNode, bool> NodePresentFilter;
        public static Func<JsonNode, bool> NodeSetFilter;
        public static Func<JsonNode, bool> OnlineNodeFilter;
        public static Action NoOpAction;
        public static Func<Game, bool> GameNullCheckFilter;
        public static Func<Game, bool> GameInstalledFilter;
        public static Action NoOpHandler;
        public static Func<Game, bool> FreeGameFilter;
        public static Func<Game, IEnumerable<string>> GameTagsSelector;
        public static Func<string, string> StringIdentitySelector;
        public static Func<IGrouping<string, string>, bool> GroupNonEmptyFilter;
        public static Func<IGrouping<string, string>, int> GroupCountSelector;
        public static Action RefreshAction;
        public static Func<KeyValuePair<string, Process>, bool> RunningProcessFilter;
        public static Func<DownloadJob, bool> ActiveJobFilter;
        public static Func<DownloadJob, bool> RunningJobFilter;
        public static Func<Process, bool> ProcessAliveFilter;
        public static Func<JsonNode, bool> OnlineUserFilter;

        internal bool IsPaused(DownloadJob j) => j.State == JobState.Paused;

        internal bool IsNotActive(DownloadJob j) => !j.Active;

        internal DateTime GetFinishedTime(DownloadJob j) => j.Finished;

        internal bool IsNodePresent(JsonNode u) => u != null;

        internal bool IsNodeAvailable(JsonNode u) => u != null;

        internal bool IsNodeSet(JsonNode u) => u != null;

        /// <summary>
        /// A JSON true and the string "true" both print as "true" and count as online; a missing
        /// key gives null and false, but a null node throws.
        /// </summary>
        internal bool IsOnline(JsonNode u) => u["online"]?.ToString() == "true";

        internal bool IsGameNotNull(Game g) => g != null;

        internal bool IsGameInstalled(Game g) => Installer.IsInstalled(g.Slug);

        internal void DoNothing()
        {
        }

        /// <summary>
        /// Unlike IsOnline, the node itself is null-checked, so a null entry yields false instead
        /// of throwing.
        /// </summary>
        internal bool IsUserOnline(JsonNode u) => u?["online"]?.ToString() == "true";
    }

    /// <summary>
    /// Holds one game and its sidebar controls; UpdateProgress is meant to be called repeatedly to
    /// bring them in line with the download and install state.
    /// </summary>
    private sealed class SidebarContext
    {
        public MainWindow Owner;
        public Game Game;
        public StackPanel prog;
        public ProgressBar bar;
        public TextBlock left;
        public TextBlock right;
        public StackPanel ControlPanel;
        public UniformGrid tools;
        public TextBlock status;
        public StackPanel info;

        internal void VerifyCommand() => Owner.StartInstall(Game, true, null);

        internal void OpenFolderCommand() => Owner.OpenFolder(Game);

        internal void UninstallCommand() => Owner.Uninstall(Game);

        internal void UpdateProgress()
        {
            // A null job means no download exists for this slug; that hides the progress panel and
            // lets the tools row show.
            var job = Owner.downloadManager.Find(Game.Slug);
            prog.Visibility = job != null ? Visibility.Visible : Visibility.Collapsed;
            if (job != null)
            {
                bar.Value = job.Fraction;
                // While Total is 0 the size is still unknown, so a placeholder shows in place of
                // "done / total".
                left.Text = job.Total > 0 ? Ui.Size(job.Done) + " / " + Ui.Size(job.Total) : "Hazırlanıyor…";
                // Speed and ETA are shown only for a running job with a measured speed; any other
                // case falls back to JobLabel.
                right.Text = job.State == JobState.Running && job.Speed > 0
                    ? Ui.Speed(job.Speed) + " · " + Ui.Eta(job.Eta)
                    : JobLabel(job);

                // The key joins the state with the job's hash, so buttons are rebuilt only when
                // the state or the job object changes. For example, Running to Paused swaps
                // Duraklat for Devam et, while a progress tick with the same state leaves them
                // untouched.
                var key = job.State.ToString() + job.GetHashCode();
                if (ControlPanel.Tag as string != key)
                {
                    ControlPanel.Tag = key;
                    ControlPanel.Children.Clear();
                    if (job.State == JobState.Running)
                        ControlPanel.Children.Add(Ui.Btn("Duraklat", "Btn.SmallSecondary", "\uE769", () => Owner.downloadManager.Pause(job), new Thickness(0, 0, 8, 0)));
                    else
                        ControlPanel.Children.Add(Ui.Btn("Devam et", "Btn.SmallSecondary", "\uE768", () => Owner.downloadManager.Resume(job), new Thickness(0, 0, 8, 0)));
                    ControlPanel.Children.Add(Ui.Btn("İptal", "Btn.SmallSecondary", "\uE711", () => Owner.downloadManager.Cancel(job), null));
                }
            }

            string installedVersion = Installer.InstalledVersion(Game.Slug);
            // A "partial" version marker counts as not installed, just like no version at all.
            bool installed = installedVersion != null && installedVersion != "partial";
            tools.Visibility = installed && job == null ? Visibility.Visible : Visibility.Collapsed;

            // If the game is not owned, the status shows a free-game hint or stays empty. If it is
            // installed with installed "1.0" and Game.Version "1.2", it reads "Yüklü sürüm 1.0 ·
            // yeni sürüm 1.2". An empty Game.Version shows the installed line and folder.
            if (!Owner.owned.Contains(Game.Slug))
                status.Text = Game.IsFree ? "Ücretsiz: kütüphanene ekle, istediğin zaman indir." : "";
            else if (installed)
                status.Text = installedVersion != Game.Version && Game.Version.Length > 0
                    ? "Yüklü sürüm " + installedVersion + " · yeni sürüm " + Game.Version
                    : "Yüklü · sürüm " + installedVersion + "\n" + Installer.InstallDir(Game.Slug);
            else
                status.Text = Game.Version.Length == 0
                    ? "Oyun dosyaları yakında yüklenecek."
                    : "Kurulum yeri: " + Installer.InstallDir(Game.Slug);
        }

        /// <summary>
        /// Blank values add nothing; every row, the first one included, gets a divider above it.
        /// </summary>
        internal void AddInfoRow(string k, string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return;

            var row = new DockPanel { Margin = new Thickness(0) };
            var value = Ui.CreateText(v, 13, "Text", null, new Thickness(16, 0, 0, 0));
            value.TextAlignment = TextAlignment.Right;
            value.TextWrapping = TextWrapping.Wrap;
            // The value is capped at 200 wide and wraps, and the label on the left fills the
            // remaining width.
            value.MaxWidth = 200;
            DockPanel.SetDock(value, Dock.Right);
            row.Children.Add(value);
            row.Children.Add(Ui.CreateText(k, 13, "Muted"));

            info.Children.Add(Ui.Divider(new Thickness(0, 11, 0, 11)));
            info.Children.Add(row);
        }

        internal void OpenStoreCommand() => Owner.OpenUrl(Game.Url);

        internal void OpenTrailerCommand() => Owner.OpenUrl(Game.Trailer);
    }

    private sealed class ActionButtonContext
    {
        public MainWindow Owner;
        public Game Game;
        public TextBlock TextLabel;
        public TextBlock IconLabel;
        public Button Button;
        public Action afterClick;

        internal void UpdateState()
        {
            // The act decides everything: Soon and Playing disable the button, Busy keeps it
            // enabled but hides the icon, and all three use the panel brush instead of the accent
            // brush.
            var act = Owner.ActFor(Game);
            TextLabel.Text = Owner.ActLabel(Game, act);
            IconLabel.Text = ActIcon(act);
            IconLabel.Visibility = act is GameAct.Soon or GameAct.Busy ? Visibility.Collapsed : Visibility.Visible;
            Button.IsEnabled = !(act is GameAct.Soon or GameAct.Playing);
            Button.Background = act switch
            {
                GameAct.Soon or GameAct.Playing or GameAct.Busy => Ui.FindBrush("Panel3"),
                _ => Ui.FindBrush("Accent"),
            };
        }

        /// <summary>
        /// afterClick runs only after PrimaryAction completes; if it throws, afterClick is skipped
        /// and the exception surfaces from this async void handler.
        /// </summary>
        internal async void OnActionClicked(object sender, RoutedEventArgs e)
        {
            await Owner.PrimaryAction(Game);
            afterClick?.Invoke();
        }
    }

    private sealed class GalleryState
    {
        public Grid big;
        public Button prev;
        public Button next;
        public Game Game;
        public int cur;
        public TextBlock counterText;
        public Image img;
        public Border ph;
        public List<Border> frames;

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps a 16:9 frame, so a width of 1280 gives a height of 720; the 1-unit tolerance
            // avoids resetting Height, and so starting a new layout pass, for sub-pixel
            // differences.
            double height = e.NewSize.Width * 9 / 16;
            if (double.IsNaN(big.Height) || Math.Abs(big.Height - height) > 1)
                big.Height = height;
        }

        internal void OnGalleryMouseEnter(object sender, MouseEventArgs e)
        {
            Ui.To(prev, UIElement.OpacityProperty, 1, 180);
            Ui.To(next, UIElement.OpacityProperty, 1, 180);
        }

        internal void OnGalleryMouseLeave(object sender, MouseEventArgs e)
        {
            Ui.To(prev, UIElement.OpacityProperty, 0, 220);
            Ui.To(next, UIElement.OpacityProperty, 0, 220);
        }

        internal void ShowShot(int i)
        {
            int count = Game.Shots.Count;
            if (count == 0) return;

            // Wraps one step either way: with 5 shots, -1 becomes 4 and 5 becomes 0; an index
            // already shown returns early, so nothing reloads.
            i = (i + count) % count;
            if (i == cur) return;

            cur = i;
            counterText.Text = $"{i + 1} / {count}";
            // An active animation would override a local value, so it is cleared first; only then
            // does setting Opacity to 0 take effect.
            img.BeginAnimation(UIElement.OpacityProperty, null);
            img.Opacity = 0;
            Ui.SetImage(img, Game.Shots[i], 1600, ph);

            for (int k = 0; k < frames.Count; k++)
            {
                frames[k].BorderBrush = k == i ? Ui.FindBrush("Text") : Brushes.Transparent;
                frames[k].Opacity = k == i ? 1 : 0.55;
            }
            // There may be fewer frames than shots, so the index is checked before scrolling the
            // frame into view.
            if (i < frames.Count)
                frames[i].BringIntoView();
        }

        internal void ShowPrevious(object sender, RoutedEventArgs e) => ShowShot(cur - 1);

        internal void ShowNext(object sender, RoutedEventArgs e) => ShowShot(cur + 1);
    }

    /// <summary>
    /// One per thumbnail; idx is its shot index in the shared GalleryState.
    /// </summary>
    private sealed class ShotFrame
    {
        public int idx;
        public Border frame;
        public GalleryState Gallery;

        internal void OnThumbnailClick(object sender, MouseButtonEventArgs e) => Gallery.ShowShot(idx);

        internal void OnThumbnailMouseEnter(object sender, MouseEventArgs e)
        {
            // The selected frame keeps full opacity; only the others brighten from 0.55 to 0.9 on
            // hover.
            if (idx != Gallery.cur)
                Ui.To(frame, UIElement.OpacityProperty, 0.9, 150);
        }

        internal void OnThumbnailMouseLeave(object sender, MouseEventArgs e)
        {
            if (idx != Gallery.cur)
                Ui.To(frame, UIElement.OpacityProperty, 0.55, 200);
        }
    }

    /// <summary>
    /// Binds one invite node so the Accept and Decline buttons can call the owner without closures.
    /// </summary>
    private sealed class InviteContext
    {
        public JsonNode node;
        public MainWindow Owner;

        internal void Accept() => Owner.AcceptInvite(node);

        internal void Decline() => Owner.DeclineInvite(node);
    }

    private sealed class TabBuilder
    {
        public string group;
        public ContentControl content;
        public StackPanel bar;
        public MainWindow Owner;
        public Game Game;

        internal void AddTab(string title, Func<FrameworkElement> build, bool first = false)
        {
            var rb = new RadioButton { Style = Ui.FindStyle("Tab"), Content = title, GroupName = group };
            // The page is built anew each time the tab is checked, so switching back discards the
            // earlier instance.
            rb.Checked += (_, _) =>
            {
                var page = build();
                content.Content = page;
                Ui.FadeIn(page, 8, 260, 0);
            };
            bar.Children.Add(rb);

            if (first)
            {
                // The first tab selects itself on load only when no page is shown yet, so a later
                // Loaded event does not override the user's choice.
                rb.Loaded += (_, _) =>
                {
                    if (content.Content == null)
                        rb.IsChecked = true;
                };
            }
        }

        /// <summary>
        /// These getters are passed to AddTab as build functions.
        /// </summary>
        internal FrameworkElement GetAboutTab() => Owner.AboutTab(Game);

        internal FrameworkElement GetFeaturesTab() => Owner.FeaturesTab(Game);

        internal FrameworkElement GetRequirementsTab() => Owner.RequirementsTab(Game);

        internal FrameworkElement GetWarningTab() => Owner.WarningTab(Game);
    }
}
