/*
 * Builds the store's visual pieces in code: a rotating hero slideshow with a thumbnail strip, game
 * cards, placeholder cards, a loading skeleton and empty or error states. It also holds a scripted
 * UI test that walks through login, store, game page, library, downloads, friends, settings and a
 * deep link, saving screenshots along the way. The hero keeps its state in locals captured by the
 * nested ApplySlide function, such as the current index and which of two image buffers is next in
 * front. The shared heroTimer field is stopped and replaced on every slide change. Images load
 * asynchronously through ImageCache and are applied only if their slide is still current.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PelreVio;
 
public partial class MainWindow : Window
{
        // =====================================================================
        //  SAYFALAR
        // =====================================================================

        // --- ana sayfa slayt gösterisi (Epic tarzı tam genişlik) ---
        FrameworkElement BuildHero(List<Game> items)
        {
            const int H = 480;    // slayt yüksekliği
            const int PW = 260;   // sağdaki ince önizleme şeridi genişliği
            var root = new Grid { Height = H, Margin = new Thickness(0, 4, 0, 0) };
            root.ColumnDefinitions.Add(new ColumnDefinition());
            // With a single item the gap and strip columns get zero width, so the stage fills the
            // whole row; the strip itself is also left out below.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(items.Count > 1 ? 16 : 0) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(items.Count > 1 ? PW : 0) });

            // SOL (asıl sahne): oyunun anlaşılmasını hedefleyen cover görseli + metin
            var stage = new Grid { ClipToBounds = true, Cursor = Cursors.Hand };
            Ui.RoundClip(stage, 18);
            var ph = new Border { Background = Ui.Shimmer };
            // Two image buffers are swapped for a crossfade. Each has its own ScaleTransform
            // centred at (0.5, 0.5) so the zoom scales about the middle; SetHeroImage casts
            // RenderTransform to ScaleTransform, so another transform type here would throw.
            var imgA = new Image { Stretch = Stretch.UniformToFill, Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1) };
            var imgB = new Image { Stretch = Stretch.UniformToFill, Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1) };
            RenderOptions.SetBitmapScalingMode(imgA, BitmapScalingMode.HighQuality);
            RenderOptions.SetBitmapScalingMode(imgB, BitmapScalingMode.HighQuality);
            // Insertion order matters: the placeholder and both images are children 0 to 2, and
            // everything added after them is raised to z-index 10 below, keeping glow, gradients
            // and text above images whose z-index SetHeroImage sets to 1 or 2.
            stage.Children.Add(ph); stage.Children.Add(imgA); stage.Children.Add(imgB);
            // arkadaki accent glow
            var glow = new Border { Opacity = 0.55 };
            stage.Children.Add(glow);
            // soldan sağa okunurluk gradyanı
            stage.Children.Add(new Border
            {
                Background = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0), GradientStops = {
                    new GradientStop(Color.FromArgb(0xF0, 0x0C, 0x0C, 0x0F), 0), new GradientStop(Color.FromArgb(0x90, 0x0C, 0x0C, 0x0F), 0.42), new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.75) } }
            });
            // alttan karartma
            stage.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(176, 12, 12, 15), 90) });
            // metin bloğu
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(48, 0, 40, 44), MaxWidth = 560 };
            var heroTitle = Ui.DisplayText("", 56);
            var heroTag = Ui.CreateText("", 16, null, null, new Thickness(0, 6, 0, 0), true);
            heroTag.Foreground = Ui.Hex("#E6FFFFFF");
            content.Children.Add(heroTitle);
            content.Children.Add(heroTag);
            stage.Children.Add(content);
            // Starts at 3 to skip the placeholder and both images; see the insertion order above.
            for (int z = 3; z < stage.Children.Count; z++) Panel.SetZIndex(stage.Children[z], 10);
            root.Children.Add(stage);

            // SAĞ (ince önizleme şeridi): küçük oyun karoları; tıklanan oyun ana sahneye gelir
            var strip = new StackPanel();
            Grid.SetColumn(strip, 2);
            if (items.Count > 1) root.Children.Add(strip);
            // Filled only when there are two or more items, so with one item the highlight loop in
            // ApplySlide runs zero times.
            var thumbs = new List<(Border box, Border bar)>();
            // index stays -1 until the first ApplySlide call; useA decides which buffer receives
            // the next image.
            int index = -1; bool useA = true;
            var heroUpdaters = new List<Action>();
            // Reads items[index] when it runs rather than when it is created, so it always shows
            // whichever slide is current at that moment.
            heroUpdaters.Add(() => { heroTitle.Text = items[index].Title.ToUpper(Ui.Culture); heroTag.Text = items[index].Tagline; });

            void ApplySlide(int i, bool animate)
            {
                // Out-of-range requests are ignored, which also makes an empty list a no-op.
                if (i < 0 || i >= items.Count) return;
                index = i;
                var g = items[i];
                if (animate) {
                    // The text updaters are run from the callback given to the fade-out rather
                    // than directly, so the title and tagline change after the old text has
                    // started fading.
                    Ui.Animate(content, UIElement.OpacityProperty, 1, 0, 170, null, item => { if (item != null) { foreach (var a in heroUpdaters) a(); } });
                    Ui.Animate(content, UIElement.OpacityProperty, 0, 1, 240, null);
                }
                else { foreach (var a in heroUpdaters) a(); content.Opacity = 1; }
                // accent glow rengi cover üzerinden
                _ = ImageCache.Get(g.Cover, 200).ContinueWith(t => Dispatcher.Invoke(() => { if (t.Result != null && index == i) glow.Background = Ui.TintBrush(Ui.ExtractHex(t.Result), "121214", t.Result); }));
                // görsel çapraz geçiş + ken-burns
                var front = useA ? imgA : imgB; var back = useA ? imgB : imgA; useA = !useA;
                // The predicate lets SetHeroImage discard a load that finishes after the user has
                // moved to another slide.
                _ = SetHeroImage(front, back, g.Hero, ph, () => index == i);
                // The active tile gets the Panel2 background and a 44-pixel accent bar; every
                // other tile goes transparent with a zero-width bar.
                for (int n = 0; n < thumbs.Count; n++) { bool act = n == i; Ui.To(thumbs[n].box, Border.BackgroundProperty, act ? Ui.FindBrush("Panel2") : Brushes.Transparent, 220); thumbs[n].bar.Width = act ? 44 : 0; }
                // Every slide change replaces the timer, so a manual click restarts the full
                // interval instead of letting an old tick fire early.
                heroTimer?.Stop();
                if (items.Count < 2) return; // tek slaytta dönecek bir şey yok
                heroTimer = new DispatcherTimer { Interval = HeroInterval };
                // Wraps around: with 3 items at index 2, (2 + 1) % 3 = 0 returns to the first
                // slide.
                heroTimer.Tick += (_, _) => ApplySlide((index + 1) % items.Count, true);
                heroTimer.Start();
            }

            for (int i = 0; i < items.Count && items.Count > 1; i++)
            {
                // Copied per iteration because the for variable is shared across iterations;
                // capturing i would make every tile open items.Count.
                int idx = i;
                var g = items[i];
                var box = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                var cell = new Grid();
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
                cell.ColumnDefinitions.Add(new ColumnDefinition());
                var art = Ui.Picture(g.Cover, 8, 200, Stretch.UniformToFill);
                art.Height = 52; cell.Children.Add(art);
                var meta = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                meta.Children.Add(Ui.CreateText(g.Title, 13.5, "Text", FontWeights.SemiBold));
                meta.Children.Add(Ui.CreateText(g.Price, 11.5, "Muted"));
                Grid.SetColumn(meta, 1); cell.Children.Add(meta);
                var bar = new Border { Height = 2, Width = 0, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Background = Ui.FindBrush("Accent"), Margin = new Thickness(0, 0, 0, -10), CornerRadius = new CornerRadius(1) };
                Grid.SetColumnSpan(bar, 2); cell.Children.Add(bar);
                box.Child = cell;
                box.MouseLeftButtonUp += (_, _) => ApplySlide(idx, true);
                // Hover feedback is skipped on the active tile so it keeps its Panel2 highlight.
                box.MouseEnter += (_, _) => { if (idx != index) Ui.To(box, Border.BackgroundProperty, Ui.FindBrush("Panel"), 140); };
                box.MouseLeave += (_, _) => { if (idx != index) Ui.To(box, Border.BackgroundProperty, Brushes.Transparent, 200); };
                thumbs.Add((box, bar));
                strip.Children.Add(box);
            }
            // A click before any slide has been applied falls back to the first item.
            stage.MouseLeftButtonUp += (_, _) => GoGame(items[index >= 0 ? index : 0].Slug);
            // Shows the first slide without animation; when there are two or more items this also
            // starts the rotation timer.
            ApplySlide(0, false);
            return root;
        }

        /// <summary>
        /// Loads a full-width hero image, then brings it in above the previous one with a fade and
        /// slow zoom.
        /// </summary>
        static async Task SetHeroImage(Image front, Image back, string url, Border ph, Func<bool> current)
        {
            var bmp = await ImageCache.Get(url, 1920);
            if (bmp == null || !current()) return; // bu arada başka slayta geçildiyse eski resim üste çıkmasın
            front.Source = bmp;
            // The new image is stacked above the old one, which stays visible underneath while the
            // new one fades in from 0 to 1 over 700 ms.
            Panel.SetZIndex(front, 2); Panel.SetZIndex(back, 1);
            front.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)) { EasingFunction = Ui.EaseOut });
            var t = (ScaleTransform)front.RenderTransform;
            // Slow zoom from 106% down to 100% over 8 seconds on both axes.
            t.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.06, 1, TimeSpan.FromSeconds(8)) { EasingFunction = Ui.EaseOut });
            t.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.06, 1, TimeSpan.FromSeconds(8)) { EasingFunction = Ui.EaseOut });
            // The shimmer placeholder is hidden once a real image has arrived.
            ph.Visibility = Visibility.Hidden;
        }

        // --- oyun kartı (kapaklı, tıklanınca detay) ---
        FrameworkElement GameCard(Game g, int order = 0)
        {
            // A Transparent background, unlike a null one, makes the whole card area hit-testable,
            // so clicks and hover work between the text lines.
            var card = new StackPanel { Width = CardW, Margin = new Thickness(0, 0, 18, 26), Cursor = Cursors.Hand, Background = Brushes.Transparent };
            var art = Ui.Picture(g.Cover, 12, 600);
            art.Height = 162;
            var overlay = new Border { Background = Ui.Hex("#14FFFFFF"), Opacity = 0, CornerRadius = new CornerRadius(12) };
            art.Children.Add(overlay);
            // Demo badge goes top-left and the owned badge top-right, so both can appear together.
            if (g.IsDemo) { var d = Ui.Badge("DEMO", "Gold", "#1B1405", 11); d.HorizontalAlignment = HorizontalAlignment.Left; d.VerticalAlignment = VerticalAlignment.Top; d.Margin = new Thickness(10); art.Children.Add(d); }
            if (owned.Contains(g.Slug)) { var d = Ui.Badge("KÜTÜPHANEDE", "#CC0C0C0F", "#FFFFFF", 10); d.HorizontalAlignment = HorizontalAlignment.Right; d.VerticalAlignment = VerticalAlignment.Top; d.Margin = new Thickness(10); art.Children.Add(d); }
            card.Children.Add(art);
            // Only the first comma-separated genre is shown, trimmed and uppercased: "Puzzle,
            // Arcade" becomes "PUZZLE".
            card.Children.Add(Ui.CreateText(g.Genre.Split(',')[0].Trim().ToUpper(Ui.Culture), 10.5, "Subtle", FontWeights.Bold, new Thickness(2, 12, 0, 3)));
            card.Children.Add(Ui.CreateText(g.Title, 16, "Text", FontWeights.SemiBold, new Thickness(2, 0, 0, 4)));
            var pdp = new DockPanel { Margin = new Thickness(2, 2, 0, 0) };
            var txt = Ui.CreateText(g.Price, 13.5, "Text", FontWeights.SemiBold);
            pdp.Children.Add(txt);
            card.Children.Add(pdp);
            Ui.HoverZoom(card, art, 1.06);
            card.MouseEnter += (_, _) => Ui.To(overlay, UIElement.OpacityProperty, 1, 200);
            card.MouseLeave += (_, _) => Ui.To(overlay, UIElement.OpacityProperty, 0, 250);
            card.MouseLeftButtonUp += (_, _) => GoGame(g.Slug);
            // Staggered entrance delayed 50 ms per position and capped at 8: order 3 waits 150 ms,
            // and every card from the ninth on waits 400 ms.
            card.Loaded += (_, _) => Ui.FadeIn(card, 18, 380, Math.Min(order, 8) * 50);
            return card;
        }

        // yakında kart (boş vitrini dolu göstermek için, tıklanmaz)
        FrameworkElement ComingSoonCard()
        {
            // No mouse handlers are attached, so this card cannot be clicked.
            var card = new StackPanel { Width = CardW, Margin = new Thickness(0, 0, 18, 26) };
            var art = new Border
            {
                Height = 162, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1.5), BorderBrush = Ui.FindBrush("Line2"),
                Background = new LinearGradientBrush(Color.FromRgb(0x17, 0x17, 0x1C), Color.FromRgb(0x10, 0x10, 0x14), 45)
            };
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var icon = Ui.Icon("\uE734", 26, "Subtle", null); icon.HorizontalAlignment = HorizontalAlignment.Center;
            inner.Children.Add(icon);
            var sub = Ui.CreateText("Yeni oyunlar yolda", 13.5, "Muted", FontWeights.SemiBold, new Thickness(0, 10, 0, 0)); sub.HorizontalAlignment = HorizontalAlignment.Center;
            inner.Children.Add(sub);
            art.Child = inner;
            card.Children.Add(art);
            card.Children.Add(Ui.CreateText("YAKINDA", 10.5, "Subtle", FontWeights.Bold, new Thickness(2, 12, 0, 3)));
            card.Children.Add(Ui.CreateText("Daha fazla oyun", 16, "Muted", FontWeights.SemiBold, new Thickness(2, 0, 0, 0)));
            return card;
        }

        // --- mağaza iskeleti (veri gelene kadar) ---
        FrameworkElement StoreSkeleton()
        {
            // Mirrors the real store layout, a 480-high hero block and cards of CardW with
            // 162-high art, so the page keeps its shape when data replaces it.
            var col = new StackPanel { Margin = new Thickness(28, 4, 28, 40) };
            var heroR = new Grid { Height = 480 };
            heroR.Children.Add(new Border { CornerRadius = new CornerRadius(18), Background = Ui.Shimmer });
            col.Children.Add(heroR);
            col.Children.Add(Ui.Skeleton(180, 22, 6, new Thickness(0, 36, 0, 18)));
            var wrap = new WrapPanel();
            for (int i = 0; i < 4; i++)
            {
                var card = new StackPanel { Width = CardW, Margin = new Thickness(0, 0, 18, 20) };
                card.Children.Add(Ui.Skeleton(CardW, 162, 12));
                card.Children.Add(Ui.Skeleton(80, 10, 4, new Thickness(0, 14, 0, 8)));
                card.Children.Add(Ui.Skeleton(170, 16, 5));
                card.Children.Add(Ui.Skeleton(70, 12, 4, new Thickness(0, 8, 0, 0)));
                wrap.Children.Add(card);
            }
            col.Children.Add(wrap);
            return col;
        }

        FrameworkElement EmptyState(string glyph, string title, string text, string? button = null, Action? click = null)
        {
            var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 70, 0, 70), MaxWidth = 420 };
            var ico = new Border { Width = 84, Height = 84, CornerRadius = new CornerRadius(42), Background = Ui.FindBrush("Panel2"), BorderBrush = Ui.FindBrush("Line2"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center };
            var tb = Ui.Icon(glyph, 32, "Muted"); tb.HorizontalAlignment = HorizontalAlignment.Center;
            ico.Child = tb;
            col.Children.Add(ico);
            var t = Ui.CreateText(title, 19, "Text", FontWeights.SemiBold, new Thickness(0, 20, 0, 6)); t.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(t);
            var d = Ui.CreateText(text, 13.5, "Muted", wrap: true); d.TextAlignment = TextAlignment.Center;
            col.Children.Add(d);
            // The button appears only when both a label and an action are given.
            if (button != null && click != null) { var b = Ui.Btn(button, "Btn.Primary", null, click, new Thickness(0, 22, 0, 0)); b.HorizontalAlignment = HorizontalAlignment.Center; col.Children.Add(b); }
            return col;
        }

        /// <summary>
        /// Reuses the empty state with a retry button wired to the caller's action.
        /// </summary>
        FrameworkElement ErrorState(string title, string text, Action retry) => EmptyState("\uE753", title, text, "Tekrar dene", retry);

        // ---------- ÖRNEK GÖRSEL (UITEST=screenshot yolu altinda) ----------
        public async Task<int> RunUiTest(string user, string pass, string png)
        {
            // The log is appended to and never cleared, so earlier runs stay in the file.
            string log = Path.Combine(Api.DataDir, "uitest.log");
            string full = Path.GetFullPath(png);
            string dir = Path.GetDirectoryName(full)!;
            string stem = Path.GetFileNameWithoutExtension(full);
            Directory.CreateDirectory(dir);
            // Every check is logged with an ok or FAIL prefix, and each failure increments the
            // counter that decides the return value.
            int fails = 0; void Check(bool ok, string what) { if (!ok) fails++; File.AppendAllText(log, (ok ? "ok   " : "FAIL ") + what + "\n"); }
            try
            {
                File.AppendAllText(log, "UITEST start, base " + api.BaseUrl + "\n");
                // Waits for startup to finish before touching any window state.
                await bootDone.Task;
                ShowAuth(false);
                await LoadAuthArt();
                Check(AuthArea.Visibility == Visibility.Visible && LoginPanel.Visibility == Visibility.Visible, "login view");
                await CaptureAsync("login", 1600);
                TabRegister.IsChecked = true;
                Check(RegPanel.Visibility == Visibility.Visible && CTerms != null && CAge != null && RPass2 != null, "register view (e-posta, ad, soyad, takma ad, şifre x2, koşullar, 16+)");
                await CaptureAsync("register", 900);
                // Calls the submit handler directly with the register form still empty, which must
                // show a validation message rather than throw.
                OnAuthSubmit(this, new RoutedEventArgs()); // validation path gives a message, no crash
                Check(AuthErrBox.Visibility == Visibility.Visible, "register validation message: " + AuthErr.Text);
                TabLogin.IsChecked = true;
                // A failed login throws and lands in the catch below, ending the run with 1.
                await api.Login(user, pass);
                await EnterMain();
                Check(MainArea.Visibility == Visibility.Visible, "main shell after login (" + api.Nickname + ")");
                Check(storeOrder.Count > 0, $"store games: {storeOrder.Count}");
                Check(PageHost.Children.Count == 1, "store page built");
                Toast("PelreVio", "Arayüz testi: bildirim örneği.", "success");
                await CaptureAsync("", 3500);
                // Copies the file at the given png path to a _store-suffixed copy beside it,
                // overwriting any earlier one.
                File.Copy(full, Path.Combine(dir, stem + "_store.png"), true);
                // Uses the first store game, or a fixed slug when the store list is empty.
                string slug = storeOrder.FirstOrDefault()?.Slug ?? "vantablack";
                await GoGame(slug);
                Check(games.TryGetValue(slug, out var g2) && g2.HasDetail, "game detail loaded: " + slug);
                Check(pageUpdaters.Count > 0, "game action button present");
                await CaptureAsync("detail", 3000);
                // Claims only when not already owned, so reruns on the same account skip this
                // step.
                if (!owned.Contains(slug))
                {
                    await PrimaryAction(games[slug]);
                    Check(owned.Contains(slug), "claim via the game page action");
                }
                await CaptureAsync("detail_owned", 1200);
                await Navigate("library", OpenLibrary); // library view
                Check(PageHost.Children.Count == 1, $"library page built (owned {owned.Count})");
                await CaptureAsync("library", 2200);
                // queue the game and pause it: exercises the download card
                var target = games[slug];
                DownloadJob? job = null;
                // The download steps run only for games that have a manifest.
                if (!string.IsNullOrEmpty(target.Manifest))
                {
                    job = downloadManager.Enqueue(target, true, null);
                    downloadManager.Pause(job);
                    // Polls up to 50 times at 100 ms, about 5 seconds, for the job to leave the
                    // running state.
                    for (int i = 0; i < 50 && job.State == JobState.Running; i++) await Task.Delay(100);
                    Check(job.State == JobState.Queued || job.State == JobState.Paused, "download job pause → " + job.State);
                }
                await Navigate("downloads", OpenDownloads); // downloads view
                Check(PageHost.Children.Count == 1, "downloads page built");
                await CaptureAsync("downloads", 1500);
                if (job != null && job.State == JobState.Paused)
                {
                    downloadManager.Resume(job);
                    // Waits up to 600 polls of 100 ms, about 60 seconds, for the resumed job to
                    // stop being active.
                    for (int i = 0; i < 600 && job.Active; i++) await Task.Delay(100);
                    Check(job.State == JobState.Done, "resumed verify job finished: " + job.State + " " + job.Error);
                    await CaptureAsync("downloads_done", 800);
                }
                await RefreshSocial();
                await Navigate("friends", OpenFriends);
                Check(friendsData != null, "friends data loaded");
                await CaptureAsync("friends", 1500);
                await Navigate("settings", OpenSettings);
                Check(PageHost.Children.Count == 1, "settings page built");
                await CaptureAsync("settings", 1500);
                // deep link opens the game page
                HandleLink("telrano://game/" + slug);
                // Gives the link handler 800 ms to navigate before checking which page is current.
                await Task.Delay(800);
                Check(currentKey == "game:" + slug, "telrano://game link opens the game page");
                File.AppendAllText(log, fails == 0 ? "UITEST OK\n" : $"UITEST FAIL ({fails} checks)\n");
                // Exit code 0 only when no check failed; any failure gives 1.
                return fails == 0 ? 0 : 1;
            }
            catch (Exception ex) { File.AppendAllText(log, "UITEST FAIL " + ex + "\n"); return 1; }
        }

}
