using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PelreVio;

public partial class MainWindow : Window
{
    private bool registerMode;
    private bool libInstalledOnly;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private DispatcherTimer? heroTimer;
    private const double CardW = 288;
    private string? pendingLink;
    private readonly bool testMode;
    private Action<DownloadJob>? pageDownloadHook;
    private Action? pageSocialHook;
    private JsonObject? friendsData;
    private bool socialBusy;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    // ---------------- Auth ----------------
    private async System.Threading.Tasks.Task LoadAuthArt()
    {
        try
        {
            if (storeOrder.Count == 0) await LoadStore();
            var g = storeOrder.FirstOrDefault(x => x.Featured) ?? storeOrder.FirstOrDefault();
            if (g == null) return;
            AuthGameTitle.Text = g.Title.ToUpper(Ui.Culture);
            AuthGameTag.Text = g.Tagline;
            AuthGameBadge.Visibility = Visibility.Visible;
            var img = await ImageCache.Get(g.Hero, 1920);
            if (img == null) return;
            AuthBg.Source = img;
            AuthBg.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.9, TimeSpan.FromMilliseconds(900)));
            var ken = new DoubleAnimation(1.08, 1.0, TimeSpan.FromSeconds(24)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            AuthBgScale.BeginAnimation(ScaleTransform.ScaleXProperty, ken);
            AuthBgScale.BeginAnimation(ScaleTransform.ScaleYProperty, ken);
        }
        catch { /* atmosfer onu yakar, patlamaz */ }
    }

    private void ShowAuth(bool register = false)
    {
        HideOverlay(BootArea);
        MainArea.Visibility = Visibility.Collapsed;
        AuthArea.Visibility = Visibility.Visible;
        Ui.FadeIn(AuthArea, 0, 400);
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
        if (LoginPanel == null) return; // kurulum içindeki ilk IsChecked atamaları şablon hazır olmadan geçer
        SetAuthMode(sender == TabRegister);
    }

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
            foreach (var (ms, x) in new[] { (0, 0.0), (60, -7.0), (120, 6.0), (180, -4.0), (240, 3.0), (360, 0.0) })
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            shake.BeginAnimation(TranslateTransform.XProperty, anim);
        }
    }

    private void OnAuthKey(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnAuthSubmit(sender, e); }

    private async void OnAuthSubmit(object sender, RoutedEventArgs e)
    {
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

        AuthBtn.IsEnabled = false;
        AuthBtnText.Visibility = Visibility.Hidden;
        AuthBtnSpin.Visibility = Visibility.Visible;
        try
        {
            if (registerMode)
            {
                await api.Register(RMail.Text.Trim(), RFirst.Text.Trim(), RLast.Text.Trim(), RNick.Text.Trim(), RPass.Password);
                RPass.Clear(); RPass2.Clear();
                Toast("Hoş geldin, " + api.Nickname + "!", "Hesabın oluşturuldu.", "success");
            }
            else
            {
                await api.Login(LUser.Text.Trim(), LPass.Password);
                LPass.Clear();
            }
            await EnterMain();
        }
        catch (Exception ex) { AuthError(ex.Message); }
        finally
        {
            AuthBtn.IsEnabled = true;
            AuthBtnText.Visibility = Visibility.Visible;
            AuthBtnSpin.Visibility = Visibility.Collapsed;
        }
    }

    // ---------------- Game detail ----------------
    private async System.Threading.Tasks.Task ShowGame(string slug)
    {
        var key = currentKey;
        Game? g = games.TryGetValue(slug, out var cur) && cur.HasDetail ? cur : null;
        if (g == null)
        {
            SetPage(DetailSkeleton());
            try { g = await GetDetail(slug); }
            catch (Exception ex)
            {
                if (currentKey == key) SetPage(ErrorState("Oyun yüklenemedi", ex.Message, () => ShowGame(slug)));
                return;
            }
            if (currentKey != key) return;
            if (g == null)
            {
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
        foreach (var gn in g.Genre.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            chips.Children.Add(Ui.Chip(gn));
        heroBody.Children.Add(chips);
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

        if (g.Shots.Count > 0) left.Children.Add(Gallery(g));
        left.Children.Add(Tabs(g));

        var sidebar = Sidebar(g);
        Grid.SetColumn(sidebar, 2);
        sidebar.Margin = new Thickness(0, -230, 24, 0);
        sidebar.VerticalAlignment = VerticalAlignment.Top;
        body.Children.Add(sidebar);
        page.Children.Add(body);

        SetPage(Ui.PageScroller(page));
    }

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
        var ctx = new GameRowContext { Owner = this, Game = g };
        var card = new StackPanel();
        var border = new Border { Background = Ui.FindBrush("Panel"), BorderBrush = Ui.FindBrush("Line2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(22), Effect = Ui.Shadow(40, .6, 10), Child = card };
        var cover = Ui.Picture(g.Cover, 12, 700, Stretch.UniformToFill);
        cover.Height = 172.125;
        card.Children.Add(cover);
        var priceRow = new DockPanel { Margin = new Thickness(0, 20, 0, 16) };
        if (g.Age.Length > 0)
        {
            var age = Ui.Badge(g.Age, "Panel3", "Text", 12);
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
        ctx.tools.Children.Add(ToolButton("\uE9F5", "Doğrula", ctx.StartInstallCommand));
        ctx.tools.Children.Add(ToolButton("\uE838", "Klasör", ctx.OpenFolderCommand));
        ctx.tools.Children.Add(ToolButton("\uE74D", "Kaldır", ctx.UninstallCommand));
        card.Children.Add(ctx.tools);

        ctx.status = Ui.CreateText("", 12, "Subtle", null, new Thickness(0, 12, 0, 0), true);
        card.Children.Add(ctx.status);
        ctx.UpdateProgress();
        pageUpdaters.Add(ctx.UpdateProgress);

        // Bilgi satırları
        ctx.info = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        ctx.AddInfoRow("Geliştirici", g.Developer);
        ctx.AddInfoRow("Yayıncı", "PelreVio");
        ctx.AddInfoRow("Tür", g.Genre);
        ctx.AddInfoRow("Oyuncu", g.Players.Length > 0 ? g.Players : $"{g.MaxPlayers} oyuncuya kadar");
        ctx.AddInfoRow("Boyut", g.SizeBytes > 0 ? Ui.Size(g.SizeBytes) : "");
        ctx.AddInfoRow("Sürüm", g.Version.Length > 0 ? g.Version : "Yakında");
        ctx.AddInfoRow("Diller", g.Languages);
        card.Children.Add(ctx.info);

        var links = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        links.Children.Add(Ui.Btn("Web sayfası", "Btn.SmallSecondary", "\uE774", ctx.OpenStoreCommand, new Thickness(0, 0, 8, 8)));
        if (g.Trailer.Length > 0) links.Children.Add(Ui.Btn("Fragman", "Btn.SmallSecondary", "\uE768", ctx.OpenTrailerCommand, new Thickness(0, 0, 8, 8)));
        card.Children.Add(links);

        return border;
    }
}
