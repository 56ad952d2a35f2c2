/*
 * Wires up the main window's per-item helpers: removing a friend, listing owned games on the
 * library page, showing each library card's status badge and menu, and acting on the settings
 * page. The helpers keep no data of their own beyond their controls and read and change the
 * window's shared state, such as owned, games, downloadManager, running, libInstalledOnly,
 * pageUpdaters and api. Library Refresh turns owned slugs into cards through LibraryCard. Card
 * menus and clicks then pass to window methods such as PrimaryAction, GoGame, StartInstall and
 * Uninstall. Settings handlers call the API and save AppSettings, then refresh their labels or
 * show a toast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace PelreVio;

public partial class MainWindow : Window
{
    private sealed partial class FriendRowContext
    {
        /// <summary>
        /// A new menu is built on every right-click, so its items match the row's state at that
        /// moment.
        /// </summary>
        internal void OnRowRightClick(object sender, MouseButtonEventArgs e)
        {
            var rowMenu = BuildContextMenu();
            rowMenu.PlacementTarget = row;
            rowMenu.IsOpen = true;
            // Marking the event handled stops the right-click from bubbling on to parent elements.
            e.Handled = true;
        }

        internal async void RemoveFriendClick(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes, including closing the dialog, returns before the API
            // call.
            if (MessageBox.Show(Owner, $"{name} arkadaş listenden çıkarılsın mı?", "Arkadaşlıktan çıkar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                await Owner.api.Post("friend_remove", new { id });
                Owner.Toast("Arkadaşlıktan çıkarıldı", name, "info");
            }
            catch (Exception exc) { Owner.Toast("İşlem başarısız", exc.Message, "error"); }
            // This runs after both success and failure, so the friend list is reloaded from the
            // server either way.
            await Owner.RefreshSocial();
        }
    }

    private sealed class LibraryPage
    {
        public WrapPanel grid;
        public MainWindow Owner;
        public TextBlock count;
        public Func<Task> ShowStoreTask;

        internal void Refresh()
        {
            grid.Children.Clear();
            // Owned slugs are looked up in the games dictionary, and slugs with no entry give null
            // and are dropped. With owned [a, b, c] where b is unknown, the list holds two games.
            var list = Owner.owned.Select(FindGame).Where(g => g != null).Cast<Game>().ToList();
            // Both counts are taken before the installed-only filter, so the header shows totals
            // in either view, for example "5 oyun · 2 yüklü".
            int installed = list.Count(g => Installer.IsInstalled(g.Slug));
            count.Text = $"{list.Count} oyun · {installed} yüklü";
            if (Owner.libInstalledOnly)
                list = list.Where(IsAvailable).ToList();
            if (list.Count == 0)
            {
                // The installed-only empty state has no button, while the empty-library state gets
                // a button that calls GoToStore.
                var empty = Owner.libInstalledOnly
                    ? Owner.EmptyState("\uE896", "Yüklü oyun yok", "Kütüphanendeki bir oyunu yükleyince burada görünür.", null, null)
                    : Owner.EmptyState("\uE8F1", "Kütüphanen boş", "Mağazadan ücretsiz bir oyun ekleyerek başla.", "Mağazaya git", GoToStore);
                // The fixed width lets the empty state span the wrap panel instead of shrinking to
                // its content.
                empty.Width = 900;
                grid.Children.Add(empty);
                return;
            }
            // Each card gets its position 0, 1, 2 and so on, which LibraryCard receives as its
            // order.
            int order = 0;
            foreach (var game in list)
                grid.Children.Add(Owner.LibraryCard(game, order++));
        }

        internal Game FindGame(string slug) => Owner.games.GetValueOrDefault(slug);

        internal bool IsAvailable(Game g) => Installer.IsInstalled(g.Slug) || Owner.downloadManager.Find(g.Slug) != null;

        internal void GoToStore() => Owner.Navigate("store", ShowStore, true);

        internal Task ShowStore() => Owner.ShowStore();

        internal void ShowAllGames(object sender, RoutedEventArgs e)
        {
            Owner.libInstalledOnly = false;
            // The window's pageUpdaters list is emptied before Refresh rebuilds every card.
            Owner.pageUpdaters.Clear();
            Refresh();
        }

        internal void ShowInstalledOnly(object sender, RoutedEventArgs e)
        {
            Owner.libInstalledOnly = true;
            Owner.pageUpdaters.Clear();
            Refresh();
        }
    }

    private sealed class LibraryCardContext
    {
        public MainWindow Main;
        public Game Game;
        public ProgressBar progress;
        public TextBlock stateText;
        public Border stateBadge;
        public TextBlock sub;
        public Border play;
        public Button more;
        public Border card;
        public Grid overlay;
        public int order;

        internal void UpdateState()
        {
            var job = Main.downloadManager.Find(Game.Slug);
            string ver = Installer.InstalledVersion(Game.Slug);
            // InstalledVersion returning "partial" counts as not installed, as does null.
            bool installed = ver != null && ver != "partial";
            // A process that has already exited counts as not running, even while it is still in
            // the running dictionary.
            bool isRunning = Main.running.TryGetValue(Game.Slug, out var proc) && !proc.HasExited;
            progress.Visibility = job != null ? Visibility.Visible : Visibility.Collapsed;
            if (job != null) progress.Value = job.Fraction;
            string label, bg, fg;
            // Badge priority is running, then download job, then update, then not installed, then
            // installed. With version "1.0" installed, Game.Version "1.1", no job and no process,
            // the update badge shows. An empty Game.Version never shows an update.
            if (isRunning)
            {
                label = "OYUNDA"; bg = "#3DD68C"; fg = "#06160E";
            }
            else if (job != null)
            {
                // The job label is uppercased with Ui.Culture, not the thread's current culture.
                label = JobLabel(job).ToUpper(Ui.Culture); fg = "#FFFFFF"; bg = "#E5484D";
            }
            else if (installed && Game.Version.Length > 0 && ver != Game.Version)
            {
                label = "GÜNCELLEME VAR"; bg = "#F5B841"; fg = "#1B1405";
            }
            else if (!installed)
            {
                label = "YÜKLÜ DEĞİL"; bg = "#CC0C0C0F"; fg = "#A3A3AE";
            }
            else
            {
                label = "YÜKLÜ"; bg = "#CC0C0C0F"; fg = "#3DD68C";
            }
            stateText.Text = label;
            stateText.Foreground = Ui.Hex(fg);
            stateBadge.Background = Ui.Hex(bg);
            // For an installed game with version "1.2" and a known size, this gives "Sürüm 1.2 · "
            // plus the size. When the game is not installed and its size is 0, it shows "Yakında".
            sub.Text = installed
                ? "Sürüm " + ver + (Game.SizeBytes > 0 ? " · " + Ui.Size(Game.SizeBytes) : "")
                : Game.SizeBytes > 0 ? Ui.Size(Game.SizeBytes) + " indirme" : "Yakında";
            ((TextBlock)play.Child).Text = installed ? "\uE768" : "\uE896";
        }

        internal ContextMenu BuildContextMenu()
        {
            var holder = new ContextMenuHolder { Menu = new ContextMenu() };
            // Installed status here comes from Installer.IsInstalled, while UpdateState uses
            // InstalledVersion.
            bool installed = Installer.IsInstalled(Game.Slug);
            string icon = installed ? "\uE768" : "\uE896";
            string text = installed ? "Oyna" : "Yükle";
            var act = Main.ActFor(Game);
            // The primary item stays in the menu but is disabled while the game's act is Soon,
            // Playing or Busy.
            bool blocked = act is GameAct.Soon or GameAct.Playing or GameAct.Busy;
            CreateMenuItem(icon, text, RunPrimaryAction, !blocked, ref holder);
            CreateMenuItem("\uE719", "Mağaza sayfası", OpenStorePage, true, ref holder);
            holder.Menu.Items.Add(new Separator());
            // Verification is offered only for an installed game that has no download job in
            // progress.
            CreateMenuItem("\uE9F5", "Dosyaları doğrula", VerifyFiles, installed && Main.downloadManager.Find(Game.Slug) == null, ref holder);
            CreateMenuItem("\uE838", "Klasörü aç", OpenFolder, installed, ref holder);
            holder.Menu.Items.Add(new Separator());
            CreateMenuItem("\uE74D", "Kaldır", Uninstall, installed, ref holder);
            return holder.Menu;
        }

        internal void RunPrimaryAction() => Main.PrimaryAction(Game);

        internal void OpenStorePage() => Main.GoGame(Game.Slug);

        internal void VerifyFiles() => Main.StartInstall(Game, true, null);

        internal void OpenFolder() => Main.OpenFolder(Game);

        internal void Uninstall() => Main.Uninstall(Game);

        internal void ShowMoreMenu(object sender, RoutedEventArgs e)
        {
            var menu = BuildContextMenu();
            menu.PlacementTarget = more;
            // The menu opens below the more button instead of at the mouse position.
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        internal void ShowCardMenu(object sender, MouseButtonEventArgs e)
        {
            var menu = BuildContextMenu();
            menu.PlacementTarget = card;
            menu.IsOpen = true;
            e.Handled = true;
        }

        internal void HandleCardClick(object sender, MouseButtonEventArgs e)
        {
            var act = Main.ActFor(Game);
            // For these four acts a card click runs the primary action at once. For any other act
            // it opens the game page instead.
            if (act is GameAct.Install or GameAct.Update or GameAct.Play or GameAct.Resume)
            {
                Main.PrimaryAction(Game);
                return;
            }
            Main.GoGame(Game.Slug);
        }

        internal void OpenGamePage(object sender, MouseButtonEventArgs e) => Main.GoGame(Game.Slug);

        internal void ShowOverlay(object sender, MouseEventArgs e)
        {
            // The overlay fades in over 180 and out over 220 (in HideOverlay), and the border
            // switches between the Line2 and Line resource brushes.
            Ui.To(overlay, UIElement.OpacityProperty, 1, 180);
            card.BorderBrush = Ui.FindBrush("Line2");
        }

        internal void HideOverlay(object sender, MouseEventArgs e)
        {
            Ui.To(overlay, UIElement.OpacityProperty, 0, 220);
            card.BorderBrush = Ui.FindBrush("Line");
        }

        internal void AnimateIn(object sender, RoutedEventArgs e)
        {
            // The last argument grows by 50 per card and stops at order 8, so order 3 gives 150
            // while order 20 gives 400, the same as order 8.
            Ui.FadeIn(card, 16, 360, Math.Min(order, 8) * 50);
        }
    }

    private sealed class SettingsPage
    {
        public MainWindow Main;
        public Grid form;
        public Button save;
        public TextBox fFirst;
        public TextBox fLast;
        public TextBox fNick;
        public TextBlock pathText;
        public TextBlock cacheText;
        public CheckBox startup;
        public PasswordBox PasswordBox;

        internal void SignOut() => Main.Logout();

        /// <summary>
        /// The label and TextBox are stacked in the given grid column, and the box is returned so
        /// the caller can read its Text later.
        /// </summary>
        internal TextBox AddField(string label, string value, int col)
        {
            var panel = new StackPanel();
            panel.Children.Add(Ui.CreateText(label, 12.5, "Muted", null, new Thickness(0, 0, 0, 6), false));
            var box = new TextBox { Text = value };
            panel.Children.Add(box);
            Grid.SetColumn(panel, col);
            form.Children.Add(panel);
            return box;
        }

        internal async void SaveProfileClick(object sender, RoutedEventArgs e)
        {
            // Disabling save stops repeat clicks during the request, and the finally block turns
            // it back on after both success and failure.
            save.IsEnabled = false;
            try
            {
                await Main.api.UpdateProfile(fFirst.Text.Trim(), fLast.Text.Trim(), fNick.Text.Trim());
                Main.UpdateUserUi();
                Main.Toast("Profil kaydedildi", $"Oyunlarda artık {Main.api.Nickname} olarak görüneceksin.", "success");
                // The settings page is rebuilt after saving, so its fields show the new profile.
                Main.ShowSettings();
            }
            catch (Exception ex) { Main.Toast("Kaydedilemedi", ex.Message, "error"); }
            finally { save.IsEnabled = true; }
        }

        internal void OpenGamesFolder()
        {
            // The folder is created first so that opening it works even before any game has been
            // installed.
            Directory.CreateDirectory(Installer.GamesRoot);
            Main.OpenUrl(Installer.GamesRoot);
        }

        internal void ChooseInstallFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Oyunların yükleneceği klasörü seç",
                InitialDirectory = Directory.Exists(Installer.GamesRoot) ? Installer.GamesRoot : null
            };
            if (dialog.ShowDialog(Main) != true) return;
            string path = dialog.FolderName;
            // Unless the chosen folder's name already ends with the app folder name
            // (case-insensitive), that folder name is appended. Choosing D:\Games gives D:\Games
            // plus that subfolder.
            if (!path.EndsWith("PelreVio", StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(path, "PelreVio");
            var settings = AppSettings.Current;
            settings.InstallRoot = path;
            settings.Save();
            // The label reads back Installer.GamesRoot instead of showing path directly.
            pathText.Text = Installer.GamesRoot;
            Main.Toast("Kurulum klasörü değişti", path, "success");
        }

        internal void ResetInstallFolder()
        {
            // Clearing InstallRoot and saving drops the custom folder, and the label then shows
            // whatever GamesRoot returns.
            AppSettings.Current.InstallRoot = null;
            AppSettings.Current.Save();
            pathText.Text = Installer.GamesRoot;
        }

        internal void ClearImageCache()
        {
            ImageCache.Clear();
            // The size is read from disk again after clearing, so the label shows what remains.
            cacheText.Text = "Önbellek: " + Ui.Size(ImageCache.SizeOnDisk());
        }

        internal void ToggleStartup(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStartWithWindows(startup.IsChecked == true);
            }
            catch (Exception ex)
            {
                Main.Toast("Ayarlanamadı", ex.Message, "error");
                // After a failure the checkbox is reset to the real startup state, so it doesn't
                // show a setting that was never applied.
                startup.IsChecked = StartsWithWindows();
            }
        }

        internal void CheckUpdates() => Main.CheckLauncherUpdate(true);

        internal void OpenTerms() => Main.OpenUrl(Main.LegalUrl("kosullar"));

        internal void OpenEula() => Main.OpenUrl(Main.LegalUrl("eula"));

        internal void OpenPrivacy() => Main.OpenUrl(Main.LegalUrl("gizlilik"));

        internal void OpenApiBase() => Main.OpenUrl(Main.api.BaseUrl);

        internal async void DeleteAccountClick(object sender, RoutedEventArgs e)
        {
            // An empty password is rejected before the confirmation dialog is shown.
            if (PasswordBox.Password.Length == 0)
            {
                Main.Toast("Şifre gerekli", "Hesabı silmek için şifreni gir.", "error");
                return;
            }
            if (MessageBox.Show(Main, "Hesabın kalıcı olarak silinsin mi? Bu işlem geri alınamaz.", "Hesabı sil", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                await Main.api.DeleteAccount(PasswordBox.Password);
                // The timers stop only after the server confirms the deletion. When it fails, they
                // keep running and the user stays signed in.
                Main.friendTimer.Stop();
                Main.presenceTimer.Stop();
                Main.Toast("Hesap silindi", "Seni tekrar görmeyi umuyoruz.", "info");
                Main.ShowAuth(false);
            }
            catch (Exception ex) { Main.Toast("Silinemedi", ex.Message, "error"); }
        }
    }

    private sealed partial class HeroCarousel
    {
        /// <summary>
        /// This part of the class only declares the carousel's state and controls, and nothing here
        /// sets them.
        /// </summary>
        public int index;
        public List<Game> items;
        public bool useA;
        public Image imgA;
        public Image imgB;
        public Border Placeholder;
        public Border glow;
        /// <summary>
        /// heroUpdaters is a separate list of actions from the window's pageUpdaters.
        /// </summary>
        public List<Action> heroUpdaters;
        public MainWindow Main;
        public StackPanel content;
        public List<(Border, Border)> thumbs;
        public Grid stage;
    }
}
