/*
 * Builds the main window's settings page and store page as WPF element trees made in code, and
 * hands each one to SetPage inside a page scroller. The settings builder creates a SettingsPage
 * helper and stores on it the controls its handlers need: the name fields, the save button, the
 * path and cache labels, the startup toggle and the password box. It then wires button clicks to
 * that helper. The store builder reads storeOrder and lays out a hero, a full game grid and up to
 * four genre rows. If storeOrder is empty, it first shows a skeleton and loads the list. Otherwise
 * it starts a background refresh and builds from the list it already has. currentKey is captured
 * before any await, so a load that finishes after the user has moved to another page does not
 * replace that page.
 */
using System.Linq;

namespace PelreVio {
public partial class MainWindow : System.Windows.Window {
    private void ShowSettings() {
        // Five columns: three star-width content columns at indices 0, 2 and 4, separated by fixed
        // 14-unit gaps at 1 and 3. The indices 0, 2 and 4 match the values passed to AddField
        // below.
        var form = new System.Windows.Controls.Grid(); form.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition()); form.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(14) }); form.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition()); form.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(14) }); form.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        // The helper gets a back-reference to this window and the form grid. Its remaining fields
        // are filled in as the matching controls are built.
        var sp = new SettingsPage { Main = this, form = form };
        sp.fFirst = sp.AddField("Ad", api.FirstName, 0); sp.fLast = sp.AddField("Soyad", api.LastName, 2); sp.fNick = sp.AddField("Takma ad (oyunlarda görünür)", api.Nickname, 4);
        // The button is created without a handler. Click is attached only after sp.save holds the
        // button.
        var save = Ui.Btn("Profili kaydet", "Btn.Small", "\uE73E", null, new System.Windows.Thickness(0, 16, 0, 0)); save.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; sp.save = save; save.Click += sp.SaveProfileClick;

        var account = new System.Windows.Controls.StackPanel();
        var acc = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 20) };
        // DockPanel docks children in the order they are added. The right-docked logout button is
        // added first and takes the right edge, the avatar docks left by default, and meta, added
        // last, fills what remains.
        var logout = Ui.Btn("Çıkış yap", "Btn.SmallSecondary", "\uE7E8", sp.SignOut); logout.VerticalAlignment = System.Windows.VerticalAlignment.Center; System.Windows.Controls.DockPanel.SetDock(logout, System.Windows.Controls.Dock.Right); acc.Children.Add(logout);
        acc.Children.Add(Ui.Avatar(api.Nickname, 64, "online"));
        var meta = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center }; meta.Children.Add(Ui.CreateText(api.Nickname, 20, "Text", System.Windows.FontWeights.SemiBold)); meta.Children.Add(Ui.CreateText(api.Email, 13, "Muted", null, new System.Windows.Thickness(0, 2, 0, 0))); acc.Children.Add(meta);
        account.Children.Add(acc); account.Children.Add(form); account.Children.Add(save);

        var downloads = new System.Windows.Controls.StackPanel();
        var dirRow = new System.Windows.Controls.DockPanel();
        // Both buttons dock right. folderBtn is added first, so it is rightmost and change sits to
        // its left. dirBox, added last, fills the remaining width.
        var change = Ui.Btn("Değiştir", "Btn.SmallSecondary", "\uE838", null, new System.Windows.Thickness(10, 0, 0, 0)); var folderBtn = Ui.Btn("Aç", "Btn.SmallSecondary", null, sp.OpenGamesFolder, new System.Windows.Thickness(8, 0, 0, 0)); System.Windows.Controls.DockPanel.SetDock(folderBtn, System.Windows.Controls.Dock.Right); System.Windows.Controls.DockPanel.SetDock(change, System.Windows.Controls.Dock.Right); dirRow.Children.Add(folderBtn); dirRow.Children.Add(change);
        // The label starts out showing Installer.GamesRoot. It is kept on sp so the helper can
        // reach it after the page is built.
        var dirBox = new System.Windows.Controls.Border { Background = Ui.FindBrush("Panel2"), BorderBrush = Ui.FindBrush("Line2"), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(10), Padding = new System.Windows.Thickness(14, 0, 14, 0), Height = 40 }; System.Windows.Controls.TextBlock pathText = Ui.CreateText(Installer.GamesRoot, 13, "Text"); pathText.VerticalAlignment = System.Windows.VerticalAlignment.Center; sp.pathText = pathText; dirBox.Child = pathText; dirRow.Children.Add(dirBox);
        // A null control makes Setting produce only the title and description, and the folder row
        // goes underneath.
        downloads.Children.Add(Setting("Kurulum klasörü", "Yeni oyunlar bu klasöre yüklenir. Yüklü oyunlar bulundukları yerde kalır.", null));
        downloads.Children.Add(dirRow);
        change.Click += sp.ChooseInstallFolder;
        var reset = Ui.Btn("Varsayılana dön", "Btn.Link", null, sp.ResetInstallFolder, new System.Windows.Thickness(2, 10, 0, 0)); reset.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; downloads.Children.Add(reset);
        downloads.Children.Add(Ui.Divider(new System.Windows.Thickness(0, 18, 0, 16)));
        // Created empty here but added to the panel only after the clear-cache row, so it appears
        // beneath that row.
        System.Windows.Controls.TextBlock cacheText = Ui.CreateText("", 12.5, "Muted"); sp.cacheText = cacheText;
        downloads.Children.Add(Setting("Görsel önbelleği", "Mağaza görselleri tekrar indirilmesin diye saklanır.", Ui.Btn("Temizle", "Btn.SmallSecondary", null, sp.ClearImageCache)));
        // Computed once when the page is built, for example "Önbellek: " + Ui.Size(bytes) + " · "
        // + the cache directory.
        cacheText.Text = "Önbellek: " + Ui.Size(ImageCache.SizeOnDisk()) + " · " + ImageCache.Dir;
        downloads.Children.Add(cacheText);

        var general = new System.Windows.Controls.StackPanel();
        // The toggle's initial state is read once from StartsWithWindows when the page is built.
        System.Windows.Controls.CheckBox startup = new System.Windows.Controls.CheckBox { Style = Ui.FindStyle("Toggle"), IsChecked = StartsWithWindows() };
        sp.startup = startup; startup.Click += sp.ToggleStartup;
        general.Children.Add(Setting("Windows ile başlat", "Bilgisayar açılınca PelreVio simge durumunda başlar; davetleri kaçırmazsın.", startup));
        general.Children.Add(Ui.Divider(new System.Windows.Thickness(0, 16, 0, 16)));
        general.Children.Add(Setting("Dil", "PelreVio şu an yalnızca Türkçe.", new System.Windows.Controls.Border { Background = Ui.FindBrush("Panel2"), CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(14, 8, 14, 8), Child = Ui.CreateText("Türkçe", 13.5, "Text", System.Windows.FontWeights.SemiBold) }));

        var about = new System.Windows.Controls.StackPanel();
        var updateRow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 16) };
        var check = Ui.Btn("Güncellemeleri denetle", "Btn.SmallSecondary", "\uE72C", sp.CheckUpdates); check.VerticalAlignment = System.Windows.VerticalAlignment.Center; System.Windows.Controls.DockPanel.SetDock(check, System.Windows.Controls.Dock.Right); updateRow.Children.Add(check);
        var appBadge = new System.Windows.Controls.Border { Width = 48, Height = 48, CornerRadius = new System.Windows.CornerRadius(14), Background = Ui.FindBrush("AccentGrad"), Child = new System.Windows.Controls.TextBlock { Text = "O", FontFamily = Ui.Display, FontSize = 28, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, -3, 0, 0) } }; updateRow.Children.Add(appBadge);
        // The server part is appended only when api.Overridden is true.
        var aboutMeta = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center }; aboutMeta.Children.Add(Ui.CreateText("PelreVio", 16, "Text", System.Windows.FontWeights.SemiBold)); aboutMeta.Children.Add(Ui.CreateText("Sürüm " + AppVersion + " · © Telrano Yazılım" + (api.Overridden ? " · Sunucu: " + api.BaseUrl : ""), 12.5, "Muted")); updateRow.Children.Add(aboutMeta);
        about.Children.Add(updateRow);
        var links = new System.Windows.Controls.WrapPanel();
        links.Children.Add(Ui.Btn("Kullanım Koşulları", "Btn.SmallSecondary", "\uE71B", sp.OpenTerms, new System.Windows.Thickness(0, 0, 8, 8)));
        links.Children.Add(Ui.Btn("Lisans Sözleşmesi (EULA)", "Btn.SmallSecondary", "\uE71B", sp.OpenEula, new System.Windows.Thickness(0, 0, 8, 8)));
        links.Children.Add(Ui.Btn("Gizlilik Politikası (KVKK)", "Btn.SmallSecondary", "\uE71B", sp.OpenPrivacy, new System.Windows.Thickness(0, 0, 8, 8)));
        links.Children.Add(Ui.Btn("Web sitesi", "Btn.SmallSecondary", "\uE774", sp.OpenApiBase, new System.Windows.Thickness(0, 0, 8, 8)));
        about.Children.Add(links);

        var danger = new System.Windows.Controls.StackPanel(); danger.Children.Add(Setting("Hesabı sil", "Hesabın, kütüphanen ve arkadaş listen kalıcı olarak silinir. Bu işlem geri alınamaz.", null));
        var delRow = new System.Windows.Controls.DockPanel();
        // The password box is stored on sp, and the delete handler is attached through Click
        // below.
        var pw = new System.Windows.Controls.PasswordBox { Height = 40 }; sp.PasswordBox = pw; var delBtn = Ui.Btn("Hesabımı sil", "Btn.Danger", "\uE74D", null, new System.Windows.Thickness(10, 0, 0, 0)); delBtn.Height = 40; System.Windows.Controls.DockPanel.SetDock(delBtn, System.Windows.Controls.Dock.Right);
        // delBtn is added first and docks right. The StackPanel holding the password box is the
        // last child and fills the rest.
        delRow.Children.Add(delBtn); var delRight = new System.Windows.Controls.StackPanel(); delRight.Children.Add(pw); delRow.Children.Add(delRight);
        danger.Children.Add(Ui.CreateText("Onaylamak için şifreni gir", 12.5, "Muted", null, new System.Windows.Thickness(0, 0, 0, 6)));
        danger.Children.Add(delRow);
        delBtn.Click += sp.DeleteAccountClick;
        var dangerCard = Section("Tehlikeli bölge", danger);
        // Set after Section has built the card, so only this card gets a different border colour.
        dangerCard.BorderBrush = Ui.Hex("#40FF6363");

        // MaxWidth with left alignment keeps wide windows from stretching the rows past 900 units.
        var page = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(28, 0, 28, 56), MaxWidth = 900, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        page.Children.Add(Ui.Heading("Ayarlar", 30, new System.Windows.Thickness(0, 6, 0, 24)));
        page.Children.Add(Section("Hesap", account));
        page.Children.Add(Section("İndirme ve kurulum", downloads));
        page.Children.Add(Section("Genel", general));
        page.Children.Add(Section("Hakkında", about));
        page.Children.Add(dangerCard);
        SetPage(Ui.PageScroller(page));
    }
    /// <summary>
    /// Puts an overline title above the body inside a card. Its 18-unit bottom margin is the gap
    /// between consecutive sections.
    /// </summary>
    private static System.Windows.Controls.Border Section(string title, System.Windows.UIElement body) {
        var inner = new System.Windows.Controls.StackPanel(); inner.Children.Add(Ui.Overline(title, new System.Windows.Thickness(0, 0, 0, 16))); inner.Children.Add(body);
        return Ui.Card(inner, new System.Windows.Thickness(26, 22, 26, 24), new System.Windows.Thickness(0, 0, 0, 18), 16);
    }
    /// <summary>
    /// Builds a row with the title and wrapped description on the left and an optional control
    /// docked right. The control's VerticalAlignment and Margin are overwritten, so a margin set by
    /// the caller is replaced by a 20-unit left margin.
    /// </summary>
    private static System.Windows.FrameworkElement Setting(string title, string desc, System.Windows.FrameworkElement control) {
        var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
        if (control != null) { control.VerticalAlignment = System.Windows.VerticalAlignment.Center; control.Margin = new System.Windows.Thickness(20, 0, 0, 0); System.Windows.Controls.DockPanel.SetDock(control, System.Windows.Controls.Dock.Right); row.Children.Add(control); }
        var left = new System.Windows.Controls.StackPanel(); left.Children.Add(Ui.CreateText(title, 14.5, "Text", System.Windows.FontWeights.SemiBold)); left.Children.Add(Ui.CreateText(desc, 12.5, "Muted", null, new System.Windows.Thickness(0, 3, 0, 0), true));
        row.Children.Add(left);
        return row;
    }
    private async System.Threading.Tasks.Task ShowStore() {
        // Remembers which page was requested, so later checks can tell whether navigation happened
        // during the await.
        var key = currentKey;
        // An empty list also takes this path after a load that returned no games, so each visit in
        // that case shows the skeleton and loads again.
        if (storeOrder.Count == 0) {
            SetPage(StoreSkeleton());
            try { await LoadStore(); }
            catch (System.Exception ex) { if (currentKey != key) return; SetPage(ErrorState("Mağaza yüklenemedi", ex.Message, () => _ = ShowStore())); return; }
            // Even after a successful load, a stale request stops here instead of overwriting the
            // newer page.
            if (currentKey != key) return;
        } else {
            // The refresh is not awaited, so the page below is built from the list as it is now,
            // and refresh errors are swallowed.
            _ = RefreshStoreQuietly();
        }
        var page = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(28, 0, 28, 48) };
        // Featured games come first. With none flagged, the first five games are used instead.
        // Example: ten games with none flagged gives a hero of five, and eight flagged gives a
        // hero of the first six.
        var featured = storeOrder.Where(g => g.Featured).ToList();
        if (featured.Count == 0) featured = storeOrder.Take(5).ToList();
        if (featured.Count > 0) page.Children.Add(BuildHero(featured.Take(6).ToList()));
        page.Children.Add(SectionHeader("Tüm oyunlar", storeOrder.Count + " oyun"));
        var grid = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, -18, 0) };
        // The full grid passes each game's running position to GameCard, while the genre rows
        // further down pass 0.
        int i = 0; foreach (var game in storeOrder) grid.Children.Add(GameCard(game, i++));
        // The coming-soon card is appended even when there are no games.
        grid.Children.Add(ComingSoonCard());
        page.Children.Add(grid);
        // Shown only for four or more games. Genre strings are split on commas, trimmed and
        // cleared of empty parts, then grouped ignoring case, with the key taken from the first
        // spelling seen. Groups with at least two occurrences are kept, the most frequent first,
        // up to four. Example: "Aksiyon, Macera", "aksiyon" and "Bulmaca" yield one group,
        // Aksiyon, with count 2.
        if (storeOrder.Count >= 4) foreach (var group in storeOrder.SelectMany(g => g.Genre.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)).GroupBy(t => t, System.StringComparer.CurrentCultureIgnoreCase).Where(t => t.Count() >= 2).OrderByDescending(t => t.Count()).Take(4)) {
            page.Children.Add(SectionHeader(group.Key, ""));
            var wrap = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, -18, 0) };
            // Membership uses a substring match on the whole genre text rather than the split
            // tokens, so a game whose genre contains the key inside a longer entry is also listed.
            foreach (var game in storeOrder.Where(g => g.Genre.Contains(group.Key, System.StringComparison.CurrentCultureIgnoreCase))) wrap.Children.Add(GameCard(game, 0));
            page.Children.Add(wrap);
        }
        // This is added after the grid, so the coming-soon card still appears above the empty
        // message.
        if (storeOrder.Count == 0) page.Children.Add(EmptyState("\uE719", "Henüz oyun yok", "Yeni oyunlar çok yakında burada."));
        SetPage(Ui.PageScroller(page));
    }
    /// <summary>
    /// Any exception from the background load is ignored, and the page keeps the data it was built
    /// with.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshStoreQuietly() { try { await LoadStore(); } catch { } }
    /// <summary>
    /// The title fills the row and the subtitle docks right, aligned to the bottom. The genre rows
    /// pass an empty subtitle.
    /// </summary>
    private System.Windows.FrameworkElement SectionHeader(string title, string sub) {
        var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 34, 0, 16) };
        var count = Ui.CreateText(sub, 13, "Subtle"); count.VerticalAlignment = System.Windows.VerticalAlignment.Bottom; count.Margin = new System.Windows.Thickness(0, 0, 0, 3); System.Windows.Controls.DockPanel.SetDock(count, System.Windows.Controls.Dock.Right); row.Children.Add(count);
        var rowTitle = Ui.CreateText(title, 20, "Text", System.Windows.FontWeights.SemiBold); row.Children.Add(rowTitle);
        return row;
    }
}
}
