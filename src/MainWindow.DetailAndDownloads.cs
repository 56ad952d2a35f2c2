/*
 * Builds the parts of the main window's game detail page and the downloads page. The detail page
 * has a screenshot gallery, a tab strip, notice boxes and a loading skeleton. The gallery keeps
 * its image, counter, arrows and thumbnail frames on one GalleryState object, and the thumbnail
 * and arrow handlers act on that object. The downloads page is owned by a DownloadListBuilder that
 * sorts jobs into active, queued and finished groups and registers itself through
 * pageDownloadHook. On each job change it compares a signature of every job's slug and state, then
 * either rebuilds the whole list or runs the one updater for that job's row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PelreVio;

public partial class MainWindow
{
    // ---- Detail page: horizontal gallery ----------------------------------------------
    // - one large image with a counter, prev/next arrows at the two ends of the gallery
    // - a row of thumbnails below it

    private FrameworkElement Gallery(Game g)
    {
        // Builds one 44×44 glass button for a gallery end. Its alignment pins it to the left or
        // right side of the big image's grid, and the 14 px side margin keeps it away from the
        // rounded corners.
        Button Arrow(string glyph, HorizontalAlignment ha) => new()
        {
            Style = Ui.FindStyle("Btn.Glass"),
            Content = new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 14 },
            Width = 44, Height = 44, Padding = new Thickness(0),
            HorizontalAlignment = ha, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0),
            Opacity = 0,   // shown on hover
        };

        // Every gallery element is stored on this single state object, so the size, hover, click
        // and thumbnail handlers attached below all work on the same image, counter and frame
        // list.
        var state = new GalleryState { Game = g };
        var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 30) };

        // ClipToBounds together with RoundClip at radius 14 cuts the image to rounded corners
        // instead of letting it spill over them.
        state.big = new Grid { ClipToBounds = true };
        Ui.RoundClip(state.big, 14);
        // Shimmer under the image: it sits until the picture has loaded, so the gallery never
        // comes up as a black rectangle first.
        state.ph = new Border { Background = Ui.Shimmer };
        // The image starts fully transparent. Grid children in one cell draw in the order they are
        // added, so the shimmer, image, counter and arrows stack from bottom to top.
        state.img = new Image { Stretch = Stretch.UniformToFill, Opacity = 0 };
        RenderOptions.SetBitmapScalingMode(state.img, BitmapScalingMode.HighQuality);
        state.big.Children.Add(state.ph);
        state.big.Children.Add(state.img);
        // The resize handler lives on the state object, so it can reach the same image and
        // placeholder.
        state.big.SizeChanged += state.OnSizeChanged;

        // The counter badge sits at the bottom right. Its background is ARGB hex whose alpha byte
        // B3 (179 of 255) gives about 70 % opacity.
        var counter = new Border
        {
            Background = Ui.Hex("#B30C0C0F"), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(14),
        };
        // The counter text is created empty and kept on the state, so later code can change it
        // without searching the tree.
        state.counterText = Ui.CreateText("", 12, "Text", FontWeights.SemiBold);
        counter.Child = state.counterText;
        state.big.Children.Add(counter);

        state.prev = Arrow("\uE72B", HorizontalAlignment.Left);
        state.next = Arrow("\uE72A", HorizontalAlignment.Right);
        state.big.Children.Add(state.prev);
        state.big.Children.Add(state.next);
        state.big.MouseEnter += state.OnGalleryMouseEnter;
        state.big.MouseLeave += state.OnGalleryMouseLeave;

        wrap.Children.Add(state.big);

        // Thumbnail row.
        var track = new StackPanel { Orientation = Orientation.Horizontal };
        // A hidden horizontal bar still allows scrolling while showing no scrollbar. Vertical
        // scrolling is disabled, so the thumbnails are measured at their own fixed height.
        var bar = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = track, Margin = new Thickness(0, 12, 0, 0),
        };
        wrap.Children.Add(bar);

        // The frames list is filled in the same order as g.Shots, so a shot index and a frame
        // index always refer to the same screenshot.
        state.frames = new List<Border>();
        // The value -1 marks that no shot is selected yet, before ShowShot(0) runs at the end.
        state.cur = -1;
        for (int i = 0; i < g.Shots.Count; i++)
        {
            // Each thumbnail gets its own ShotFrame, which holds its index and a link back to the
            // shared state; its click and hover handlers use these.
            var shot = new ShotFrame { Gallery = state };
            var thumb = Ui.Picture(g.Shots[i], 8, 320, Stretch.UniformToFill);
            // Thumbnails start dimmed at 0.55 with a transparent 2 px border. Because the border
            // space is always reserved inside the fixed 148×84 size, colouring it later does not
            // shift the row.
            shot.frame = new Border
            {
                Width = 148, Height = 84, CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(2), Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 10, 0),
                Child = thumb, Cursor = Cursors.Hand,
                Opacity = 0.55, BorderBrush = Brushes.Transparent,
            };
            shot.idx = i;
            shot.frame.MouseLeftButtonUp += shot.OnThumbnailClick;
            shot.frame.MouseEnter += shot.OnThumbnailMouseEnter;
            shot.frame.MouseLeave += shot.OnThumbnailMouseLeave;
            state.frames.Add(shot.frame);
            track.Children.Add(shot.frame);
        }

        // The arrows are wired only after every frame exists, so stepping through shots can reach
        // every thumbnail.
        state.prev.Click += state.ShowPrevious;
        state.next.Click += state.ShowNext;

        // The first shot is shown last, once the image, counter, arrows and full frame list are
        // all in place.
        state.ShowShot(0);
        return wrap;
    }

    // ---- Detail page: tabs --------------------------------------------------------
    // About, Features, System requirements, Content warning; each tab's content is built on demand.

    private FrameworkElement Tabs(Game g)
    {
        // The builder keeps the window and game, so each tab-content method can be handed to
        // AddTab and run later.
        var tabs = new TabBuilder { Owner = this, Game = g };
        var root = new StackPanel();
        tabs.bar = new StackPanel { Orientation = Orientation.Horizontal };
        // The -1 top margin pulls the one-pixel rule up by a pixel, so it sits tight under the tab
        // bar.
        var rule = new Border { Height = 1, Background = Ui.FindBrush("Line"), Margin = new Thickness(0, -1, 0, 22) };
        tabs.content = new ContentControl { Focusable = false };
        // A new Guid in "N" format (32 hex digits, no dashes) makes this group string unique for
        // every call.
        tabs.group = "tabs" + Guid.NewGuid().ToString("N");

        // Only the About tab passes true. Features is added only when the game has features, while
        // Requirements and Warning are always added because their builders have fallback text for
        // empty data.
        tabs.AddTab("Hakkında", tabs.GetAboutTab, true);
        if (g.Features.Count > 0) tabs.AddTab("Özellikler", tabs.GetFeaturesTab, false);
        tabs.AddTab("Sistem gereksinimleri", tabs.GetRequirementsTab, false);
        tabs.AddTab("İçerik uyarısı", tabs.GetWarningTab, false);

        root.Children.Add(tabs.bar);
        root.Children.Add(rule);
        root.Children.Add(tabs.content);
        return root;
    }

    private static TextBlock Para(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 25, Foreground = Ui.FindBrush("Text"),
        Margin = new Thickness(0, 0, 0, 14),
    };

    private FrameworkElement AboutTab(Game g)
    {
        var stack = new StackPanel();
        // Falls back to the tagline when the description is empty. Splitting on '\n' with trimming
        // and empty removal turns "A\n\n B \r\n" into the two paragraphs "A" and "B".
        foreach (var p in (g.Description.Length > 0 ? g.Description : g.Tagline).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            stack.Children.Add(Para(p));

        if (g.IsDemo)
            stack.Children.Add(Notice("\uE946", "Demo sürümü",
                "Bu bir DEMO sürümüdür: içerik eksik olabilir, hatalar ve performans sorunları görülebilir; ilerleme sonraki sürümlerde sıfırlanabilir.",
                "#241C0A", "#5A4615", "Gold"));

        // Facts (Players / Genre / Languages / Age rating)
        var facts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Adds one label chip to the facts row. A null, empty or whitespace value adds nothing, so
        // only filled facts appear.
        void Fact(string k, string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return;
            var chip = new Border
            {
                Background = Ui.FindBrush("Panel"), BorderBrush = Ui.FindBrush("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 10, 10), MinWidth = 160,
            };
            var s = new StackPanel();
            // The label is upper-cased with Ui.Culture rather than the thread's current culture.
            s.Children.Add(Ui.CreateText(k.ToUpper(Ui.Culture), 10.5, "Subtle", FontWeights.Bold));
            s.Children.Add(Ui.CreateText(v, 14, "Text", null, new Thickness(0, 4, 0, 0)));
            chip.Child = s;
            facts.Children.Add(chip);
        }
        Fact("Oyuncu", g.Players);
        Fact("Tür", g.Genre);
        Fact("Diller", g.Languages);
        Fact("Yaş sınırı", g.Age);
        stack.Children.Add(facts);
        return stack;
    }

    private FrameworkElement FeaturesTab(Game g)
    {
        // A two-column UniformGrid gives every cell the same size; with an odd number of features,
        // the last row has one empty slot.
        var grid = new UniformGrid { Columns = 2 };
        foreach (var item in g.Features)
        {
            var cell = new Border
            {
                Background = Ui.FindBrush("Panel"), BorderBrush = Ui.FindBrush("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 10, 10),
            };
            var row = new DockPanel();
            var dot = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Ui.FindBrush("AccentSoft"), VerticalAlignment = VerticalAlignment.Top };
            dot.Child = Ui.Icon("\uE73E", 12, "Accent");
            ((TextBlock)dot.Child).HorizontalAlignment = HorizontalAlignment.Center;
            row.Children.Add(dot);
            // TrimStart removes any leading run of dashes, bullets, asterisks and spaces, for
            // example "- • Co-op" becomes "Co-op".
            row.Children.Add(Ui.CreateText(item.TrimStart('-', '•', '*', ' '), 14, "Text", null, new Thickness(12, 3, 0, 0), true));
            cell.Child = row;
            grid.Children.Add(cell);
        }
        return grid;
    }

    private FrameworkElement RequirementsTab(Game g)
    {
        var stack = new StackPanel();
        // Splitting with trimming and empty removal means text made only of blank lines counts as
        // no requirements.
        var lines = g.Requirements.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With no lines, the page shows a single muted message in a card instead of an empty
        // "Windows" section.
        if (lines.Length == 0)
        {
            stack.Children.Add(Ui.CreateText("Sistem gereksinimleri yakında açıklanacak.", 14, "Muted"));
            return Ui.Card(stack, null, null, 14);
        }

        stack.Children.Add(Ui.Overline("Windows", new Thickness(0, 0, 0, 6)));
        foreach (var line in lines)
        {
            // A colon at index 1 to 39 splits the line into label and value, so "OS: Windows 10"
            // becomes "OS" | "Windows 10". A missing colon, a leading colon, or one at index 40 or
            // later leaves the line as plain wrapped text.
            int colon = line.IndexOf(':');
            if (colon > 0 && colon < 40)
            {
                var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                // The label column is fixed at 190 px and the value column takes the rest, so
                // values line up across rows.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(Ui.CreateText(line[..colon].Trim(), 13.5, "Muted"));
                var v = Ui.CreateText(line[(colon + 1)..].Trim(), 13.5, "Text", null, null, true);
                Grid.SetColumn(v, 1);
                row.Children.Add(v);
                stack.Children.Add(row);
            }
            else stack.Children.Add(Ui.CreateText(line, 13.5, "Text", null, new Thickness(0, 10, 0, 0), true));
        }
        return Ui.Card(stack, new Thickness(24, 20, 24, 22), null, 14);
    }

    private FrameworkElement WarningTab(Game g)
    {
        var stack = new StackPanel();
        // Uses built-in warning text when the game has none. The title appends the age rating in
        // parentheses only when one is set, for example "(18+)".
        var text = g.Warning.Length > 0 ? g.Warning : "Korku, ani korkutmalar, yüksek sesler ve kan içerir. Yanıp sönen ışıklar içerir; ışığa duyarlı epilepsi riski olanlar dikkatli olmalı.";
        stack.Children.Add(Notice("\uE7BA", "İçerik uyarısı" + (g.Age.Length > 0 ? " (" + g.Age + ")" : ""), text,
                                  "#2A1214", "#5A2328", "Danger"));
        if (g.IsDemo)
            stack.Children.Add(Notice("\uE946", "Demo sürümü",
                "İçerik eksik olabilir, hatalar ve performans sorunları görülebilir; ilerleme sonraki sürümlerde sıfırlanabilir.",
                "#241C0A", "#5A4615", "Gold"));
        return stack;
    }

    /// <summary>
    /// Creates a coloured callout. The bg and border arguments are hex colour strings for Ui.Hex,
    /// and iconBrush is a brush key for Ui.Icon. The icon docks left and the text stack, as the
    /// DockPanel's last child, fills the rest.
    /// </summary>
    private static Border Notice(string glyph, string title, string text, string bg, string border, string iconBrush)
    {
        var row = new DockPanel();
        row.Children.Add(Ui.Icon(glyph, 18, iconBrush, new Thickness(0, 1, 14, 0)));
        ((TextBlock)row.Children[0]).VerticalAlignment = VerticalAlignment.Top;
        var s = new StackPanel();
        s.Children.Add(Ui.CreateText(title, 14.5, "Text", FontWeights.SemiBold));
        s.Children.Add(Ui.CreateText(text, 13.5, "Muted", null, new Thickness(0, 4, 0, 0), true));
        row.Children.Add(s);
        return new Border
        {
            Background = Ui.Hex(bg), BorderBrush = Ui.Hex(border), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 12),
            Child = row,
        };
    }

    // Placeholder of grey shimmering blocks shown while the detail page loads.
    private FrameworkElement DetailSkeleton()
    {
        // The skeleton's blocks roughly follow the real page's layout: a 420 px hero, then a wide
        // left column and a 386 px right column.
        var wrap = new StackPanel { Margin = new Thickness(28, 0, 28, 40) };
        var hero = new Grid { Height = 420 };
        hero.Children.Add(new Border { CornerRadius = new CornerRadius(18), Background = Ui.Shimmer });
        wrap.Children.Add(hero);

        var cols = new Grid { Margin = new Thickness(0, 30, 0, 0) };
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(386) });
        var left = new StackPanel();
        left.Children.Add(new Border { Height = 360, CornerRadius = new CornerRadius(14), Background = Ui.Shimmer });
        left.Children.Add(Ui.Skeleton(320, 18, 6, new Thickness(0, 26, 0, 14)));
        left.Children.Add(Ui.Skeleton(520, 14, 5, new Thickness(0, 0, 0, 10)));
        left.Children.Add(Ui.Skeleton(460, 14, 5));
        cols.Children.Add(left);
        // The -230 top margin lifts the 460 px right block halfway up, so it overlaps the hero
        // above it.
        var right = new Border { Height = 460, CornerRadius = new CornerRadius(18), Background = Ui.Shimmer, Margin = new Thickness(36, -230, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(right, 1);
        cols.Children.Add(right);
        wrap.Children.Add(cols);
        return wrap;
    }

    // ---- Downloads page -----------------------------------------------------------

    private void ShowDownloads()
    {
        // Every call creates a new list builder and replaces the whole page, so no state carries
        // over from an earlier view.
        var list = new DownloadListBuilder { Owner = this };
        var wrap = new StackPanel { Margin = new Thickness(28, 0, 28, 48), MaxWidth = 1200, HorizontalAlignment = HorizontalAlignment.Stretch };
        var head = new DockPanel { Margin = new Thickness(0, 6, 0, 24) };
        list.clear = Ui.Btn("Tamamlananları temizle", "Btn.SmallSecondary", "\uE74D", list.ClearFinishedDownloads);
        list.clear.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(list.clear, Dock.Right);
        head.Children.Add(list.clear);
        var left = new StackPanel();
        left.Children.Add(Ui.Heading("İndirmeler", 30, new Thickness(0)));
        left.Children.Add(Ui.CreateText("Aynı anda bir oyun indirilir; diğerleri sırada bekler. Duraklatılan indirmeler kaldığı yerden devam eder.", 13, "Muted", null, new Thickness(0, 2, 0, 0)));
        head.Children.Add(left);
        wrap.Children.Add(head);

        list.body = new StackPanel();
        wrap.Children.Add(list.body);

        // The rows map is filled by ActiveCard and QueueRow with one updater per job. The
        // signature is taken before the first build, so the first job change is compared against
        // what is on screen.
        list.rows = new Dictionary<DownloadJob, Action>();
        list.signature = list.BuildSignature();
        list.RebuildList();

        // Job changes for this page go through OnJobChanged from now on.
        pageDownloadHook = list.OnJobChanged;
        SetPage(Ui.PageScroller(wrap));
    }

    private sealed class DownloadListBuilder
    {
        public MainWindow Owner;
        public Button clear;
        public StackPanel body;
        public Dictionary<DownloadJob, Action> rows;
        public string signature;

        /// <summary>
        /// Clearing finished jobs also changes the clear button's visibility and the headings, so
        /// the whole page is rebuilt through ShowDownloads.
        /// </summary>
        internal void ClearFinishedDownloads()
        {
            Owner.downloadManager.ClearFinished();
            Owner.ShowDownloads();
        }

        internal void RebuildList()
        {
            // The body, the row map and the window's page updaters are all cleared together, so no
            // updater stays tied to a removed row.
            body.Children.Clear();
            rows.Clear();
            Owner.pageUpdaters.Clear();
            // The active job is the running one or, if none is running, the first paused job.
            // Queued jobs are every other job still active, and finished jobs are sorted newest
            // first by their Finished value.
            var active = Owner.downloadManager.Running ?? Owner.downloadManager.Jobs.FirstOrDefault(j => j.State == JobState.Paused);
            var queued = Owner.downloadManager.Jobs.Where(j => j.Active && j != active).ToList();
            var done = Owner.downloadManager.Jobs.Where(j => !j.Active).OrderByDescending(j => j.Finished).ToList();
            // The clear button is shown only when there is at least one finished job to clear.
            clear.Visibility = done.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With no jobs at all, an empty state with a link to the library replaces the list.
            if (active == null && queued.Count == 0 && done.Count == 0)
            {
                body.Children.Add(Owner.EmptyState("\uE896", "İndirme yok",
                    "Kütüphanendeki bir oyunu yüklediğinde ya da güncellediğinde ilerlemesini burada görürsün.",
                    "Kütüphaneye git", () => Owner.Navigate("library", Owner.OpenLibrary)));
                return;
            }
            if (active != null)
            {
                // The active job's heading reads as downloading when its state is Running and as
                // paused in every other case.
                body.Children.Add(Ui.Overline(active.State == JobState.Running ? "Şimdi indiriliyor" : "Duraklatıldı"));
                body.Children.Add(Owner.ActiveCard(active, rows));
            }
            if (queued.Count > 0)
            {
                body.Children.Add(Ui.Overline($"Sırada ({queued.Count})", new Thickness(0, 26, 0, 10)));
                foreach (var j in queued) body.Children.Add(Owner.QueueRow(j, rows));
            }
            if (done.Count > 0)
            {
                body.Children.Add(Ui.Overline("Tamamlananlar", new Thickness(0, 26, 0, 10)));
                foreach (var j in done) body.Children.Add(Owner.QueueRow(j, rows));
            }
        }

        /// <summary>
        /// Joins each job's slug and state with '|', so jobs "abc" Running and "def" Queued give
        /// "abcRunning|defQueued". Adding, removing, reordering or changing the state of a job
        /// changes the signature, while a progress-only change does not.
        /// </summary>
        internal string BuildSignature() => string.Join("|", Owner.downloadManager.Jobs.Select(j => j.Game.Slug + j.State));

        /// <summary>
        /// A changed signature means the groups may have changed, so the list is rebuilt. Otherwise
        /// only that job's row updater runs, and a job with no row is ignored.
        /// </summary>
        internal void OnJobChanged(DownloadJob j)
        {
            var s = BuildSignature();
            if (s != signature) { signature = s; RebuildList(); }
            else if (rows.TryGetValue(j, out var u)) u();
        }
    }
}
