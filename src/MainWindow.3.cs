using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace PelreVio
{
    public partial class MainWindow : Window
    {
        static readonly HttpClient coverClient = new HttpClient();

        // ---------- Pages ----------

        void ShowDownloads()
        {
            var scroll = Page("İndirmeler", "Sırası gelmiş, devam etmekte ya da biten indirmelerin.");

            var body = new StackPanel();
            scroll.Content = body;

            var clear = TextBtn("Tamamlananları temizle", () => { downloadManager.ClearFinished(); ShowDownloads(); });
            string signature = "";
            Dictionary<DownloadJob, Action> rows = new();

            void RebuildList()
            {
                body.Children.Clear();
                rows.Clear();
                pageUpdaters.Clear();
                var active = downloadManager.Running ?? downloadManager.Jobs.FirstOrDefault(j => j.State == JobState.Paused);
                var queued = downloadManager.Jobs.Where(j => j.Active && j != active).ToList();
                var done = downloadManager.Jobs.Where(j => !j.Active).OrderByDescending(j => j.Finished).ToList();
                clear.Visibility = done.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (active == null && queued.Count == 0 && done.Count == 0)
                {
                    body.Children.Add(EmptyState("\uE896", "İndirme yok",
                        "Kütüphanendeki bir oyunu yüklediğinde ya da güncellediğinde ilerlemesini burada görürsün.",
                        "Kütüphaneye git", () => Navigate("library", () => ShowLibrary())));
                    return;
                }
                if (active != null)
                {
                    body.Children.Add(Ui.Overline(active.State == JobState.Running ? "Şimdi indiriliyor" : "Duraklatıldı"));
                    body.Children.Add(ActiveCard(active, rows));
                }
                if (queued.Count > 0)
                {
                    body.Children.Add(Ui.Overline($"Sırada ({queued.Count})", new Thickness(0, 26, 0, 10)));
                    foreach (var j in queued) body.Children.Add(QueueRow(j, rows));
                }
                if (done.Count > 0)
                {
                    body.Children.Add(Ui.Overline("Tamamlananlar", new Thickness(0, 26, 0, 10)));
                    foreach (var j in done) body.Children.Add(QueueRow(j, rows));
                }
            }

            string BuildSignature() => string.Join("|", downloadManager.Jobs.Select(j => j.Game.Slug + j.State));

            RebuildList();
            page = scroll;

            void OnJobChanged(DownloadJob j)
            {
                var s = BuildSignature();
                if (s != signature) { signature = s; RebuildList(); }
                else if (rows.TryGetValue(j, out var u)) u();
            }
            downloadManager.Changed += OnJobChanged;
        }

        // Aktif tek indirme — kapak, büyük %, ilerleme, hız, ETA.
        FrameworkElement ActiveCard(DownloadJob j, Dictionary<DownloadJob, Action> rows)
        {
            var g = j.Game;
            var root = new Grid();

            var card = Ui.Card(null, new Thickness(24), null, 16);
            card.BorderBrush = Ui.FindBrush("AccentBrd");
            card.Background = new LinearGradientBrush(Color.FromArgb(48, 229, 72, 77), Color.FromRgb(21, 21, 26), 90);
            root.Children.Add(card);

            var st = new StackPanel();
            card.Child = st;

            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bg = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(10), ClipToBounds = true, Background = Ui.FindBrush("Panel") };
            top.Children.Add(bg);
            void ApplyThumbnail(Task<BitmapSource> t)
            {
                if (t.Result != null) bg.Background = new ImageBrush(t.Result) { Stretch = Stretch.UniformToFill };
            }
            LoadCover(g).ContinueWith(ApplyThumbnail, TaskScheduler.FromCurrentSynchronizationContext());
            var meta = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(meta, 1);
            top.Children.Add(meta);
            st.Children.Add(top);

            // progress
            var barHost = new Grid { Margin = new Thickness(0, 20, 0, 10) };
            var track = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.FindBrush("Panel") };
            barHost.Children.Add(track);
            var bar = new ProgressBar { Height = 8, Background = Brushes.Transparent, Foreground = Ui.FindBrush("Accent"), Minimum = 0, Maximum = 1 };
            barHost.Children.Add(bar);
            var shine = Ui.Shimmer;
            var mask = new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = new Grid { Children = { new Rectangle { Width = 160, Fill = shine, RenderTransform = new TranslateTransform(-200, 0) } } } };
            var anim = new System.Windows.Media.Animation.DoubleAnimation(-200, 900, TimeSpan.FromMilliseconds(2000)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            ((Rectangle)((Grid)mask.Child).Children[0]).RenderTransform.BeginAnimation(TranslateTransform.XProperty, anim);
            barHost.Children.Add(mask);
            st.Children.Add(barHost);

            var row = new Grid();
            var s1 = Stat("İLERLEME", "—"); var s2 = Stat("HIZ", "—"); var s3 = Stat("KALAN", "—"); var s4 = Stat("", "%0");
            foreach (var (i, s) in new[] { (0, s1.Item1), (1, s2.Item1), (2, s3.Item1), (3, s4.Item1) })
            {
                var c = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
                row.ColumnDefinitions.Add(c);
                ((FrameworkElement)s).Margin = new Thickness(i == 0 ? 2 : 0, 0, 26, 0);
                row.Children.Add(s); Grid.SetColumn(s, i);
            }
            st.Children.Add(row);

            var ctl = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 26, 0, 0) };
            st.Children.Add(ctl);
            var file = new TextBlock { Text = "", Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 14, 0, 0) };
            st.Children.Add(file);

            var state = new TextBlock { Style = (Style)FindResource("Body") };
            meta.Children.Add(state);

            string lastCtl = null;
            void Refresh()
            {
                bar.Value = j.Fraction;
                state.Text = j.State switch
                {
                    JobState.Running => j.Verifying ? "Dosyalar doğrulanıyor…"
                        : j.Total == 0 ? "Hazırlanıyor…"
                        : j.Verify ? "Onarılıyor" : Installer.InstalledVersion(g.Slug) is string v && v != "partial" ? $"Güncelleniyor · {v} → {g.Version}" : $"İndiriliyor · sürüm {g.Version}",
                    JobState.Paused => "Duraklatıldı · devam ettiğinde kaldığı yerden sürer",
                    JobState.Queued => "Sırada",
                    _ => "",
                };
                s1.Item2.Text = j.Total > 0 ? $"{Ui.Size(j.Done)} / {Ui.Size(j.Total)}" : "—";
                s2.Item2.Text = j.State == JobState.Running && j.Speed > 0 ? Ui.Speed(j.Speed) : "—";
                s3.Item2.Text = j.State == JobState.Running ? Ui.Eta(j.Eta) : "—";
                s4.Item2.Text = $"%{j.Fraction * 100:0}";
                file.Text = j.File.Length > 0 && j.State == JobState.Running ? j.File : "";
                var key = j.State.ToString();
                if (key == lastCtl) return;
                lastCtl = key;
                ctl.Children.Clear();
                if (j.State == JobState.Running) ctl.Children.Add(Ui.Btn("Duraklat", "Btn.SmallSecondary", "\uE769", () => downloadManager.Pause(j), new Thickness(0, 0, 8, 0)));
                else ctl.Children.Add(Ui.Btn("Devam et", "Btn.Small", "\uE768", () => downloadManager.Resume(j), new Thickness(0, 0, 8, 0)));
                ctl.Children.Add(Ui.Btn("İptal", "Btn.SmallSecondary", "\uE711", () => downloadManager.Cancel(j)));
            }
            Refresh();

            void Arm()
            {
                if (rows is null) return;
                rows[j] = Refresh;
            }
            Arm();
            return root;
        }

        Task<BitmapSource> LoadCover(Game g)
        {
            if (g.CoverUrl == null) return Task.FromResult<BitmapSource>(null);
            return coverClient.GetStreamAsync(g.CoverUrl).ContinueWith(t => { var b = new BitmapImage(); b.BeginInit(); b.StreamSource = t.Result; b.DecodePixelWidth = 200; b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit(); b.Freeze(); return (BitmapSource)b; });
        }

        FrameworkElement QueueRow(DownloadJob j, Dictionary<DownloadJob, Action> rows)
        {
            var g = j.Game;
            var row0 = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            row0.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
            row0.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row0.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var mark = new TextBlock { FontFamily = Ui.IconFont, FontSize = 14, Foreground = Ui.FindBrush("Muted"), Margin = new Thickness(0, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            switch (j.State)
            {
                case JobState.Done: mark.Text = ""; mark.Foreground = Brushes.LimeGreen; break;
                case JobState.Failed: mark.Text = ""; mark.Foreground = Ui.FindBrush("Danger"); break;
                case JobState.Running: mark.Text = ""; mark.Foreground = Ui.FindBrush("Accent"); break;
                default: mark.Text = ""; break;
            }
            row0.Children.Add(mark);

            var mid = new StackPanel();
            Grid.SetColumn(mid, 1);
            var l1 = new Grid();
            l1.Children.Add(new TextBlock { Text = g.Name, Style = (Style)FindResource("Body"), FontWeight = FontWeights.SemiBold });
            var kind = new TextBlock { Style = (Style)FindResource("Caption"), HorizontalAlignment = HorizontalAlignment.Right };
            l1.Children.Add(kind);
            mid.Children.Add(l1);

            var barHost = new Grid { Margin = new Thickness(0, 8, 0, 6) };
            barHost.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Ui.FindBrush("Panel") });
            var bar = new ProgressBar { Height = 4, Background = Brushes.Transparent, Foreground = Ui.FindBrush("Accent"), Minimum = 0, Maximum = 1, Value = j.Fraction, Visibility = j.Active ? Visibility.Visible : Visibility.Collapsed };
            barHost.Children.Add(bar);
            mid.Children.Add(barHost);

            var st = new TextBlock { Style = (Style)FindResource("Caption") };
            switch (j.State)
            {
                case JobState.Queued: st.Text = $"Sırada{(g.SizeBytes > 0 ? $" · {Ui.Size(g.SizeBytes)}" : "")}"; break;
                case JobState.Paused: st.Text = $"Duraklatıldı · %{j.Fraction * 100:0}"; break;
                case JobState.Done: st.Text = $"{(j.Verify ? "Doğrulandı" : "Tamamlandı")} · {j.Finished:HH:mm}"; break;
                case JobState.Failed: st.Text = "Başarısız: " + j.Error; st.Foreground = Ui.FindBrush("Danger"); break;
                case JobState.Canceled: st.Text = "İptal edildi"; break;
            }
            mid.Children.Add(st);
            row0.Children.Add(mid);

            var ctl = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(ctl, 2);

            switch (j.State)
            {
                case JobState.Queued:
                    ctl.Children.Add(Ui.Btn("Hemen indir", "Btn.SmallSecondary", "", () => downloadManager.StartNow(j)));
                    break;
                case JobState.Running:
                    ctl.Children.Add(Ui.Btn("Duraklat", "Btn.SmallSecondary", "", () => downloadManager.Pause(j)));
                    ctl.Children.Add(Ui.Btn("", "Btn.IconSmall", "", () => downloadManager.Cancel(j)));
                    break;
                case JobState.Paused:
                    ctl.Children.Add(Ui.Btn("Devam", "Btn.Small", "", () => downloadManager.Resume(j), new Thickness(0, 0, 8, 0)));
                    ctl.Children.Add(Ui.Btn("", "Btn.IconSmall", "", () => downloadManager.Cancel(j)));
                    break;
                case JobState.Done:
                    ctl.Children.Add(Ui.Btn("İndir", "Btn.SmallSecondary", "", () => Launch(g)));
                    break;
                case JobState.Failed:
                    ctl.Children.Add(Ui.Btn("Tekrar dene", "Btn.Small", "", () => downloadManager.Resume(j), new Thickness(0, 0, 8, 0)));
                    break;
            }
            row0.Children.Add(ctl);

            void UpdateCard()
            {
                bar.Value = j.Fraction;
                bar.Visibility = j.Active ? Visibility.Visible : Visibility.Collapsed;
                st.Text = j.State switch
                {
                    JobState.Queued => "Sırada" + (g.SizeBytes > 0 ? $" · {Ui.Size(g.SizeBytes)}" : ""),
                    JobState.Paused => $"Duraklatıldı · %{j.Fraction * 100:0}",
                    JobState.Done => $"{(j.Verify ? "Doğrulandı" : "Tamamlandı")} · {j.Finished:HH:mm}",
                    JobState.Failed => "Başarısız: " + j.Error,
                    _ => "",
                };
                if (j.State == JobState.Failed) st.Foreground = Ui.FindBrush("Danger");
            }
            rows[j] = UpdateCard; pageUpdaters.Add(UpdateCard);
            return row0;
        }

        // ---------- Friends ----------

        void ShowFriends()
        {
            var scroll = Page("Arkadaşlar", "Oyunda başkalarıyla birlikte oynamaya başlamak için önce arkadaşlık kur.");
            var body = new StackPanel();
            scroll.Content = body;

            var list = new StackPanel();
            var invitesBox = new StackPanel();
            var reqBox = new StackPanel();
            var search = new Border { CornerRadius = new CornerRadius(10), Background = Ui.FindBrush("Panel"), BorderBrush = Ui.FindBrush("Border"), BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 20, 0, 0) };
            var searchCol = new Grid();
            searchCol.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchCol.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var mag = new TextBlock { Text = "", FontFamily = Ui.IconFont, FontSize = 15, Foreground = Ui.FindBrush("Muted"), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            searchCol.Children.Add(mag);
            var box = new TextBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Ui.FindBrush("Text"), FontFamily = Ui.Font, FontSize = 13.5, CaretBrush = Ui.FindBrush("Accent"), SelectionBrush = Ui.Tint(0.5), VerticalContentAlignment = VerticalAlignment.Center };
            Grid.SetColumn(box, 1); searchCol.Children.Add(box);
            var go = Ui.Btn("İstek gönder", "Btn.Small"); Grid.SetColumn(go, 2); searchCol.Children.Add(go);
            search.Child = searchCol;

            var results = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

            // Debounced live search
            var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            int searchSeq = 0;
            debounce.Tick += async (_, _) =>
            {
                debounce.Stop();
                var q = box.Text.Trim();
                int seq = ++searchSeq;
                results.Children.Clear();
                if (q.Length < 2) return;
                var loading = Ui.Spinner(20, "Accent");
                loading.HorizontalAlignment = HorizontalAlignment.Left;
                loading.Margin = new Thickness(6, 8, 0, 4);
                results.Children.Add(loading);
                try
                {
                    var r = await api.Get("users_search", "&q=" + Uri.EscapeDataString(q));
                    if (seq != searchSeq) return; // a newer search has superseded this one
                    results.Children.Clear();
                    var users = r["users"] as JsonArray ?? new JsonArray();
                    if (users.Count == 0) { results.Children.Add(Ui.CreateText("Bu adla bir oyuncu bulunamadı.", 12.5, "Muted", null, new Thickness(4, 8, 0, 4))); }
                    foreach (var u in users) if (u != null) results.Children.Add(SearchRow(u));
                }
                catch (Exception ex) { if (seq == searchSeq) { results.Children.Clear(); results.Children.Add(Ui.CreateText(ex.Message, 12.5, "Danger", null, new Thickness(4, 8, 0, 4))); } }
            };
            box.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
            box.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                var q = box.Text.Trim();
                if (q.Length < 3) return;
                if (await SendRequest(q)) box.Clear();
            };
            body.Children.Add(search);
            body.Children.Add(results);

            var header = new Grid { Margin = new Thickness(0, 26, 0, 10) };
            header.Children.Add(new TextBlock { Text = "ARKADAŞLARIN", Style = (Style)FindResource("Caption"), FontWeight = FontWeights.SemiBold });
            var summary = new TextBlock { Style = (Style)FindResource("Muted"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
            header.Children.Add(summary);
            body.Children.Add(header);
            body.Children.Add(invitesBox); body.Children.Add(reqBox); body.Children.Add(list);

            void RefreshFriends()
            {
                list.Children.Clear(); invitesBox.Children.Clear(); reqBox.Children.Clear();
                if (friendsData == null)
                {
                    // Skeleton until the first response lands
                    for (int i = 0; i < 5; i++)
                    {
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
                        row.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Background = Ui.Shimmer });
                        var k = new StackPanel { Margin = new Thickness(14, 4, 0, 0) };
                        k.Children.Add(Ui.Skeleton(140, 14, 5));
                        k.Children.Add(Ui.Skeleton(90, 11, 4, new Thickness(0, 8, 0, 0)));
                        row.Children.Add(k);
                        list.Children.Add(row);
                    }
                    return;
                }
                var f = friendsData["friends"] as JsonArray ?? new JsonArray();
                var friends = f.Cast<JsonNode>().Where(u => u != null).ToList();
                var inc = friendsData["incoming"] as JsonArray ?? new JsonArray();
                var incoming = inc.Cast<JsonNode>().Where(u => u != null).ToList();
                var og = friendsData["outgoing"] as JsonArray ?? new JsonArray();
                var outgoing = og.Cast<JsonNode>().Where(u => u != null).ToList();
                var online = friends.Where(u => u["online"]?.ToString() == "true").ToList();
                var offline = friends.Except(online).ToList();
                summary.Text = friends.Count == 0 ? "Henüz arkadaşın yok." : $"{friends.Count} arkadaş · {online.Count} çevrimiçi";

                if (friends.Count == 0) list.Children.Add(EmptyState("\uE716", "Birlikte oynamak daha korkutucu", "Arkadaşlarını takma adlarıyla ekle; oyundaki lobiden davet gönderebilir, davetleri buradan kabul edebilirsin."));
                if (online.Count > 0)
                {
                    list.Children.Add(Ui.Overline($"Çevrimiçi — {online.Count}"));
                    foreach (var u in online) list.Children.Add(FriendRow(u));
                }
                if (offline.Count > 0)
                {
                    list.Children.Add(Ui.Overline($"Çevrimdışı — {offline.Count}", new Thickness(0, 18, 0, 10)));
                    foreach (var u in offline) list.Children.Add(FriendRow(u));
                }
                if (invitesData.Count > 0)
                {
                    var group = new StackPanel();
                    group.Children.Add(Ui.CreateText("Oyun davetleri", 16, "Text", FontWeights.SemiBold, new Thickness(0, 0, 0, 12)));
                    foreach (var it in invitesData) if (it != null) group.Children.Add(InviteRow(it));
                    var card = Ui.Card(group, new Thickness(20), new Thickness(0, 0, 0, 16), 16);
                    card.BorderBrush = Ui.Hex("#5AE5484D");
                    card.Background = new LinearGradientBrush(Color.FromArgb(48, 229, 72, 77), Color.FromRgb(21, 21, 26), 90);
                    invitesBox.Children.Add(card);
                }
                if (incoming.Count > 0 || outgoing.Count > 0)
                {
                    var g = new StackPanel();
                    if (incoming.Count > 0)
                    {
                        g.Children.Add(Ui.CreateText($"Gelen istekler ({incoming.Count})", 16, "Text", FontWeights.SemiBold, new Thickness(0, 0, 0, 12)));
                        foreach (var u in incoming) g.Children.Add(RequestRow(u, incoming: true));
                    }
                    if (outgoing.Count > 0)
                    {
                        g.Children.Add(Ui.CreateText("Gönderilen istekler", 14, "Muted", FontWeights.SemiBold, new Thickness(0, incoming.Count > 0 ? 14 : 0, 0, 10)));
                        foreach (var u in outgoing) g.Children.Add(RequestRow(u, incoming: false));
                    }
                    reqBox.Children.Add(Ui.Card(g, new Thickness(20), new Thickness(0, 0, 0, 16), 16));
                }
            }

            page = scroll;
            RefreshFriends();
            pageUpdaters.Add(RefreshFriends);
        }

        FrameworkElement FriendRow(JsonNode u)
        {
            var name = u["name"]?.ToString() ?? "?";
            var online = u["online"]?.ToString() == "true";
            var avatar = u["avatar_url"]?.ToString();
            var id = u["id"]?.ToString() ?? "";

            var row = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 8, 12, 8), Margin = new Thickness(0, 0, 0, 2) };
            var g = new Grid();
            for (int i = 0; i < 3; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            var ava = CropAvatar(avatar, 44d);
            g.Children.Add(ava);

            var mid = new StackPanel { Margin = new Thickness(14, 2, 0, 0) };
            Grid.SetColumn(mid, 1);
            var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
            nameLine.Children.Add(new TextBlock { Text = name, FontSize = 13.5, FontWeight = FontWeights.Medium, Foreground = Ui.FindBrush("Text"), VerticalAlignment = VerticalAlignment.Center });
            if (bool.TryParse(u["dev"]?.ToString(), out var dev) && dev)
                nameLine.Children.Add(new Border { Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(5, 1, 5, 1), CornerRadius = new CornerRadius(4), Background = Ui.FindBrush("Panel"), Child = new TextBlock { Text = "Geliştirici", FontSize = 9.5, Foreground = Ui.FindBrush("Muted"), FontWeight = FontWeights.Medium } });
            mid.Children.Add(nameLine);
            mid.Children.Add(new Border
            {
                Margin = new Thickness(0, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = online ? Brushes.LimeGreen : Ui.FindBrush("Muted"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = online ? "Çevrimiçi" : "Çevrimdışı", FontFamily = Ui.Font, Foreground = online ? Ui.FindBrush("Accent") : Ui.FindBrush("Muted"), FontSize = 12 },
                    }
                }
            });
            g.Children.Add(mid);
            row.Child = g;

            // Hover action reveal
            var more = new Button { Content = new TextBlock { Text = "", FontFamily = Ui.IconFont }, Style = (Style)FindResource("Btn.IconSmall") };
            ContextMenu BuildContextMenu()
            {
                var menu = new ContextMenu();
                var item = new MenuItem { Header = "Arkadaşlıktan çıkar", Icon = new TextBlock { Text = "\uE74D", FontFamily = Ui.IconFont } };
                item.Click += async (_, _) =>
                {
                    try { await api.Post("friend_remove", new Dictionary<string, string> { ["user_id"] = id }); }
                    catch (Exception ex) { Toast(ex.Message); return; }
                    friendsData = null; ShowFriends();
                };
                menu.Items.Add(item);
                return menu;
            }
            more.Opacity = 0;
            more.HorizontalAlignment = HorizontalAlignment.Stretch;
            more.Margin = new Thickness(8, 0, 8, 0);
            g.Children.Add(more);
            Grid.SetColumn(more, 2);
            row.MouseEnter += (_, _) => { row.Background = Ui.FindBrush("Panel"); Ui.To(more, OpacityProperty, 1, 150); };
            row.MouseLeave += (_, _) => { row.Background = Brushes.Transparent; Ui.To(more, OpacityProperty, 0, 200); };
            more.Click += (_, _) => { var m = BuildContextMenu(); m.PlacementTarget = more; m.Placement = PlacementMode.Bottom; m.IsOpen = true; };
            return row;
        }
    }
}
