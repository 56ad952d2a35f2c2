/*
 * Builds the WPF elements for the downloads and friends pages, along with the small per-element
 * objects that update them later. ActiveCard and QueueRow each keep their controls in a context
 * object, draw it once and put its refresh method into the rows map under the job. Later progress
 * can then update text and bars without rebuilding the element. ShowFriends builds the friends
 * page, hands RefreshFriends to pageSocialHook and starts RefreshSocial when no social data exists
 * yet. Search is debounced by a timer and numbered so that a stale response is dropped; request
 * rows post their action and then refresh the social data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PelreVio;

public partial class MainWindow
{
    /// <summary>
    /// Builds the large card for a job: a faded hero image behind a gradient, the cover on the
    /// left, and on the right the title, status line, progress bar, four stat cells and current
    /// file name. rows receives card.Refresh under the job so the holder of the map can push
    /// progress into this card.
    /// </summary>
    private FrameworkElement ActiveCard(DownloadJob j, Dictionary<DownloadJob, Action> rows)
    {
        var card = new ActiveCardContext();
        card.Job = j;
        card.Owner = this;
        card.Game = card.Job.Game;
        var outer = new Border { Background = Ui.FindBrush("Panel"), BorderBrush = Ui.FindBrush("Line2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), ClipToBounds = true };
        var layers = new Grid();
        card.ThumbnailBorder = new Border { CornerRadius = new CornerRadius(18), Opacity = 0.2 };
        // The hero image loads asynchronously. FromCurrentSynchronizationContext captures the
        // calling thread's context, so ApplyThumbnail runs back on the UI thread to set the Border
        // background when ActiveCard is called there.
        ImageCache.Get(card.Game.Hero, 800).ContinueWith(card.ApplyThumbnail, TaskScheduler.FromCurrentSynchronizationContext());
        layers.Children.Add(card.ThumbnailBorder);
        layers.Children.Add(new Border { CornerRadius = new CornerRadius(18), Background = new LinearGradientBrush(Color.FromArgb(64, 21, 21, 26), Color.FromArgb(245, 21, 21, 26), 0) });
        var content = new Grid { Margin = new Thickness(24) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        var cover = Ui.Picture(card.Game.Cover, 12, 560, Stretch.UniformToFill);
        cover.Height = 146;
        cover.VerticalAlignment = VerticalAlignment.Top;
        content.Children.Add(cover);
        var info = new StackPanel { Margin = new Thickness(26, 2, 0, 0) };
        Grid.SetColumn(info, 1);
        var header = new DockPanel();
        card.ControlPanel = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(card.ControlPanel, Dock.Right);
        header.Children.Add(card.ControlPanel);
        var titles = new StackPanel();
        titles.Children.Add(Ui.CreateText(card.Game.Title, 22, "Text", FontWeights.SemiBold, null, false));
        card.state = Ui.CreateText("", 13, "Muted", null, new Thickness(0, 4, 0, 0), false);
        titles.Children.Add(card.state);
        header.Children.Add(titles);
        info.Children.Add(header);
        card.bar = new ProgressBar { Maximum = 1, Height = 8, Margin = new Thickness(0, 22, 0, 0) };
        info.Children.Add(card.bar);
        // Each Stat returns the cell to place and the TextBlock that Refresh rewrites; only the
        // cell goes into the grid.
        var stats = new UniformGrid4();
        card.SizeCell = Stat("İndirilen");
        card.SpeedCell = Stat("Hız");
        card.EtaCell = Stat("Kalan süre");
        card.PercentCell = Stat("İlerleme");
        foreach (var stat in new[] { card.SizeCell, card.SpeedCell, card.EtaCell, card.PercentCell })
            stats.Grid.Children.Add(stat.Item1);
        info.Children.Add(stats.Grid);
        card.file = Ui.CreateText("", 11.5, "Subtle", null, new Thickness(0, 12, 0, 0), false);
        info.Children.Add(card.file);
        content.Children.Add(info);
        layers.Children.Add(content);
        outer.Child = layers;
        // An empty lastCtl never equals a JobState name, so the first Refresh builds the control
        // buttons.
        card.lastCtl = "";
        // Refresh runs once now so the card appears filled in, then is registered for later
        // updates.
        card.Refresh();
        rows[card.Job] = card.Refresh;
        return outer;
    }

    /// <summary>
    /// Returns the visual cell and its value TextBlock separately; the value shows a dash until
    /// Refresh fills it. The label is uppercased with Ui.Culture rather than the thread's culture.
    /// </summary>
    private static (FrameworkElement, TextBlock) Stat(string label)
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.CreateText(label.ToUpper(Ui.Culture), 10.5, "Subtle", FontWeights.Bold, null, false));
        var value = Ui.CreateText("—", 16, "Text", FontWeights.SemiBold, new Thickness(0, 4, 0, 0), false);
        panel.Children.Add(value);
        return (panel, value);
    }

    /// <summary>
    /// Builds a compact row with cover, title, status line, a thin progress bar and buttons. The
    /// buttons are picked from the job's state at build time only. UpdateCard, registered in rows,
    /// rewrites the text and bar but never the buttons, so a changed state needs the row rebuilt to
    /// change its buttons.
    /// </summary>
    private FrameworkElement QueueRow(DownloadJob j, Dictionary<DownloadJob, Action> rows)
    {
        var row = new QueueRowContext();
        row.Owner = this;
        row.Job = j;
        row.Game = row.Job.Game;
        var outer = new Border { Background = Ui.FindBrush("Panel"), BorderBrush = Ui.FindBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) };
        var dock = new DockPanel();
        var cover = Ui.Picture(row.Game.Cover, 8, 260, Stretch.UniformToFill);
        cover.Width = 112;
        cover.Height = 63;
        dock.Children.Add(cover);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);
        var info = new StackPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.CreateText(row.Game.Title, 15, "Text", FontWeights.SemiBold, null, false));
        row.st = Ui.CreateText("", 12.5, "Muted", null, new Thickness(0, 3, 0, 0), false);
        info.Children.Add(row.st);
        row.bar = new ProgressBar { Maximum = 1, Height = 4, Margin = new Thickness(0, 8, 0, 0), MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, Width = 420 };
        info.Children.Add(row.bar);
        dock.Children.Add(info);
        outer.Child = dock;
        // A Running job matches no case and gets no buttons here. Queued offers start now, pause
        // and remove; Paused offers resume and cancel; Done offers play; Failed reuses ResumeJob
        // as the retry action.
        switch (row.Job.State)
        {
            case JobState.Queued:
                actions.Children.Add(Ui.Btn("Şimdi başlat", "Btn.SmallSecondary", "\uE74A", row.StartNow, new Thickness(0, 0, 8, 0)));
                actions.Children.Add(Ui.Btn("Duraklat", "Btn.SmallSecondary", "\uE769", row.PauseJob, new Thickness(0, 0, 8, 0)));
                actions.Children.Add(Ui.IconBtn("\uE711", "Sıradan çıkar", row.CancelJob, 32));
                break;
            case JobState.Paused:
                actions.Children.Add(Ui.Btn("Devam et", "Btn.SmallSecondary", "\uE768", row.ResumeJob, new Thickness(0, 0, 8, 0)));
                actions.Children.Add(Ui.IconBtn("\uE711", "İptal", row.CancelJob, 32));
                break;
            case JobState.Done:
                actions.Children.Add(Ui.Btn("Oyna", "Btn.Small", "\uE768", row.OpenGame, null));
                break;
            case JobState.Failed:
                actions.Children.Add(Ui.Btn("Tekrar dene", "Btn.Small", "\uE72C", row.ResumeJob, null));
                break;
        }
        row.UpdateCard();
        rows[row.Job] = row.UpdateCard;
        return outer;
    }

    /// <summary>
    /// Lays out three columns: the friend list on the left, then a 28-unit gap, then invites, the
    /// add-friend search card and requests on the right.
    /// </summary>
    private void ShowFriends()
    {
        var page = new FriendsPageContext();
        page.Owner = this;
        var root = new Grid { Margin = new Thickness(28, 0, 28, 48) };
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        var left = new StackPanel();
        left.Children.Add(Ui.Heading("Arkadaşlar", 30, new Thickness(0, 6, 0, 2)));
        page.summary = Ui.CreateText("", 13, "Muted", null, new Thickness(0, 0, 0, 22), false);
        left.Children.Add(page.summary);
        page.list = new StackPanel();
        left.Children.Add(page.list);
        root.Children.Add(left);
        var right = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetColumn(right, 2);
        root.Children.Add(right);
        page.invitesBox = new StackPanel();
        right.Children.Add(page.invitesBox);
        var addPanel = new StackPanel();
        addPanel.Children.Add(Ui.CreateText("Arkadaş ekle", 16, "Text", FontWeights.SemiBold, new Thickness(0, 0, 0, 4), false));
        addPanel.Children.Add(Ui.CreateText("Takma adını ara ve istek gönder.", 12.5, "Muted", null, new Thickness(0, 0, 0, 14), false));
        page.box = new TextBox { Style = Ui.FindStyle("Search"), Tag = "Takma ad ara…", Height = 42 };
        addPanel.Children.Add(page.box);
        page.results = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        addPanel.Children.Add(page.results);
        right.Children.Add(Ui.Card(addPanel, new Thickness(20), new Thickness(0, 0, 0, 16), 16));
        page.reqBox = new StackPanel();
        right.Children.Add(page.reqBox);
        // TextChanged restarts this 320 ms timer on each keystroke, so RunSearchAsync fires only
        // after typing has paused that long.
        page.debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        page.searchSeq = 0;
        page.debounce.Tick += page.RunSearchAsync;
        page.box.TextChanged += page.OnSearchTextChanged;
        // Enter bypasses the search and sends a friend request for the typed name.
        page.box.KeyDown += page.OnSearchKeyDown;
        page.RefreshFriends();
        // pageSocialHook lets a later social refresh redraw this page in place; RefreshFriends has
        // already drawn it once, as skeleton rows if no data has arrived.
        pageSocialHook = page.RefreshFriends;
        SetPage(Ui.PageScroller(root));
        // A fetch is started here only when no social data exists yet, and its task is not
        // awaited.
        if (friendsData == null)
        {
            _ = RefreshSocial();
        }
    }

    /// <summary>
    /// Turns a user node into the status line. The user is online only when the online field's text
    /// is exactly "true". Status "lobby" with a known game title gives "&lt;title&gt; lobisinde",
    /// and any other status with a title gives "&lt;title&gt; oynuyor". With no game the result is
    /// "Çevrimiçi", so status "ingame" with an empty game field still yields "Çevrimiçi".
    /// </summary>
    private string StatusText(JsonNode u)
    {
        if (u["online"]?.ToString() != "true")
        {
            return "Çevrimdışı";
        }
        string status = u["status"]?.ToString() ?? "online";
        string slug = u["game"]?.ToString() ?? "";
        // GameTitle is called only for a non-empty slug, and a blank title it returns is treated
        // as no game.
        string title = slug.Length > 0 ? GameTitle(slug) : "";
        switch (status)
        {
            case "lobby" when title.Length > 0:
                return title + " lobisinde";
            case "ingame" when title.Length > 0:
                return title + " oynuyor";
        }
        return title.Length > 0 ? title + " oynuyor" : "Çevrimiçi";
    }

    /// <summary>
    /// Builds one friend entry. Offline friends get a dimmed avatar and a muted name. A friend
    /// counts as playing whenever the status text is not "Çevrimiçi", which includes being in a
    /// lobby, and then gets the icon and the Ok colour. The options button starts invisible and the
    /// row's hover handlers fade it in and out.
    /// </summary>
    private FrameworkElement FriendRow(JsonNode u)
    {
        var friend = new FriendRowContext();
        friend.Owner = this;
        friend.name = u["nickname"]?.ToString() ?? u["username"]?.ToString() ?? "";
        friend.id = u["id"]?.ToString() ?? "";
        bool online = u["online"]?.ToString() == "true";
        string presence = online ? u["status"]?.ToString() ?? "online" : "offline";
        friend.row = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 10, 10), Margin = new Thickness(0, 0, 0, 4), Background = Brushes.Transparent };
        var dock = new DockPanel();
        var avatar = Ui.Avatar(friend.name, 44, presence);
        if (!online)
        {
            avatar.Opacity = 0.55;
        }
        dock.Children.Add(avatar);
        // The action given to IconBtn does nothing; the menu opens through the Click handler
        // attached further down.
        friend.more = Ui.IconBtn("\uE712", "Seçenekler", () => { }, 34);
        friend.more.Opacity = 0;
        DockPanel.SetDock(friend.more, Dock.Right);
        dock.Children.Add(friend.more);
        var info = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.CreateText(friend.name, 15, online ? "Text" : "Muted", FontWeights.SemiBold, null, false));
        string statusText = StatusText(u);
        bool playing = online && statusText != "Çevrimiçi";
        var statusLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        if (playing)
        {
            statusLine.Children.Add(Ui.Icon("\uE7FC", 12, "Ok", new Thickness(0, 0, 6, 0)));
        }
        statusLine.Children.Add(Ui.CreateText(statusText, 12.5, playing ? "Ok" : online ? "Muted" : "Subtle", null, null, false));
        info.Children.Add(statusLine);
        dock.Children.Add(info);
        friend.row.Child = dock;
        friend.row.MouseEnter += friend.OnRowMouseEnter;
        friend.row.MouseLeave += friend.OnRowMouseLeave;
        friend.more.Click += friend.OnMoreClicked;
        friend.row.MouseRightButtonUp += friend.OnRowRightClick;
        return friend.row;
    }

    /// <summary>
    /// Builds an invite card that names the sender and the game. The invite's own game_title is
    /// preferred; when it is missing or empty, the title is looked up from game_slug. Join and
    /// decline pass the whole invite node on to AcceptInvite and DeclineInvite.
    /// </summary>
    private FrameworkElement InviteRow(JsonNode inv)
    {
        string from = inv["from_name"]?.ToString() ?? "";
        string gameTitle = inv["game_title"]?.ToString();
        string game = gameTitle != null && gameTitle.Length > 0 ? gameTitle : GameTitle(inv["game_slug"]?.ToString() ?? "");
        var outer = new Border { Background = Ui.Hex("#1AFFFFFF"), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) };
        var panel = new StackPanel();
        var top = new DockPanel();
        top.Children.Add(Ui.Avatar(from, 38, "lobby"));
        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.CreateText(from, 14, "Text", FontWeights.SemiBold, null, false));
        text.Children.Add(Ui.CreateText("seni " + game + " lobisine çağırıyor", 12.5, "Muted", null, null, true));
        top.Children.Add(text);
        panel.Children.Add(top);
        var buttons = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        var join = Ui.Btn("Katıl", "Btn.Small", "\uE768", () => AcceptInvite(inv), null);
        var decline = Ui.Btn("Reddet", "Btn.SmallSecondary", null, () => DeclineInvite(inv), null);
        Grid.SetColumn(decline, 2);
        buttons.Children.Add(join);
        buttons.Children.Add(decline);
        panel.Children.Add(buttons);
        outer.Child = panel;
        return outer;
    }

    /// <summary>
    /// Builds a pending request row. Incoming requests get accept and reject buttons that post
    /// friend_respond with accept "1" or "0"; outgoing ones get an undo button that posts
    /// friend_remove. Every action refreshes the social data afterwards, whether or not the post
    /// succeeded.
    /// </summary>
    private FrameworkElement RequestRow(JsonNode u, bool incoming)
    {
        string name = u["nickname"]?.ToString() ?? u["username"]?.ToString() ?? "";
        string id = u["id"]?.ToString() ?? "";
        var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        dock.Children.Add(Ui.Avatar(name, 36, null));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        if (incoming)
        {
            // Only accepting tells the user the outcome: success names the new friend, and failure
            // shows the exception message.
            var accept = Ui.Btn("", "Btn.Small", "\uE73E", async () =>
            {
                try
                {
                    await api.Post("friend_respond", new { id, accept = "1" });
                    Toast("Artık arkadaşsınız", name + " arkadaş listende.", "success");
                }
                catch (Exception ex)
                {
                    Toast("İşlem başarısız", ex.Message, "error");
                }
                await RefreshSocial();
            }, new Thickness(0, 0, 6, 0));
            accept.ToolTip = "Kabul et";
            accept.Width = 36;
            accept.Padding = new Thickness(0);
            // Errors from rejecting are swallowed without a toast; the refresh still runs.
            var reject = Ui.Btn("", "Btn.SmallSecondary", "\uE711", async () =>
            {
                try
                {
                    await api.Post("friend_respond", new { id, accept = "0" });
                }
                catch
                {
                }
                await RefreshSocial();
            }, null);
            reject.ToolTip = "Reddet";
            reject.Width = 36;
            reject.Padding = new Thickness(0);
            actions.Children.Add(accept);
            actions.Children.Add(reject);
        }
        else
        {
            // Undo withdraws the sent request through friend_remove, with errors swallowed the
            // same way as reject.
            var undo = Ui.Btn("Geri al", "Btn.SmallSecondary", null, async () =>
            {
                try
                {
                    await api.Post("friend_remove", new { id });
                }
                catch
                {
                }
                await RefreshSocial();
            }, null);
            actions.Children.Add(undo);
        }
        dock.Children.Add(actions);
        var info = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.CreateText(name, 14, "Text", FontWeights.SemiBold, null, false));
        info.Children.Add(Ui.CreateText(incoming ? "Arkadaşlık isteği gönderdi" : "Yanıt bekleniyor", 12, "Muted", null, null, false));
        dock.Children.Add(info);
        return dock;
    }

    /// <summary>
    /// Holds one ActiveCard's controls so Refresh can update them on each progress report without
    /// rebuilding the card.
    /// </summary>
    private sealed class ActiveCardContext
    {
        public DownloadJob Job;
        public MainWindow Owner;
        public Game Game;
        public Border ThumbnailBorder;
        public StackPanel ControlPanel;
        public TextBlock state;
        public ProgressBar bar;
        public (FrameworkElement, TextBlock) SizeCell, SpeedCell, EtaCell, PercentCell;
        public TextBlock file;
        /// <summary>
        /// Name of the JobState the control buttons were last built for.
        /// </summary>
        public string lastCtl;

        /// <summary>
        /// A null image leaves the card without a background picture.
        /// </summary>
        internal void ApplyThumbnail(Task<BitmapSource?> t)
        {
            if (t.Result != null) ThumbnailBorder.Background = new ImageBrush(t.Result) { Stretch = Stretch.UniformToFill };
        }

        /// <summary>
        /// While running, the status line shows verification first, then "preparing" while Total is
        /// still zero, then repair when Verify is set, else an update or a fresh download. For
        /// example, installed "1.2" with game version "1.3" gives "Güncelleniyor · 1.2 → 1.3",
        /// while "partial" or no install gives "İndiriliyor · sürüm 1.3".
        /// </summary>
        internal void Refresh()
        {
            var j = Job;
            var g = Game;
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
            // Size, speed and ETA show a dash when no total is known or the job isn't running; a
            // Fraction of 0.456 shows as "%46".
            SizeCell.Item2.Text = j.Total > 0 ? $"{Ui.Size(j.Done)} / {Ui.Size(j.Total)}" : "—";
            SpeedCell.Item2.Text = j.State == JobState.Running && j.Speed > 0 ? Ui.Speed(j.Speed) : "—";
            EtaCell.Item2.Text = j.State == JobState.Running ? Ui.Eta(j.Eta) : "—";
            PercentCell.Item2.Text = $"%{j.Fraction * 100:0}";
            file.Text = j.File.Length > 0 && j.State == JobState.Running ? j.File : "";
            // Buttons are rebuilt only when the state name changes, so they aren't replaced on
            // every progress update. A running job gets pause and every other state gets resume;
            // cancel is added in both cases.
            var key = j.State.ToString();
            if (key == lastCtl) return;
            lastCtl = key;
            ControlPanel.Children.Clear();
            if (j.State == JobState.Running) ControlPanel.Children.Add(Ui.Btn("Duraklat", "Btn.SmallSecondary", "\uE769", () => Owner.downloadManager.Pause(j), new Thickness(0, 0, 8, 0)));
            else ControlPanel.Children.Add(Ui.Btn("Devam et", "Btn.Small", "\uE768", () => Owner.downloadManager.Resume(j), new Thickness(0, 0, 8, 0)));
            ControlPanel.Children.Add(Ui.Btn("İptal", "Btn.SmallSecondary", "\uE711", () => Owner.downloadManager.Cancel(j)));
        }
    }

    /// <summary>
    /// Holds one queue row's controls; the small methods forward button clicks to the download
    /// manager or, for a finished job, launch the game.
    /// </summary>
    private sealed class QueueRowContext
    {
        public MainWindow Owner;
        public DownloadJob Job;
        public Game Game;
        public TextBlock st;
        public ProgressBar bar;

        internal void StartNow() => Owner.downloadManager.StartNow(Job);

        internal void PauseJob() => Owner.downloadManager.Pause(Job);

        internal void ResumeJob() => Owner.downloadManager.Resume(Job);

        internal void CancelJob() => Owner.downloadManager.Cancel(Job);

        internal void OpenGame() => Owner.Launch(Game, null);

        /// <summary>
        /// The bar is shown only while the job is active. Queued adds the game size when it is
        /// known, Paused shows the rounded percent, Done shows whether it was a verification plus
        /// the HH:mm finish time, and Failed shows the error in the danger colour.
        /// </summary>
        internal void UpdateCard()
        {
            var j = Job;
            var g = Game;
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
    }

    /// <summary>
    /// State of one visit to the friends page: the containers RefreshFriends refills, the search
    /// box and results, and the debounce timer with its sequence counter.
    /// </summary>
    private sealed class FriendsPageContext
    {
        public MainWindow Owner;
        public TextBlock summary;
        public StackPanel list;
        public StackPanel invitesBox;
        public TextBox box;
        public StackPanel results;
        public StackPanel reqBox;
        public DispatcherTimer debounce;
        /// <summary>
        /// Incremented by each search run; a response is applied only while its number is still the
        /// latest.
        /// </summary>
        public int searchSeq;

        // Debounced live search
        internal async void RunSearchAsync(object? sender, EventArgs e)
        {
            // Stopping the timer makes each pause in typing trigger exactly one search.
            debounce.Stop();
            var q = box.Text.Trim();
            // Example: a search for "ab" takes number 1 and one for "abc" takes 2; if the "ab"
            // reply arrives last, 1 no longer matches and it is dropped.
            int seq = ++searchSeq;
            results.Children.Clear();
            if (q.Length < 2) return;
            var loading = Ui.Spinner(20, "Accent");
            loading.HorizontalAlignment = HorizontalAlignment.Left;
            loading.Margin = new Thickness(6, 8, 0, 4);
            results.Children.Add(loading);
            try
            {
                var r = await Owner.api.Get("users_search", "&q=" + Uri.EscapeDataString(q));
                if (seq != searchSeq) return; // a newer search has superseded this one
                results.Children.Clear();
                var users = r["users"] as JsonArray ?? new JsonArray();
                if (users.Count == 0) { results.Children.Add(Ui.CreateText("Bu adla bir oyuncu bulunamadı.", 12.5, "Muted", null, new Thickness(4, 8, 0, 4))); }
                foreach (var u in users) if (u != null) results.Children.Add(Owner.SearchRow(u));
            }
            catch (Exception ex) { if (seq == searchSeq) { results.Children.Clear(); results.Children.Add(Ui.CreateText(ex.Message, 12.5, "Danger", null, new Thickness(4, 8, 0, 4))); } }
        }

        internal void OnSearchTextChanged(object sender, TextChangedEventArgs e) { debounce.Stop(); debounce.Start(); }

        /// <summary>
        /// Enter sends a friend request only for names of at least three characters, one more than
        /// search needs; the box is cleared only when SendRequest reports success.
        /// </summary>
        internal async void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            var q = box.Text.Trim();
            if (q.Length < 3) return;
            if (await Owner.SendRequest(q)) box.Clear();
        }

        /// <summary>
        /// Clears the friend list, invites box and requests box, then rebuilds all three from
        /// Owner.friendsData and Owner.invitesData. With no friends data yet, it shows five
        /// placeholder rows instead and leaves the right-hand boxes empty.
        /// </summary>
        internal void RefreshFriends()
        {
            list.Children.Clear(); invitesBox.Children.Clear(); reqBox.Children.Clear();
            var friendsData = Owner.friendsData;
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
            // Except works on the node instances taken from friends, so offline holds every friend
            // not placed in online.
            var offline = friends.Except(online).ToList();
            summary.Text = friends.Count == 0 ? "Henüz arkadaşın yok." : $"{friends.Count} arkadaş · {online.Count} çevrimiçi";

            // An empty friend list shows the empty-state panel; the online and offline sections
            // are added only when they have members.
            if (friends.Count == 0) list.Children.Add(Owner.EmptyState("\uE716", "Birlikte oynamak daha korkutucu", "Arkadaşlarını takma adlarıyla ekle; oyundaki lobiden davet gönderebilir, davetleri buradan kabul edebilirsin."));
            if (online.Count > 0)
            {
                list.Children.Add(Ui.Overline($"Çevrimiçi — {online.Count}"));
                foreach (var u in online) list.Children.Add(Owner.FriendRow(u));
            }
            if (offline.Count > 0)
            {
                list.Children.Add(Ui.Overline($"Çevrimdışı — {offline.Count}", new Thickness(0, 18, 0, 10)));
                foreach (var u in offline) list.Children.Add(Owner.FriendRow(u));
            }
            // The invites card appears only when invitesData has entries, and null entries in it
            // are skipped.
            if (Owner.invitesData.Count > 0)
            {
                var group = new StackPanel();
                group.Children.Add(Ui.CreateText("Oyun davetleri", 16, "Text", FontWeights.SemiBold, new Thickness(0, 0, 0, 12)));
                foreach (var it in Owner.invitesData) if (it != null) group.Children.Add(Owner.InviteRow(it));
                var card = Ui.Card(group, new Thickness(20), new Thickness(0, 0, 0, 16), 16);
                card.BorderBrush = Ui.Hex("#5AE5484D");
                card.Background = new LinearGradientBrush(Color.FromArgb(48, 229, 72, 77), Color.FromRgb(21, 21, 26), 90);
                invitesBox.Children.Add(card);
            }
            // One requests card holds both groups; the outgoing heading gets a top margin only
            // when incoming requests sit above it.
            if (incoming.Count > 0 || outgoing.Count > 0)
            {
                var g = new StackPanel();
                if (incoming.Count > 0)
                {
                    g.Children.Add(Ui.CreateText($"Gelen istekler ({incoming.Count})", 16, "Text", FontWeights.SemiBold, new Thickness(0, 0, 0, 12)));
                    foreach (var u in incoming) g.Children.Add(Owner.RequestRow(u, incoming: true));
                }
                if (outgoing.Count > 0)
                {
                    g.Children.Add(Ui.CreateText("Gönderilen istekler", 14, "Muted", FontWeights.SemiBold, new Thickness(0, incoming.Count > 0 ? 14 : 0, 0, 10)));
                    foreach (var u in outgoing) g.Children.Add(Owner.RequestRow(u, incoming: false));
                }
                reqBox.Children.Add(Ui.Card(g, new Thickness(20), new Thickness(0, 0, 0, 16), 16));
            }
        }
    }

    private sealed partial class FriendRowContext
    {
        public MainWindow Owner;
        public string name;
        public string id;
        public Border row;
        public Button more;

        // Hover action reveal
        internal void OnRowMouseEnter(object sender, MouseEventArgs e) { row.Background = Ui.FindBrush("Panel"); Ui.To(more, UIElement.OpacityProperty, 1, 150); }

        /// <summary>
        /// Leaving the row restores the transparent background and fades the options button out
        /// again, a little slower than it fades in.
        /// </summary>
        internal void OnRowMouseLeave(object sender, MouseEventArgs e) { row.Background = Brushes.Transparent; Ui.To(more, UIElement.OpacityProperty, 0, 200); }

        /// <summary>
        /// A new menu is built on every click and opened directly below the options button.
        /// </summary>
        internal void OnMoreClicked(object sender, RoutedEventArgs e) { var m = BuildContextMenu(); m.PlacementTarget = more; m.Placement = PlacementMode.Bottom; m.IsOpen = true; }

        private ContextMenu BuildContextMenu()
        {
            var menu = new ContextMenu();
            var item = new MenuItem { Header = "Arkadaşlıktan çıkar", Icon = new TextBlock { Text = "\uE74D", FontFamily = Ui.IconFont } };
            item.Click += RemoveFriendClick;
            menu.Items.Add(item);
            return menu;
        }
    }
}
