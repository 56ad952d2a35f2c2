/*
 * Builds parts of the main window: friend-search rows, the library page, library game cards, a
 * top-corner clip, and the start-with-Windows setting. A search row checks the cached friendsData
 * to choose its right-hand element, and its "Ekle" button calls SendRequest, which posts to the
 * API and then refreshes social data. ShowLibrary creates a LibraryPage, gives it the count text
 * and card grid, fills them with Refresh, and then shows the page. LibraryCard builds each card's
 * visuals and hands them to a LibraryCardContext. That context's UpdateState runs once at build
 * time and is also added to pageUpdaters for later refreshes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace PelreVio;

public partial class MainWindow
{
    // -------- Arkadaş arama --------

    private FrameworkElement SearchRow(JsonNode u)
    {
        // The display name prefers nickname, then username, and falls back to an empty string when
        // both are missing.
        var name = u["nickname"]?.ToString() ?? u["username"]?.ToString() ?? "";
        var id = u["id"]?.ToString() ?? "";
        // Online only when the node's text is exactly "true"; a missing field or any other value
        // counts as offline.
        var online = u["online"]?.ToString() == "true";
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 2) };
        row.Children.Add(Ui.Avatar(name, 36, online ? "online" : "offline"));

        // Zaten arkadaşsa ya da isteği yollanmışsa düğme olmasın.
        var already = friendsData?["friends"] is JsonArray fs && fs.Any(f => f?["id"]?.ToString() == id);
        var sent = friendsData?["outgoing"] is JsonArray og && og.Any(f => f?["id"]?.ToString() == id);
        // Being a friend wins over a pending outgoing request, and only a user in neither list
        // gets an add button.
        FrameworkElement trailing;
        if (already)
            trailing = Ui.CreateText("Arkadaşsınız", 12.5, "Ok");
        else if (sent)
            trailing = Ui.CreateText("İstek gönderildi", 12.5, "Muted");
        else
        {
            // b starts as null so the click lambda can capture it. The button is disabled during
            // the request, shows "Gönderildi" and stays disabled on success, and is re-enabled on
            // failure so the user can retry.
            Button b = null;
            b = Ui.Btn("Ekle", "Btn.Small", "\uE8FA", async () => { b.IsEnabled = false; if (await SendRequest(name)) b.Content = "Gönderildi"; else b.IsEnabled = true; });
            trailing = b;
        }
        // The trailing element is docked right and added before info, so info, as the DockPanel's
        // last child, fills the remaining width.
        trailing.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(trailing, Dock.Right);
        row.Children.Add(trailing);

        var info = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.CreateText(name, 14, "Text", FontWeights.SemiBold));
        info.Children.Add(Ui.CreateText(online ? "Çevrimiçi" : "Çevrimdışı", 12, online ? "Ok" : "Subtle"));
        row.Children.Add(info);
        return row;
    }

    private async Task<bool> SendRequest(string nickname)
    {
        try
        {
            // A non-null "accepted" field in the response picks the "now friends" toast; otherwise
            // the request is reported as pending.
            var r = await api.Post("friend_request", new { nickname });
            if (r["accepted"] != null) Toast("Artık arkadaşsınız", nickname + " arkadaş listende.", "success");
            else Toast("İstek gönderildi", nickname + " kabul edince arkadaş listende görünecek.", "success");
            // The refresh updates friendsData, so rows built later show the new state instead of
            // an add button.
            await RefreshSocial();
            return true;
        }
        catch (Exception ex) { Toast("İstek gönderilemedi", ex.Message, "error"); return false; }
    }

    // -------- Kütüphane --------

    private Task ShowLibrary()
    {
        var page = new LibraryPage { Owner = this };
        var wrap = new StackPanel { Margin = new Thickness(28, 0, 28, 48) };
        var head = new DockPanel { Margin = new Thickness(0, 6, 0, 24) };
        var filter = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // IsChecked is set from libInstalledOnly before the Checked handlers are attached, so
        // building the tabs does not trigger a filter change.
        var all = new RadioButton { Style = Ui.FindStyle("Tab"), GroupName = "libfilter", Content = "Tümü", IsChecked = !libInstalledOnly };
        var installed = new RadioButton { Style = Ui.FindStyle("Tab"), GroupName = "libfilter", Content = "Yüklü", IsChecked = libInstalledOnly };
        all.Checked += page.ShowAllGames;
        installed.Checked += page.ShowInstalledOnly;
        filter.Children.Add(all);
        filter.Children.Add(installed);
        DockPanel.SetDock(filter, Dock.Right);
        head.Children.Add(filter);
        var left = new StackPanel();
        left.Children.Add(Ui.Heading("Kütüphane", 30, new Thickness(0)));
        // count and grid must be assigned before page.Refresh, which fills them.
        page.count = Ui.CreateText("", 13, "Muted", null, new Thickness(0, 2, 0, 0));
        left.Children.Add(page.count);
        head.Children.Add(left);
        wrap.Children.Add(head);
        // The negative right margin cancels the 20-unit right margin of the last card in each row.
        page.grid = new WrapPanel { Margin = new Thickness(0, 0, -20, 0) };
        wrap.Children.Add(page.grid);
        page.Refresh();
        SetPage(Ui.PageScroller(wrap));
        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    // -------- Oyun kartları --------

    private FrameworkElement LibraryCard(Game g, int order)
    {
        var card = new Border
        {
            Width = CardW,
            Margin = new Thickness(0, 0, 20, 24),
            Background = Ui.FindBrush("Panel"),
            BorderBrush = Ui.FindBrush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Cursor = Cursors.Hand
        };

        var body = new StackPanel();

        // Kapak + üzerine gelince açılan karartma/Oyna.
        var pic = Ui.Picture(g.Cover, 0, 600, Stretch.UniformToFill);
        // The cover is 16:9 across the card's inner width, excluding the 1px border on each side.
        // For example, a CardW of 300 gives 298 × 9 / 16 = 167.625.
        pic.Height = (CardW - 2) * 9.0 / 16.0;
        var thumb = new Grid { ClipToBounds = true };
        thumb.Children.Add(pic);
        // A radius of 13 is one less than the card's 14, so the cover follows the corner inside
        // the 1px border.
        RoundClipTop(thumb, 13);

        // The overlay starts fully transparent and is shown and hidden by the context's hover
        // handlers.
        var overlay = new Grid { Background = Ui.Hex("#800C0C0F"), Opacity = 0 };
        var play = new Border
        {
            Width = 58, Height = 58, CornerRadius = new CornerRadius(29),
            Background = Ui.FindBrush("Accent"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Effect = Ui.Shadow(20, 0.5, 2)
        };
        var playIcon = Ui.Icon("\uE768", 20, null);
        playIcon.Foreground = Brushes.White;
        playIcon.HorizontalAlignment = HorizontalAlignment.Center;
        playIcon.Margin = new Thickness(3, 0, 0, 0);
        play.Child = playIcon;
        overlay.Children.Add(play);
        thumb.Children.Add(overlay);

        var stateBadge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10)
        };
        var stateText = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.Bold };
        stateBadge.Child = stateText;
        thumb.Children.Add(stateBadge);

        // Maximum is 1, so the bar's value is a fraction of completion. It stays collapsed until
        // the state update shows it.
        var progress = new ProgressBar
        {
            Maximum = 1, Height = 4, VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed, Background = Ui.Hex("#600C0C0F")
        };
        thumb.Children.Add(progress);

        body.Children.Add(thumb);

        // Başlık, sağda iş düğmesi ve alta durum etiketi.
        var foot = new DockPanel { Margin = new Thickness(16, 14, 10, 16) };
        // The button's own action is empty; its menu comes from the Click handler attached after
        // the context is built.
        var more = Ui.IconBtn("\uE712", "Diğer", () => { }, 34);
        DockPanel.SetDock(more, Dock.Right);
        foot.Children.Add(more);
        var actionBtn = ActionButton(g, false);
        actionBtn.Margin = new Thickness(8, 0, 4, 0);
        actionBtn.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(actionBtn, Dock.Right);
        foot.Children.Add(actionBtn);
        var textCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textCol.Children.Add(Ui.CreateText(g.Title, 15.5, "Text", FontWeights.SemiBold));
        var sub = Ui.CreateText("", 12, "Muted", null, new Thickness(0, 3, 0, 0));
        textCol.Children.Add(sub);
        foot.Children.Add(textCol);
        body.Children.Add(foot);
        card.Child = body;

        // The context keeps references to the parts whose look depends on the game's state, so
        // UpdateState can change them later.
        var ctx = new LibraryCardContext { Main = this, Game = g, progress = progress, stateText = stateText, stateBadge = stateBadge, sub = sub, play = play, more = more, card = card, overlay = overlay, order = order };
        ctx.UpdateState();
        // UpdateState runs once now so the card is correct on first display, and pageUpdaters lets
        // later state changes re-run it.
        pageUpdaters.Add(ctx.UpdateState);

        // "..." ve karta sağ tık aynı açılır menüyü gösterir.
        more.Click += ctx.ShowMoreMenu;
        card.MouseRightButtonUp += ctx.ShowCardMenu;

        // Kapağa ya da başlığa tıklanınca tıklama kartın geri kalanına düşmesin.
        thumb.MouseLeftButtonUp += ctx.HandleCardClick;
        // A title click opens the game page, while a cover click goes to the context's card-click
        // handler.
        textCol.MouseLeftButtonUp += ctx.OpenGamePage;

        // The zoom scales only the picture, and the clipped thumb keeps the enlarged image inside
        // the card.
        Ui.HoverZoom(card, pic, 1.05);
        card.MouseEnter += ctx.ShowOverlay;
        card.MouseLeave += ctx.HideOverlay;

        // The entry animation waits for Loaded, so it runs only once the card is in the visual
        // tree.
        card.Loaded += ctx.AnimateIn;
        return card;
    }

    // Köşelerini yuvarla — kapak dikdörtgen, kartın üst köşeleri de daire olsun.
    private static void RoundClipTop(FrameworkElement fe, double r)
    {
        // The clip depends on the actual size, so it is rebuilt after every size change.
        fe.SizeChanged += (_, _) =>
        {
            double w = fe.ActualWidth, h = fe.ActualHeight;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // The path starts bottom-left, rises to y=r, arcs to (r,0), runs across to w−r,
                // arcs to (w,r) and drops to bottom-right. Closing the figure makes the bottom
                // edge straight. For example, w=298 and r=13 give arcs ending at (13,0) and
                // (298,13).
                ctx.BeginFigure(new Point(0, h), true, true);
                ctx.LineTo(new Point(0, r), false, false);
                ctx.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
                ctx.LineTo(new Point(w - r, 0), false, false);
                ctx.ArcTo(new Point(w, r), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
                ctx.LineTo(new Point(w, h), false, false);
            }
            // Freezing makes the geometry read-only before it is assigned as the clip.
            geo.Freeze();
            fe.Clip = geo;
        };
    }

    // -------- Sistem --------

    private static bool StartsWithWindows()
    { try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("PelreVio") != null; } catch { return false; } }

    /// <summary>
    /// The value name "PelreVio" is the same one StartsWithWindows looks for. Unlike that check,
    /// this method has no try block, so registry errors reach the caller.
    /// </summary>
    private static void SetStartWithWindows(bool on)
    {
        // CreateSubKey opens the Run key if it exists and creates it otherwise.
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        // The executable path is quoted so paths with spaces stay one argument, and --autostart
        // marks launches that come from Windows startup.
        if (on) k.SetValue("PelreVio", "\"" + Environment.ProcessPath + "\" --autostart");
        else k.DeleteValue("PelreVio", false);
    }
}
