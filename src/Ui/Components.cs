/*
 * Builds WPF elements for the user interface from the application's resource dictionary: text,
 * buttons, badges, cards, avatars, skeleton placeholders, spinners and cover pictures, and formats
 * byte sizes, speeds and remaining times. Picture creates a grid whose Tag holds its inner Image,
 * which PictureImage and HoverZoom read back, and SetImage fills that image later and discards
 * results that are no longer current. Two static members are shared across calls: the single
 * animated Shimmer brush and the chains table that queues Animate calls per element. Resource
 * lookups need Application.Current with the expected keys already loaded, and the animation
 * helpers expect to run on the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PelreVio;

/// <summary>UI yardımcıları — ikonlar, avatarlar, skeleton, spinner, animasyonlar, indirme ölçüleri.</summary>
public static class Ui
{
    /// <summary>
    /// Looks only in the application-level dictionary, not in any element's resources, so every key
    /// passed here must be defined at application level.
    /// </summary>
    public static Brush FindBrush(string key) => (Brush)Application.Current.Resources[key];
    public static Style FindStyle(string key) => (Style)Application.Current.Resources[key];
    public static FontFamily IconFont => (FontFamily)Application.Current.Resources["IconFont"];
    public static FontFamily Display => (FontFamily)Application.Current.Resources["DisplayFont"];
    /// <summary>Dize kültürü — Türkçe harf kuralları (İ/ı, i/I) burada sabit.</summary>
    public static readonly System.Globalization.CultureInfo Culture = new("tr-TR");

    // ---- İkon glifleri (Segoe MDL2) ----

    public const string IcStore = "\uE719";
    /// <summary>
    /// These glyph strings are meant to be shown in a TextBlock whose FontFamily is IconFont, as
    /// Icon and Btn do.
    /// </summary>
    public const string IcLibrary = "\uE8F1";
    public const string IcDownload = "\uE896";
    public const string IcFriends = "\uE716";
    public const string IcSettings = "\uE713";
    public const string IcPlay = "\uE768";
    public const string IcPause = "\uE769";
    public const string IcClose = "\uE711";
    public const string IcSearch = "\uE721";
    public const string IcMore = "\uE712";
    public const string IcFolder = "\uE838";
    public const string IcDelete = "\uE74D";
    public const string IcCheck = "\uE73E";
    public const string IcAdd = "\uE710";
    public const string IcAddFriend = "\uE8FA";
    public const string IcBack = "\uE72B";
    public const string IcNext = "\uE72A";
    public const string IcInfo = "\uE946";
    public const string IcWarn = "\uE7BA";
    public const string IcError = "\uEA39";
    public const string IcShield = "\uE83D";
    public const string IcGame = "\uE7FC";
    public const string IcRefresh = "\uE72C";
    public const string IcSignOut = "\uE7E8";
    public const string IcGlobe = "\uE774";
    public const string IcUp = "\uE74A";
    public const string IcMail = "\uE715";
    public const string IcClock = "\uE823";
    public const string IcPeople = "\uE125";
    public const string IcCloud = "\uE753";
    public const string IcChevronDown = "\uE70D";
    public const string IcUser = "\uE77B";
    public const string IcVerify = "\uE9F5";
    public const string IcLink = "\uE71B";
    public const string IcStar = "\uE734";

    /// <summary>
    /// ColorConverter accepts alpha-prefixed forms such as "#26FFFFFF" as used by Chip. Freezing
    /// makes the brush immutable, so it can be shared without copies.
    /// </summary>
    public static SolidColorBrush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// A null brush leaves Foreground unset so it is inherited; wrapping and ellipsis trimming are
    /// exclusive, so a non-wrapping line is cut with "…" instead of overflowing.
    /// </summary>
    public static TextBlock CreateText(string text, double size = 14, string? brush = "Text",
        FontWeight? weight = null, Thickness? m = null, bool wrap = false)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, Margin = m ?? new Thickness(0) };
        if (brush != null) t.Foreground = FindBrush(brush);
        if (wrap) t.TextWrapping = TextWrapping.Wrap; else t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    public static TextBlock Heading(string text, double size = 28, Thickness? m = null)
        => new() { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = FindBrush("Text"), Margin = m ?? new Thickness(0, 0, 0, 18) };

    public static TextBlock DisplayText(string text, double size, Thickness? m = null)
        => new() { Text = text, FontSize = size, FontFamily = Display, Foreground = Brushes.White, Margin = m ?? new Thickness(0), TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>Metin ikonu (Segoe MDL2).</summary>
    public static TextBlock Icon(string glyph, double size = 16, string? brush = "Text", Thickness? m = null)
    {
        var t = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = size, VerticalAlignment = VerticalAlignment.Center, Margin = m ?? new Thickness(0) };
        if (brush != null) t.Foreground = FindBrush(brush);
        return t;
    }

    /// <summary>
    /// With an icon the content becomes a horizontal icon+text panel; the 9px gap after the icon is
    /// added only when text is non-empty, so an icon-only button stays centred. Text must not be
    /// null because its Length is read.
    /// </summary>
    public static Button Btn(string text, string style = "Btn.Primary", string? icon = null, Action? click = null, Thickness? m = null)
    {
        var b = new Button { Style = FindStyle(style), Margin = m ?? new Thickness(0) };
        if (icon != null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = icon, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, text.Length > 0 ? 9 : 0, 0) });
            if (text.Length > 0) sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            b.Content = sp;
        }
        else b.Content = text;
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The glyph is set as plain string content, so the Btn.Icon style decides how it is rendered.
    /// </summary>
    public static Button IconBtn(string glyph, string tip, Action click, double size = 36)
    {
        var b = new Button { Style = FindStyle("Btn.Icon"), Content = glyph, ToolTip = tip, Width = size, Height = size };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Renkli rozet (badge).</summary>
    public static Border Badge(string text, string bg = "Gold", string fg = "#1B1405", double size = 11)
    {
        // A value starting with '#' is parsed as a colour through Hex, anything else is treated as
        // a resource key, so the defaults use a key for the background and a literal colour for
        // the text.
        var bd = new Border { Background = bg.StartsWith('#') ? Hex(bg) : FindBrush(bg), CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center };
        bd.Child = new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = size, Foreground = fg.StartsWith('#') ? Hex(fg) : FindBrush(fg) };
        return bd;
    }

    /// <summary>Küçük etiket rozeti (chip).</summary>
    public static Border Chip(string text)
    {
        // Both colours are translucent white, so the chip takes on the tint of whatever lies
        // behind it; the right and bottom margins space chips laid out in a wrapping panel.
        var bd = new Border { Background = Hex("#26FFFFFF"), CornerRadius = new CornerRadius(5), Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 6, 6) };
        bd.Child = new TextBlock { Text = text, FontSize = 12, Foreground = Hex("#E6FFFFFF"), FontWeight = FontWeights.SemiBold };
        return bd;
    }

    /// <summary>Standart kart çerçevesi — arka plan + ince sınır + köşe yumuşatma.</summary>
    public static Border Card(UIElement child, Thickness? pad = null, Thickness? m = null, double radius = 14)
        => new Border { Background = FindBrush("Panel"), BorderBrush = FindBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius), Padding = pad ?? new Thickness(22), Margin = m ?? new Thickness(0, 0, 0, 16), Child = child };

    /// <summary>İnce, düşük kontrast ayırıcı.</summary>
    public static Border Divider(Thickness? m = null) => new() { Height = 1, Background = FindBrush("Line"), Margin = m ?? new Thickness(0, 12, 0, 12) };

    /// <summary>Büyük harf etiket başlığı.</summary>
    public static TextBlock Overline(string text, Thickness? m = null) => new()
    {
        Text = text.ToUpper(Culture), FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = FindBrush("Subtle"), Margin = m ?? new Thickness(0, 0, 0, 10)
    };

    // ---- Avatar ----

    static readonly string[][] AvatarColors =
    [
        ["#E5484D","#8E1F3A"], ["#3E8BFF","#5B2BD6"], ["#2BC48A","#127A6A"], ["#F5A524","#C2410C"],
        ["#C056F5","#5B2BD6"], ["#14B8C6","#1F5FBF"], ["#F0577D","#9D2C8F"], ["#86C232","#2F7A3C"],
    ];

    /// <summary>
    /// Splits on underscore, dot, hyphen and space; with two or more parts it takes the first
    /// letter of the first two, otherwise the first two characters. For example, "dark_knight"
    /// gives "DK", "ab" gives "AB", "x" gives "X", and an empty name gives "". Turkish upper-casing
    /// turns "ik" into "İK".
    /// </summary>
    public static string Initials(string name)
    {
        var parts = name.Split(['_', '.', '-', ' '], StringSplitOptions.RemoveEmptyEntries);
        var s = parts.Length >= 2 ? $"{parts[0][0]}{parts[1][0]}" : name.Length >= 2 ? name[..2] : name;
        return s.ToUpper(Culture);
    }

    public static FrameworkElement Avatar(string name, double size = 40, string? status = null)
    {
        // hashCode (Java) ile stabil renk
        var h = 0;
        // Same name always yields the same colour pair: "ab" gives 97*31+98 = 3105, and 3105 % 8 =
        // 1 picks the second pair. The remainder lies strictly between -8 and 8, so Math.Abs
        // cannot overflow even when the wrapped hash is int.MinValue.
        foreach (var c in name.ToLowerInvariant()) h = unchecked(h * 31 + c);
        var pair = AvatarColors[Math.Abs(h % AvatarColors.Length)];
        var g = new Grid { Width = size, Height = size };
        g.Children.Add(new Ellipse { Fill = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(pair[0]), (Color)ColorConverter.ConvertFromString(pair[1]), 45) });
        g.Children.Add(new TextBlock
        {
            Text = Initials(name), Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = size * 0.36,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        // The status dot scales with the avatar but never drops below 10px: at size 40 it is 12px
        // with a 2.4px ring in the Bg brush that separates it from the circle.
        if (status != null)
        {
            double d = Math.Max(10, size * 0.3);
            g.Children.Add(new Ellipse
            {
                Width = d, Height = d, Fill = FindBrush(StatusBrush(status)),
                Stroke = FindBrush("Bg"), StrokeThickness = Math.Max(2, size * 0.06),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -1, -1)
            });
        }
        return g;
    }

    /// <summary>Arkadaş durum değerini durum fırçası anahtarına çevirir.</summary>
    public static string StatusBrush(string status) => status switch
    {
        "ingame" or "lobby" or "playing" => "Ok",
        "online" => "Ok",
        "away" => "Warn",
        _ => "Subtle"
    };

    // ---- Skeleton ----

    public static Brush Shimmer
    {
        // Built lazily once and shared by every Skeleton and Picture placeholder, so a single
        // running animation drives all of them. It stays animated and cannot be frozen, so it
        // belongs to the thread that first reads it.
        get
        {
            // The brush is stored before the animation starts, so later reads return the same
            // instance instead of starting another animation.
            if (shimmer != null) return shimmer;
            var tt = new TranslateTransform();
            var b = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                RelativeTransform = tt,
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(26, 26, 32), 0.3),
                    new GradientStop(Color.FromRgb(39, 39, 47), 0.5),
                    new GradientStop(Color.FromRgb(26, 26, 32), 0.7)
                },
                SpreadMethod = GradientSpreadMethod.Pad
            };
            shimmer = b;
            // The relative transform slides the highlight band from one width to the left to one
            // width to the right every 1.5 seconds, forever.
            tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(1.5)) { RepeatBehavior = RepeatBehavior.Forever });
            return shimmer;
        }
    }
    static LinearGradientBrush? shimmer;

    /// <summary>
    /// Fixed width and height with left alignment, so the placeholder keeps its size instead of
    /// stretching across the container.
    /// </summary>
    public static Border Skeleton(double w, double h, double r = 8, Thickness? m = null)
        => new Border { Width = w, Height = h, CornerRadius = new CornerRadius(r), Background = Shimmer, Margin = m ?? new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };

    // ---- Spinner ----

    public static FrameworkElement Spinner(double size = 30, string brush = "Accent")
    {
        // StrokeDashArray is measured in multiples of StrokeThickness, so the ring's centre-line
        // circumference π·(size−th) is divided by th. At size 30, th = 3 and arc ≈ 28.3; the dash
        // is ≈ 7.9 units, about 28% of the ring, and a gap as long as the full circle leaves
        // exactly one dash.
        double th = Math.Max(2.5, size / 10);
        double arc = Math.PI * (size - th) / th; // çevre, çizgi kalınlığı biriminde
        var g = new Grid { Width = size, Height = size, RenderTransformOrigin = new Point(0.5, 0.5) };
        g.Children.Add(new Ellipse { Stroke = Hex("#22FFFFFF"), StrokeThickness = th });
        g.Children.Add(new Ellipse { Stroke = FindBrush(brush), StrokeThickness = th, StrokeDashArray = { arc * 0.28, arc }, StrokeDashCap = PenLineCap.Round });
        var rt = new RotateTransform();
        g.RenderTransform = rt;
        // The grid rotates around its centre, set through RenderTransformOrigin, once every 0.85
        // seconds.
        rt.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.85)) { RepeatBehavior = RepeatBehavior.Forever });
        return g;
    }

    public static FrameworkElement Loading(string text = "Yükleniyor…")
    {
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 80, 0, 80) };
        var sp2 = Spinner(36);
        sp2.HorizontalAlignment = HorizontalAlignment.Center;
        sp.Children.Add(sp2);
        // The text must stay the second child because the next line casts Children[1] to TextBlock
        // to centre it.
        sp.Children.Add(CreateText(text, 13, "Muted", null, new Thickness(0, 14, 0, 0)));
        ((TextBlock)sp.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
        return sp;
    }

    // ---- Animations ----

    public static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>Yuvarlatılmış köşelerde içeriği kırp (resim/ızgara taşmasın).</summary>
    public static void RoundClip(FrameworkElement fe, double r)
    {
        // The clip is only computed when SizeChanged fires, so the element is unclipped until its
        // first layout; each call adds another handler.
        void SetClip() => fe.Clip = new RectangleGeometry(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight), r, r);
        fe.SizeChanged += (_, _) => SetClip();
    }

    /// <summary>Kapak resmi kabı — ImageCache'ten gelen bitmap fade-in ile gösterilir; yüklenemezse gradyan kalır.</summary>
    public static Grid Picture(string url, double radius = 12, int decodeWidth = 0, Stretch stretch = Stretch.UniformToFill)
    {
        // The shimmer placeholder sits under an image that starts at opacity 0. The ScaleTransform
        // is created here because HoverZoom casts RenderTransform to it, and Tag holds the Image
        // for PictureImage.
        var g = new Grid { ClipToBounds = true };
        var ph = new Border { Background = Shimmer };
        g.Children.Add(ph);
        var img = new Image
        {
            Stretch = stretch, Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1)
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
        g.Children.Add(img);
        g.Tag = img;
        if (radius > 0) RoundClip(g, radius);
        // Deliberately not awaited: the grid is returned at once and the image appears when
        // loading finishes.
        _ = SetImage(img, url, decodeWidth, ph);
        return g;
    }

    /// <summary>
    /// Works only on grids made by Picture; any other Tag makes the cast throw.
    /// </summary>
    public static Image PictureImage(Grid picture) => (Image)picture.Tag;

    /// <summary>URL'deki resmi çekip fade-in ile göster ve yer tutucuyu gizle; yüklenemezse yer tutucuya gradyan konur.</summary>
    public static async Task SetImage(Image img, string url, int decodeWidth = 0, UIElement? placeholder = null)
    {
        img.Tag = url; // en son istenen resim: geç biten eski bir yükleme onun yerine geçmesin
        var src = await ImageCache.Get(url, decodeWidth);
        // If SetImage was called again on the same image while this one waited, Tag now holds the
        // newer URL and this result is dropped. For example, A then B with A finishing last leaves
        // B shown.
        if (!Equals(img.Tag, url)) return;
        // On failure the shimmer on a Border placeholder is replaced by a static dark gradient,
        // which also stops that placeholder's animation; the image stays invisible.
        if (src == null)
        {
            if (placeholder is Border b)
                b.Background = new LinearGradientBrush(Color.FromRgb(36, 24, 28), Color.FromRgb(18, 18, 22), 60);
            return;
        }
        img.Source = src;
        // The image fades in over 320 ms from the value set here, and the placeholder is then
        // collapsed so it no longer takes part in layout.
        img.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));
        if (placeholder != null) placeholder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces any existing RenderTransform, so calling this on a card after HoverZoom discards
    /// the hover lift. Opacity is set to 0 directly so the element stays hidden during delayMs
    /// before the animation begins.
    /// </summary>
    public static void FadeIn(FrameworkElement el, double dy = 14, int ms = 300, int delayMs = 0)
    {
        var tt = new TranslateTransform(0, dy);
        el.RenderTransform = tt;
        el.Opacity = 0;
        var begin = TimeSpan.FromMilliseconds(delayMs);
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)) { BeginTime = begin, EasingFunction = EaseOut });
        tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(dy, 0, TimeSpan.FromMilliseconds(ms)) { BeginTime = begin, EasingFunction = EaseOut });
    }

    /// <summary>
    /// Without a From value the animation starts from the current animated value, so an interrupted
    /// hover reverses smoothly. This overload covers transforms and brushes; the next covers
    /// elements.
    /// </summary>
    public static void To(Animatable target, DependencyProperty dp, double to, int ms = 220)
        => target.BeginAnimation(dp, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = EaseOut });
    public static void To(UIElement target, DependencyProperty dp, double to, int ms = 220)
        => target.BeginAnimation(dp, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = EaseOut });

    /// <summary>
    /// A weak table, so a queued entry does not keep a removed element alive; each entry holds the
    /// task of the element's last queued animation.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UIElement, Task> chains = new();

    /// <summary>Sıralı animasyonlar: aynı öğedeki bir sonraki animasyon öncekinin bitişini bekler.</summary>
    public static void Animate(UIElement target, DependencyProperty dp, double from, double to, int ms, IEasingFunction? ease, Action<object?>? done = null)
    {
        // The new completion source becomes the tail before the previous one is awaited, so calls
        // A, B, C on one element run strictly in that order. The continuation uses the caller's
        // synchronization context, so this must be called from the UI thread; done receives the
        // animation clock.
        var prev = chains.TryGetValue(target, out var t) ? t : Task.CompletedTask;
        var finished = new TaskCompletionSource();
        chains.AddOrUpdate(target, finished.Task);
        prev.ContinueWith(_ =>
        {
            var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease ?? EaseOut };
            a.Completed += (clock, _) => { done?.Invoke(clock); finished.TrySetResult(); };
            target.BeginAnimation(dp, a);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Fırçayı renk geçişiyle değiştirir.</summary>
    public static void To(DependencyObject target, DependencyProperty dp, Brush to, int ms)
    {
        // A fresh brush is animated because the current one may be a frozen resource brush. A
        // non-solid current value starts from Transparent, and a non-solid target fades to
        // Transparent.
        var brush = new SolidColorBrush((target.GetValue(dp) as SolidColorBrush)?.Color ?? Colors.Transparent);
        target.SetValue(dp, brush);
        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation((to as SolidColorBrush)?.Color ?? Colors.Transparent, TimeSpan.FromMilliseconds(ms)) { EasingFunction = EaseOut });
    }

    /// <summary>Kart hover'da resmi hafif yakınlaştır + kartı yukarı kaldır.</summary>
    public static void HoverZoom(FrameworkElement card, Grid picture, double zoom = 1.06)
    {
        // The picture must come from Picture so its image has a ScaleTransform; the card's
        // RenderTransform is replaced by the lift transform, and the zoom runs slower than the 4px
        // lift.
        var st = (ScaleTransform)PictureImage(picture).RenderTransform;
        var lift = new TranslateTransform();
        card.RenderTransform = lift;
        card.MouseEnter += (_, _) => { To(st, ScaleTransform.ScaleXProperty, zoom, 380); To(st, ScaleTransform.ScaleYProperty, zoom, 380); To(lift, TranslateTransform.YProperty, -4, 220); };
        card.MouseLeave += (_, _) => { To(st, ScaleTransform.ScaleXProperty, 1, 380); To(st, ScaleTransform.ScaleYProperty, 1, 380); To(lift, TranslateTransform.YProperty, 0, 260); };
    }

    /// <summary>Görselin ortalama rengi ("#RRGGBB") — vitrin parıltısı kapaktan renk alır.</summary>
    public static string ExtractHex(BitmapSource src)
    {
        // Conversion to Bgra32 fixes the byte order as blue, green, red, alpha, which the loop
        // relies on; alpha is ignored. One red and one blue pixel give r = b = 255/2 = 127 by
        // integer division, so "#7F007F". Max(1, …) avoids division by zero on an empty image.
        var bmp = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var px = new byte[bmp.PixelWidth * bmp.PixelHeight * 4];
        bmp.CopyPixels(px, bmp.PixelWidth * 4, 0);
        long b = 0, g = 0, r = 0, n = Math.Max(1, px.Length / 4);
        for (int i = 0; i < px.Length; i += 4) { b += px[i]; g += px[i + 1]; r += px[i + 2]; }
        return $"#{r / n:X2}{g / n:X2}{b / n:X2}";
    }

    /// <summary>Renkten taban rengine (ör. "121214") sönen parıltı fırçası; görsel yoksa düz taban rengi.</summary>
    public static Brush TintBrush(string hex, string baseHex, ImageSource? source)
    {
        // Accepts colours with or without a leading '#', so "121214" and "#121214" both parse.
        static Color C(string h) => (Color)ColorConverter.ConvertFromString(h.StartsWith('#') ? h : "#" + h);
        var bg = C(baseHex);
        // With no image the result is the flat base colour; otherwise the tint glows from the
        // lower left and fades to half-transparent base at 0.6 and fully transparent at the edge.
        if (source == null) return new SolidColorBrush(bg);
        var tint = C(hex);
        return new RadialGradientBrush
        {
            GradientOrigin = new Point(0.2, 0.9), Center = new Point(0.2, 0.9), RadiusX = 0.9, RadiusY = 1.1,
            GradientStops =
            {
                new GradientStop(tint, 0),
                new GradientStop(Color.FromArgb(0x80, bg.R, bg.G, bg.B), 0.6),
                new GradientStop(Color.FromArgb(0, bg.R, bg.G, bg.B), 1)
            }
        };
    }

    /// <summary>
    /// A direction of 270 degrees with the given depth places the shadow straight below the
    /// element.
    /// </summary>
    public static DropShadowEffect Shadow(double blur = 30, double opacity = 0.45, double depth = 8)
        => new DropShadowEffect { BlurRadius = blur, ShadowDepth = depth, Direction = 270, Opacity = opacity, Color = Colors.Black };

    /// <summary>Lerp tabanlı pürüzsüz fare tekerleği kaydırma — ScrollViewer'a takar (CompositionTarget.Rendering).</summary>
    public static void SmoothScroll(ScrollViewer sv)
    {
        // Target and running are captured per ScrollViewer, so each viewer keeps its own scrolling
        // state.
        double target = 0;
        bool running = false;
        void Tick(object? s, EventArgs e)
        {
            double cur = sv.VerticalOffset;
            // Each frame covers 22% of the remaining distance: from 0 toward 100 the offset goes
            // 22, 39.2, 52.6 … and snaps to the target once within 0.6px, which also unhooks the
            // frame handler.
            double next = cur + (target - cur) * 0.22;
            if (Math.Abs(target - next) < 0.6) { next = target; CompositionTarget.Rendering -= Tick; running = false; }
            sv.ScrollToVerticalOffset(next);
        }
        sv.PreviewMouseWheel += (_, e) =>
        {
            if (e.Handled) return; // başka bir kaydırıcı olayı yuttuysa karışma
            // önizleme önce dıştan geçer: imlecin altında kayabilen bir iç kaydırıcı varsa tekerlek onun
            for (var d = e.OriginalSource as DependencyObject; d != null && d != sv; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is ScrollViewer inner && inner.ScrollableHeight > 0) return;
            // When idle, the target restarts from the real offset, so scrolling after a scrollbar
            // drag continues from where the view is.
            if (!running) target = sv.VerticalOffset;
            // One standard wheel notch (Delta 120) moves 132px; the target is clamped so it never
            // goes below 0 or past ScrollableHeight.
            target = Math.Clamp(target - e.Delta * 1.1, 0, sv.ScrollableHeight);
            // Marking the event handled stops the viewer's own wheel scrolling from jumping on top
            // of the animation.
            e.Handled = true;
            if (!running) { running = true; CompositionTarget.Rendering += Tick; }
        };
        // Rendering is a static event, so the handler is removed on unload to stop ticks for a
        // viewer that is no longer shown.
        sv.Unloaded += (_, _) => { if (running) { CompositionTarget.Rendering -= Tick; running = false; } };
    }

    /// <summary>Pürüzsüz tekerlek kaydırmalı dikey sayfa kapsayıcısı.</summary>
    public static ScrollViewer PageScroller(UIElement content)
    {
        // Not focusable, so clicking the page does not move keyboard focus to the scroller itself.
        var sc = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
            CanContentScroll = false, // piksel-piksel kaydırma
            Focusable = false
        };
        SmoothScroll(sc);
        return sc;
    }

    public static void Hand(FrameworkElement fe) => fe.Cursor = Cursors.Hand;

    // ---- Format ----

    public static string Size(long bytes)
    {
        // Binary units with Turkish formatting: 1,610,612,736 bytes gives "1,5 GB", 5,000,000
        // bytes gives "5 MB", and anything under 1024 is shown as whole bytes.
        if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("0.0#", Culture) + " GB";
        if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("0", Culture) + " MB";
        if (bytes >= 1024L) return (bytes / 1024.0).ToString("0", Culture) + " KB";
        return bytes + " B";
    }

    /// <summary>
    /// Speeds below 1 MB/s are shown in whole KB, for example 2048 gives "2 KB/sn", while 3,145,728
    /// gives "3,0 MB/sn".
    /// </summary>
    public static string Speed(double bps)
    {
        if (bps >= 1048576) return (bps / 1048576.0).ToString("0.0", Culture) + " MB/sn";
        return (bps / 1024.0).ToString("0", Culture) + " KB/sn";
    }

    /// <summary>
    /// Times under one second show a dash. Hours use truncated TotalHours so days are folded in,
    /// and the seconds are dropped: 3725 seconds gives "1 sa 2 dk", 125 seconds gives "2 dk 5 sn".
    /// </summary>
    public static string Eta(TimeSpan t)
    {
        if (t.TotalSeconds < 1) return "—";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} sa {t.Minutes} dk";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} dk {t.Seconds} sn";
        return $"{t.Seconds} sn";
    }
}
