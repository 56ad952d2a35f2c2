/*
 * Drives the launcher window's interactive parts: the user menu, the store search popup, the
 * per-game action button flow, download progress display and friend invites. ActFor derives one
 * state per game from running processes, download jobs, the owned set and the installed version on
 * disk. ActLabel, ActIcon and ActionButton render that state, and PrimaryAction dispatches on it
 * to claim, install, launch or open downloads. Each action button registers an updater in
 * pageUpdaters, and RefreshPage reruns them after claims, installs, launches, uninstalls and
 * download events so the buttons follow the new state. Accepted invites go through PlayFlow, which
 * claims and installs as needed and stores the join string on the download job so the game opens
 * once the download completes.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelreVio;

public partial class MainWindow
{
	// ================= Kullanıcı menüsü =================
	private void OnAvatarMenu(object s, RoutedEventArgs e)
	{
		// The menu is rebuilt from scratch on every open, so the nickname and email shown are read
		// fresh each time.
		UserMenuItems.Children.Clear();
		var head = new DockPanel { Margin = new Thickness(10, 10, 10, 12) };
		var avatar = Ui.Avatar(api.Nickname, 42, "online");
		head.Children.Add(avatar);
		var info = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		info.Children.Add(Ui.CreateText(api.Nickname, 14.5, "Text", FontWeights.SemiBold));
		info.Children.Add(Ui.CreateText(api.Email, 12, "Muted"));
		head.Children.Add(info);
		UserMenuItems.Children.Add(head);
		UserMenuItems.Children.Add(new Border { Height = 1, Background = Ui.FindBrush("Line2"), Margin = new Thickness(4, 0, 4, 6) });
		AddUserMenuItem("\uE77B", "Profil ve ayarlar", () =>
		{
			// ShowSettings is synchronous, so it is wrapped in a completed task to fit the async
			// page callback that Navigate takes.
			_ = Navigate("settings", () =>
			{
				ShowSettings();
				return Task.CompletedTask;
			}, true);
		}, "Text");
		AddUserMenuItem("\uE8F1", "Kütüphane", () => { _ = Navigate("library", () => ShowLibrary(), true); }, "Text");
		AddUserMenuItem("\uE774", "Web sitesi", () => OpenUrl(api.BaseUrl), "Text");
		UserMenuItems.Children.Add(new Border { Height = 1, Background = Ui.FindBrush("Line2"), Margin = new Thickness(4, 6, 4, 6) });
		AddUserMenuItem("\uE7E8", "Çıkış yap", () => Logout(), "Danger");
		UserMenu.IsOpen = true;
	}

	// ================= Arama =================
	private void OnSearchFocus(object s, KeyboardFocusChangedEventArgs e)
	{
		// Refocusing reopens results only when there is text; with an empty box BuildSearch would
		// just close the popup.
		if (SearchBox.Text.Length > 0) BuildSearch();
	}

	private void OnSearchChanged(object s, TextChangedEventArgs e)
	{
		BuildSearch();
	}

	private void OnSearchKey(object s, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			// Clearing also raises TextChanged, which rebuilds the results with empty text.
			SearchBox.Clear();
			SearchPopup.IsOpen = false;
		}
		if (e.Key == Key.Enter)
		{
			// Enter opens the first match in storeOrder order, which is the same game as the top
			// row in the popup.
			var first = Matches().FirstOrDefault();
			if (first != null)
			{
				SearchPopup.IsOpen = false;
				SearchBox.Clear();
				GoGame(first.Slug);
			}
		}
	}

	private IEnumerable<Game> Matches()
	{
		string q = SearchBox.Text.Trim();
		// Whitespace-only input yields no matches, rather than matching every game through an
		// empty substring.
		if (q.Length == 0) return Array.Empty<Game>();
		// Case-insensitive substring match on title, genre or developer; for example "rpg" matches
		// a game whose genre is "RPG". Result order follows storeOrder.
		return storeOrder.Where(g =>
			g.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
			g.Genre.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
			g.Developer.Contains(q, StringComparison.CurrentCultureIgnoreCase));
	}

	private void BuildSearch()
	{
		SearchResults.Children.Clear();
		if (SearchBox.Text.Trim().Length == 0)
		{
			SearchPopup.IsOpen = false;
			return;
		}
		// At most six rows are shown. Take stops the lazy Where after the sixth hit.
		var matches = Matches().Take(6).ToList();
		if (matches.Count == 0)
			SearchResults.Children.Add(Ui.CreateText("Sonuç bulunamadı.", 13, "Muted", null, new Thickness(12)));
		foreach (var g in matches)
		{
			var row = new Button { Style = Ui.FindStyle("Btn.Plain"), Padding = new Thickness(8) };
			var dock = new DockPanel();
			var pic = Ui.Picture(g.Cover, 6, 160, Stretch.UniformToFill);
			pic.Width = 80;
			pic.Height = 45;
			dock.Children.Add(pic);
			var copy = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
			copy.Children.Add(Ui.CreateText(g.Title, 14, "Text", FontWeights.SemiBold));
			copy.Children.Add(Ui.CreateText(g.Genre, 12, "Muted"));
			dock.Children.Add(copy);
			row.Content = dock;
			// The slug is copied into a local so each row's click handler opens its own game.
			string slug = g.Slug;
			row.Click += (_, _) =>
			{
				SearchPopup.IsOpen = false;
				SearchBox.Clear();
				GoGame(slug);
			};
			SearchResults.Children.Add(row);
		}
		// The popup also opens when there are no matches, so the "no results" text is visible.
		SearchPopup.IsOpen = true;
	}

	// ================= Oyun eylemleri =================
	private enum GameAct { Claim, Soon, Install, Resume, Update, Play, Playing, Busy }

	/// <summary>
	/// The order of the checks sets priority: a running process beats a download job, which beats
	/// ownership and disk state. Example: owned, installed "1.0", server "1.1" gives Update;
	/// installed "partial" with a server version gives Resume; not installed and no server version
	/// gives Soon; installed with an empty server version gives Play.
	/// </summary>
	private GameAct ActFor(Game g)
	{
		if (running.TryGetValue(g.Slug, out var proc) && !proc.HasExited) return GameAct.Playing;
		if (downloadManager.Find(g.Slug) != null) return GameAct.Busy;
		if (!owned.Contains(g.Slug)) return GameAct.Claim;
		string? installed = Installer.InstalledVersion(g.Slug);
		if (installed != null && installed != "partial")
		{
			if (string.IsNullOrEmpty(g.Version) || installed == g.Version) return GameAct.Play;
			return GameAct.Update;
		}
		if (string.IsNullOrEmpty(g.Version)) return GameAct.Soon;
		return installed == "partial" ? GameAct.Resume : GameAct.Install;
	}

	private string ActLabel(Game g, GameAct a)
	{
		switch (a)
		{
			case GameAct.Claim: return g.IsFree ? "Kütüphaneye ekle" : "Kütüphaneye ekle";
			case GameAct.Soon: return "Yakında";
			case GameAct.Install: return "Yükle";
			case GameAct.Resume: return "İndirmeye devam et";
			case GameAct.Update: return "Güncelle";
			case GameAct.Play: return "Oyna";
			case GameAct.Playing: return "Oyunda";
			case GameAct.Busy:
				// The job is looked up again. If it has finished in the meantime, the generic
				// downloading label is used.
				var job = downloadManager.Find(g.Slug);
				return job != null ? JobLabel(job) : "İndiriliyor";
			default: return "";
		}
	}

	private static string JobLabel(DownloadJob j)
	{
		switch (j.State)
		{
			case JobState.Queued: return "Sırada";
			// The fraction is scaled and rounded to a whole percent, so 0.456 shows as "%46".
			case JobState.Paused: return $"Duraklatıldı · %{j.Fraction * 100:0}";
			default:
				// A zero total means the download size is not known yet, so "preparing" is shown
				// instead of a percentage.
				if (j.Total == 0) return "Hazırlanıyor…";
				if (j.Verifying) return $"Doğrulanıyor · %{j.Fraction * 100:0}";
				return $"İndiriliyor · %{j.Fraction * 100:0}";
		}
	}

	/// <summary>
	/// Soon and Busy have no case of their own and fall back to the download icon.
	/// </summary>
	private static string ActIcon(GameAct a)
	{
		switch (a)
		{
			case GameAct.Claim: return "\uE710";
			case GameAct.Install:
			case GameAct.Resume: return "\uE896";
			case GameAct.Update: return "\uE72C";
			case GameAct.Play: return "\uE768";
			case GameAct.Playing: return "\uE7FC";
			default: return "\uE896";
		}
	}

	private Button ActionButton(Game g, bool big = true, Action? afterClick = null)
	{
		// The context keeps the button, its two labels and the game together so UpdateState can
		// relabel them later without rebuilding the button.
		var ctx = new ActionButtonContext { Owner = this, Game = g, afterClick = afterClick };
		ctx.Button = new Button { Style = Ui.FindStyle(big ? "Btn.Primary" : "Btn.Small"), HorizontalContentAlignment = HorizontalAlignment.Stretch };
		if (big) ctx.Button.Height = 52;
		var grid = new Grid();
		var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
		ctx.IconLabel = new TextBlock { FontFamily = Ui.IconFont, FontSize = big ? 15 : 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 10, 0) };
		ctx.TextLabel = new TextBlock { FontSize = big ? 15.5 : 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
		content.Children.Add(ctx.IconLabel);
		content.Children.Add(ctx.TextLabel);
		grid.Children.Add(content);
		ctx.Button.Content = grid;
		// The initial state is set first, then the same updater is registered so RefreshPage keeps
		// the button current.
		ctx.UpdateState();
		pageUpdaters.Add(ctx.UpdateState);
		ctx.Button.Click += ctx.OnActionClicked;
		return ctx.Button;
	}

	private async Task PrimaryAction(Game g)
	{
		// The state is recomputed at click time. Soon and Playing fall through with no action.
		switch (ActFor(g))
		{
			case GameAct.Claim:
				await Claim(g);
				break;
			case GameAct.Install:
			case GameAct.Resume:
			case GameAct.Update:
				await StartInstall(g, false, null);
				break;
			case GameAct.Play:
				Launch(g, null);
				break;
			case GameAct.Busy:
				await Navigate("downloads", () =>
				{
					ShowDownloads();
					return Task.CompletedTask;
				}, true);
				break;
		}
	}

	/// <summary>
	/// Returns success so PlayFlow can stop when claiming fails. The owned set is updated only
	/// after the server call succeeds.
	/// </summary>
	private async Task<bool> Claim(Game g)
	{
		try
		{
			await api.Post("claim", new { game = g.Slug });
			owned.Add(g.Slug);
			Toast("Kütüphanene eklendi", g.Title + " artık kütüphanende.", "success", []);
			RefreshPage();
			return true;
		}
		catch (Exception ex)
		{
			Toast("Eklenemedi", ex.Message, "error", []);
			return false;
		}
	}

	private async Task StartInstall(Game g, bool verify = false, string? launchJoin = null)
	{
		try
		{
			// Fresh detail from the server is preferred, with the passed game as fallback. A
			// manifest and a version are both required before anything is queued.
			var detail = await GetDetail(g.Slug) ?? g;
			if (string.IsNullOrEmpty(detail.Manifest) || string.IsNullOrEmpty(detail.Version))
			{
				Toast("Henüz indirilemiyor", "Oyun dosyaları yakında yüklenecek.", "info", []);
				return;
			}
			var job = downloadManager.Enqueue(detail, verify, launchJoin);
			// The wording depends on whether the new job waits behind a different running job.
			Toast(verify ? "Doğrulama başladı" : "İndirme sıraya alındı",
				detail.Title + (job.State == JobState.Queued && downloadManager.Running != job ? " sırada bekliyor." : " · İndirmeler sayfasından izleyebilirsin."),
				"info", []);
			RefreshPage();
		}
		catch (Exception ex)
		{
			Toast("İndirme başlatılamadı", ex.Message, "error", []);
		}
	}

	private async Task PlayFlow(string slug, string? join)
	{
		try
		{
			// Prevents a second instance; the invite has to be accepted inside the running game.
			if (running.TryGetValue(slug, out var proc) && !proc.HasExited)
			{
				Toast("Oyun zaten açık", "Daveti oyunun içinden kabul edebilirsin.", "info", []);
				return;
			}
			var g = await GetDetail(slug);
			if (g == null)
			{
				Toast("Oyun bulunamadı", slug, "error", []);
				return;
			}
			// An unowned game is claimed first, and the flow stops if the claim fails.
			if (!owned.Contains(slug) && !await Claim(g)) return;
			string? installed = Installer.InstalledVersion(slug);
			// Because && binds tighter than ||, this installs when the game is missing or partial,
			// or when a known server version differs from the installed one.
			if (installed == null || installed == "partial" || !string.IsNullOrEmpty(g.Version) && installed != g.Version)
			{
				// Passing "" instead of null marks the job for automatic launch without a join
				// string; OnDownloadCompleted treats any non-null LaunchJoin as a launch request.
				await StartInstall(g, false, join ?? "");
				// The toast appears only if a job actually exists, since StartInstall may have
				// returned early after showing its own message.
				if (downloadManager.Find(g.Slug) != null) Toast("Oyun hazırlanıyor", "İndirme bitince " + g.Title + " otomatik açılacak.", "info", []);
				return;
			}
			Launch(g, join);
		}
		catch (Exception ex)
		{
			Toast("Oyun başlatılamadı", ex.Message, "error", []);
		}
	}

	private void Launch(Game g, string? join)
	{
		// g.Exe is resolved relative to the game's install directory.
		string exe = Path.Combine(Installer.InstallDir(g.Slug), g.Exe);
		if (!File.Exists(exe))
		{
			Toast("Oyun bulunamadı", "Önce oyunu yükle.", "error", []);
			return;
		}
		var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
		// The API address and session token reach the game through its environment; a null token
		// is passed as an empty string.
		psi.Environment["TELRANO_API"] = api.ApiUrl;
		psi.Environment["TELRANO_TOKEN"] = api.Token ?? "";
		psi.ArgumentList.Add("-VBName=" + api.Nickname);
		if (!string.IsNullOrEmpty(join)) psi.ArgumentList.Add("-vbjoin=" + join);
		try
		{
			var proc = Process.Start(psi);
			if (proc == null) return;
			// Recording the process makes ActFor report Playing and makes Uninstall and PlayFlow
			// refuse while the game is open.
			running[g.Slug] = proc;
			// Exited is raised only when EnableRaisingEvents is set. It fires off the UI thread,
			// so Dispatcher.Invoke moves the cleanup back onto the UI thread.
			proc.EnableRaisingEvents = true;
			proc.Exited += (_, _) => Dispatcher.Invoke(() =>
			{
				running.Remove(g.Slug);
				UpdateRunningState();
				RefreshPage();
				// After exit, presence is sent again; SendPresence skips it while any other game
				// process is still alive.
				_ = SendPresence();
			});
			UpdateRunningState();
			Toast(g.Title + " başlatılıyor", string.IsNullOrEmpty(join) ? "İyi oyunlar!" : "Arkadaşının lobisine bağlanılıyor…", "success", []);
			RefreshPage();
			WindowState = WindowState.Minimized;
		}
		catch (Exception ex)
		{
			Toast("Oyun başlatılamadı", ex.Message, "error", []);
		}
	}

	private void Uninstall(Game g)
	{
		if (running.TryGetValue(g.Slug, out var proc) && !proc.HasExited)
		{
			Toast("Oyun açık", "Kaldırmadan önce oyunu kapat.", "error", []);
			return;
		}
		// The confirmation dialog shows the install path that will be removed.
		if (MessageBox.Show(this, g.Title + " bilgisayarından kaldırılsın mı?\n\n" + Installer.InstallDir(g.Slug), "Kaldır", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			return;
		var job = downloadManager.Find(g.Slug);
		// Any download job for this game is cancelled before its files are deleted.
		if (job != null) downloadManager.Cancel(job);
		string title = g.Title;
		// Deletion runs on a worker thread. Task exceptions are wrapped in an AggregateException,
		// so the inner exception's message is shown.
		Task.Run(() => Installer.Uninstall(g.Slug)).ContinueWith(t => Dispatcher.Invoke(() =>
		{
			if (t.IsFaulted) Toast("Kaldırılamadı", t.Exception?.InnerException?.Message ?? "", "error", []);
			else Toast("Kaldırıldı", title + " bilgisayarından silindi.", "success", []);
			RefreshPage();
		}));
	}

	private void OpenFolder(Game g)
	{
		string dir = Installer.InstallDir(g.Slug);
		if (Directory.Exists(dir))
		{
			OpenUrl(dir);
			return;
		}
		Toast("Klasör yok", "Oyun henüz yüklenmedi.", "info", []);
	}

	private void RefreshPage()
	{
		// The loop runs over a snapshot, so an updater that changes pageUpdaters does not break
		// the enumeration.
		foreach (var update in pageUpdaters.ToList()) update();
	}

	// ================= İndirmeler =================
	private void OnDownloadChanged(DownloadJob j)
	{
		var active = downloadManager.Jobs.Where(x => x.Active).ToList();
		DlBadge.Visibility = active.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		DlBadgeText.Text = active.Count.ToString();
		// The mini progress bar shows the running job, or else the first active one.
		var current = downloadManager.Running ?? active.FirstOrDefault();
		if (current != null)
		{
			MiniDl.Visibility = Visibility.Visible;
			MiniDlTitle.Text = current.Game.Title;
			// A running job shows a percentage, or an ellipsis while the total is unknown. Other
			// states keep only the text before the middle dot, so "Duraklatıldı · %40" becomes
			// "Duraklatıldı".
			MiniDlPct.Text = current.State == JobState.Running
				? current.Total > 0 ? $"%{current.Fraction * 100:0}" : "…"
				: JobLabel(current).Split('·')[0].Trim();
			MiniDlBar.Value = current.Fraction;
		}
		else MiniDl.Visibility = Visibility.Collapsed;
		RefreshPage();
		pageDownloadHook?.Invoke(j);
	}

	private void OnDownloadCompleted(DownloadJob j)
	{
		// The "Oyna" toast button is offered only when no automatic launch is pending.
		Toast(j.Game.Title + " hazır", j.Verify ? "Dosyalar doğrulandı." : "Kurulum tamamlandı. İyi oyunlar!", "success",
			j.LaunchJoin == null ? new (string, Action, bool)[] { ("Oyna", () => Launch(j.Game, null), true) } : []);
		if (j.LaunchJoin != null)
		{
			string join = j.LaunchJoin;
			// LaunchJoin is cleared before launching, so the same job object cannot trigger a
			// second launch.
			j.LaunchJoin = null;
			Launch(j.Game, join.Length > 0 ? join : null);
		}
	}

	// ================= Arkadaşlar =================
	private async Task SendPresence()
	{
		// Presence is not sent while any game process is running, and failures are ignored.
		if (api.User == null || running.Values.Any(p => !p.HasExited)) return;
		try { await api.Post("presence", new { status = "online", watching = "", activity = "" }); }
		catch { }
	}

	private async Task AcceptInvite(JsonNode inv)
	{
		string id = inv["id"]?.ToString() ?? "";
		string slug = inv["game_slug"]?.ToString() ?? "";
		string? join = inv["join_info"]?.ToString();
		// When join_info is empty, a join string is built from the lobby id as "lobby:" plus the
		// id.
		if (string.IsNullOrEmpty(join))
		{
			string? lobby = inv["lobby_id"]?.ToString();
			if (lobby != null && lobby.Length > 0) join = "lobby:" + lobby;
		}
		try
		{
			await api.Post("invite_respond", new { id, accept = "1" });
		}
		catch (Exception ex)
		{
			Toast("Davet kabul edilemedi", ex.Message, "error", []);
			return;
		}
		// The game is started only after the server has accepted the invite.
		await PlayFlow(slug, join);
		await RefreshSocial();
	}

	private async Task DeclineInvite(JsonNode inv)
	{
		// A failed decline is ignored, but the invite list is still refreshed.
		try { await api.Post("invite_respond", new { id = inv["id"]?.ToString() ?? "", accept = "0" }); }
		catch { }
		await RefreshSocial();
	}

	private string GameTitle(string slugOrTitle)
	{
		// Callers may pass a slug or a title; a key not found in games is returned unchanged.
		return games.TryGetValue(slugOrTitle, out var game) ? game.Title : slugOrTitle;
	}
}
