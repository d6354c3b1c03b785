/*
 * Drives the installer through three pages. The setup page collects a dump path, a texture choice
 * and a work folder. The progress page runs the engine's install off the UI thread and mirrors its
 * step, progress and log events. The done page lists cards and copies the built SD folder to the
 * chosen one. Engine events can arrive on other threads, so step marks and bar updates are posted
 * to the UI thread, while log lines go into a shared StringBuilder under a lock that a timer
 * copies to the log box. Screenshots drives the same window to render each page.
 */
namespace Sm3dlInstaller;

using System.Diagnostics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

// The installer's window: the setup page, the progress page with its steps and log, and the
// page that copies the result to a card.
public partial class MainWindow : Window
{
	/// <summary>
	/// Created anew for each install. The cancel button signals it and also calls engine.Cancel
	/// separately.
	/// </summary>
	CancellationTokenSource? cts;
	string? sdFolder;
	/// <summary>
	/// Set under the log lock whenever the log changes, so the timer rebuilds the log box text only
	/// when there is something new.
	/// </summary>
	bool logDirty;
	readonly Engine engine = new();
	/// <summary>
	/// One row per Engine.Steps entry, in the same order, so a step index from the engine indexes
	/// this list directly.
	/// </summary>
	readonly List<TextBlock> stepRows = new();
	readonly StringBuilder log = new();

	public MainWindow()
	{
		InitializeComponent();
		Subtitle.Text = "Installer " + Engine.Version + " · builds the game on this computer from your own dump";
		WorkBox.Text = Engine.DefaultWork();
		WorkHint.Text = "The installer's Python, the Switch tools and the build go here (about 3 GB). Keep it to make later updates quick.";
		foreach (var step in Engine.Steps)
		{
			var row = new TextBlock { Text = "○  " + step, Foreground = Brushes.Gray, FontSize = 14 };
			stepRows.Add(row);
			StepList.Children.Add(row);
		}

		DumpButton.Click += async (_, _) =>
		{
			var path = await PickFile("Your Super Mario 3D Land dump", "*.3ds", "*.cci");
			if (path != null) SetDump(path);
		};
		TexButton.Click += async (_, _) =>
		{
			var path = await PickFile("The HD texture pack", "*.zip", "*.7z", "*.rar");
			if (path != null) TexBox.Text = path;
			UpdateInstall();
		};
		// A change to any of the three radios re-checks whether the own-pack row is usable and
		// whether Install can be enabled.
		foreach (var radio in new[] { TexHd, TexOwn, TexNone })
			radio.IsCheckedChanged += (_, _) =>
			{
				TexOwnRow.IsEnabled = TexOwn.IsChecked == true;
				UpdateInstall();
			};
		TexLink.Click += (_, _) => Open("https://pack-author.example/super-mario-3d-land-hd");
		WorkButton.Click += async (_, _) =>
		{
			var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Work folder" });
			var path = folders.FirstOrDefault()?.TryGetLocalPath();
			// The build goes into an SM3DL-nx-Build subfolder of the chosen folder, not into the
			// folder itself.
			if (path != null) WorkBox.Text = Path.Combine(path, "SM3DL-nx-Build");
		};
		InstallButton.Click += (_, _) => Install();
		CancelButton.Click += (_, _) =>
		{
			cts?.Cancel();
			engine.Cancel();
		};
		BackButton.Click += (_, _) => Show(SetupPage);
		AgainButton.Click += (_, _) => Show(SetupPage);
		DetailsToggle.IsCheckedChanged += (_, _) =>
		{
			LogBox.IsVisible = DetailsToggle.IsChecked == true;
			DetailsToggle.Content = LogBox.IsVisible ? "Hide details" : "Show details";
		};
		RefreshButton.Click += (_, _) => FindCards();
		CardBox.SelectionChanged += (_, _) => CopyButton.IsEnabled = CardBox.SelectedItem != null;
		CopyButton.Click += (_, _) => Copy();
		OpenButton.Click += (_, _) =>
		{
			if (sdFolder != null) Open(sdFolder);
		};

		// A dump or a texture pack dropped anywhere on the window.
		DragDrop.SetAllowDrop(this, true);
		AddHandler(DragDrop.DropEvent, (_, e) =>
		{
			// GetFiles can give null when the drop carries no files, and then the loop does
			// nothing. Items are handled in turn, so a dump and a pack dropped together both take
			// effect, and a later item of the same kind overwrites an earlier one.
			foreach (var item in e.Data.GetFiles() ?? Enumerable.Empty<IStorageItem>())
			{
				var path = item.TryGetLocalPath();
				if (path == null) continue;
				var ext = Path.GetExtension(path).ToLowerInvariant();
				if (ext is ".3ds" or ".cci")
					SetDump(path);
				else if (ext is ".zip" or ".7z" or ".rar" || Directory.Exists(path))
				{
					TexBox.Text = path;
					TexOwn.IsChecked = true;
					UpdateInstall();
				}
			}
		});

		// The log is collected from the engine's threads and shown four times a second.
		engine.Log += line =>
		{
			lock (log)
			{
				log.AppendLine(line);
				logDirty = true;
			}
		};
		engine.StepChanged += (i, ok) => Dispatcher.UIThread.Post(() => MarkStep(i, ok));
		engine.Progress += v => Dispatcher.UIThread.Post(() =>
		{
			// The same Progress event feeds the install bar and, once the done page shows, the
			// copy bar. A null value makes the bar indeterminate; otherwise v is scaled by
			// Maximum, so 0.4 with a Maximum of 100 gives 40.
			var bar = DonePage.IsVisible ? CopyBar : Bar;
			bar.IsIndeterminate = !v.HasValue;
			if (v.HasValue) bar.Value = v.Value * bar.Maximum;
		});
		DispatcherTimer.Run(() =>
		{
			// Returning true keeps the timer running on every tick, including idle ones.
			if (!logDirty) return true;
			lock (log)
			{
				LogBox.Text = log.ToString();
				logDirty = false;
			}
			// Moving the caret to the end scrolls the box to the newest line.
			LogBox.CaretIndex = LogBox.Text?.Length ?? 0;
			return true;
		}, TimeSpan.FromMilliseconds(250));
	}

	void SetDump(string path)
	{
		DumpBox.Text = path;
		UpdateInstall();
	}

	/// <summary>
	/// Install needs an existing dump file and, when the own-pack option is chosen, a non-blank
	/// pack path. File.Exists is false for a null or empty box.
	/// </summary>
	void UpdateInstall() =>
		InstallButton.IsEnabled = File.Exists(DumpBox.Text)
			&& (TexOwn.IsChecked != true || !string.IsNullOrWhiteSpace(TexBox.Text));

	/// <summary>
	/// Returns the local path of the one picked file, or null if the picker was dismissed or the
	/// item has no local path. The filter offers the given patterns first, then all files.
	/// </summary>
	async Task<string?> PickFile(string title, params string[] patterns)
	{
		var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = title,
			AllowMultiple = false,
			FileTypeFilter = new[] { new FilePickerFileType(title) { Patterns = patterns }, FilePickerFileTypes.All },
		});
		return files.FirstOrDefault()?.TryGetLocalPath();
	}

	/// <summary>
	/// Uses shell execute on Windows, open on macOS and xdg-open elsewhere. Any failure to start
	/// the process is caught and ignored.
	/// </summary>
	static void Open(string target)
	{
		try
		{
			if (Engine.IsWindows)
				Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
			else
				Process.Start(Engine.IsMac ? "open" : "xdg-open", new[] { target });
		}
		catch
		{
		}
	}

	/// <summary>
	/// After each call exactly one of the three pages is visible.
	/// </summary>
	void Show(Control page)
	{
		SetupPage.IsVisible = page == SetupPage;
		ProgressPage.IsVisible = page == ProgressPage;
		DonePage.IsVisible = page == DonePage;
	}

	// A step is running (null), done (true) or failed (false).
	void MarkStep(int i, bool? ok)
	{
		// i must be a valid index into stepRows, and so also into Engine.Steps.
		var row = stepRows[i];
		(string mark, IBrush brush, FontWeight weight) look = ok switch
		{
			null => ("▶  ", Brushes.White, FontWeight.SemiBold),
			true => ("✓  ", new SolidColorBrush(Color.Parse("#7FD08A")), FontWeight.Normal),
			false => ("✗  ", new SolidColorBrush(Color.Parse("#FF8A8A")), FontWeight.SemiBold),
		};
		row.Text = look.mark + Engine.Steps[i];
		row.Foreground = look.brush;
		row.FontWeight = look.weight;
	}

	async void Install()
	{
		// Textures is set only for the own-pack option with a non-blank path. Work falls back to
		// the default folder when the box text is null.
		var o = new Options
		{
			Dump = DumpBox.Text ?? "",
			HdTextures = TexHd.IsChecked == true,
			Textures = TexOwn.IsChecked == true && !string.IsNullOrWhiteSpace(TexBox.Text) ? TexBox.Text : null,
			Work = WorkBox.Text ?? Engine.DefaultWork(),
		};
		// Every row is reset to the pending look so a rerun shows no marks from the previous
		// attempt.
		for (var i = 0; i < stepRows.Count; i++)
		{
			stepRows[i].Text = "○  " + Engine.Steps[i];
			stepRows[i].Foreground = Brushes.Gray;
			stepRows[i].FontWeight = FontWeight.Normal;
		}
		// Clearing with the dirty flag set makes the next timer tick blank the log box.
		lock (log)
		{
			log.Clear();
			logDirty = true;
		}
		ErrorText.Text = "";
		ProgressTitle.Text = "Installing… (you can leave this running)";
		CancelButton.IsVisible = true;
		BackButton.IsVisible = false;
		Show(ProgressPage);
		cts = new CancellationTokenSource();
		try
		{
			// RunAsync runs on a pool thread and returns the SD folder. If it throws, sdFolder
			// keeps its previous value.
			sdFolder = await Task.Run(() => engine.RunAsync(o, cts.Token));
			DoneText.Text = "Everything for the SD card is in " + sdFolder + " (the folder switch/sm3dl)."
				+ (o.HdTextures ? " With HD textures: Super Mario 3D Land 4K by PixelVerdant, used with permission."
					: o.Textures != null ? " The HD textures are included." : "");
			CopyText.Text = "";
			CopyBar.IsVisible = false;
			// Cards are listed afresh each time the done page opens.
			FindCards();
			Show(DonePage);
		}
		catch (OperationCanceledException)
		{
			ProgressTitle.Text = "Stopped.";
			ErrorText.Text = "Install again to go on: what is done is kept.";
			CancelButton.IsVisible = false;
			BackButton.IsVisible = true;
		}
		catch (InstallException e)
		{
			ProgressTitle.Text = "The install stopped.";
			ErrorText.Text = e.Message;
			CancelButton.IsVisible = false;
			BackButton.IsVisible = true;
			DetailsToggle.IsChecked = true;
		}
	}

	/// <summary>
	/// The Card list is kept in Tag so Copy can map the selected label's index back to its Card,
	/// since labels and cards share the same order. With no cards, nothing is selected and Copy
	/// stays disabled.
	/// </summary>
	void FindCards()
	{
		var cards = Engine.Cards();
		CardBox.ItemsSource = cards.Select(c => c.Label).ToList();
		CardBox.Tag = cards;
		CardBox.SelectedIndex = cards.Count > 0 ? 0 : -1;
		CopyButton.IsEnabled = cards.Count > 0;
	}

	async void Copy()
	{
		// Returns early unless an install has produced a folder and a card listed by FindCards is
		// selected.
		if (sdFolder == null || CardBox.Tag is not List<Engine.Card> cards || CardBox.SelectedIndex < 0) return;
		var card = cards[CardBox.SelectedIndex];
		CopyButton.IsEnabled = false;
		CopyBar.IsVisible = true;
		CopyText.Text = "Copying to " + card.Root + "…";
		try
		{
			// This copy gets CancellationToken.None, so the cancel button cannot stop it. Any
			// exception becomes a message, and the button is re-enabled either way.
			await Task.Run(() => engine.CopyToCard(sdFolder, card.Root, CancellationToken.None));
			CopyText.Text = "Copied to " + card.Root + " and read back. Eject the card safely before taking it out.";
		}
		catch (Exception e)
		{
			CopyText.Text = "The copy failed: " + e.Message;
		}
		CopyButton.IsEnabled = true;
	}

	// Renders each page in a headless window and saves it as a PNG in dir.
	public static void Screenshots(string dir)
	{
		Directory.CreateDirectory(dir);
		var w = new MainWindow();
		w.Show();

		void Shot(string name)
		{
			// Runs pending dispatcher jobs so layout and changes made since the last shot appear
			// in the captured frame. CaptureRenderedFrame may return null, and then no file is
			// written.
			Dispatcher.UIThread.RunJobs();
			w.CaptureRenderedFrame()?.Save(Path.Combine(dir, name + ".png"));
		}

		Shot("1-setup");
		w.SetDump(Engine.IsWindows
			? "C:\\Users\\Player\\Downloads\\Super Mario 3D Land (USA).3ds"
			: "/home/player/Downloads/Super Mario 3D Land (USA).3ds");
		Shot("2-setup-filled");
		w.TexOwn.IsChecked = true;
		w.TexBox.Text = "SM3DL 4K 1.2.0b (1080p).7z";
		Shot("2b-setup-own-pack");
		w.TexHd.IsChecked = true;

		w.Show(w.ProgressPage);
		// Steps 0 to 3 are marked done and step 4 running, which needs Engine.Steps to have at
		// least five entries.
		for (var i = 0; i < 4; i++) w.MarkStep(i, true);
		w.MarkStep(4, null);
		w.Bar.IsIndeterminate = false;
		w.Bar.Value = 40;
		Shot("3-progress");
		w.DetailsToggle.IsChecked = true;
		w.LogBox.Text = "[3/6] shaders: opening the template with your game and compiling it for the Switch (a few minutes)\n";
		Shot("4-progress-details");
		w.MarkStep(4, false);
		w.ProgressTitle.Text = "The install stopped.";
		w.ErrorText.Text = "this is not Super Mario 3D Land (USA) (title 0004000000053f00): the USA cartridge is needed";
		w.CancelButton.IsVisible = false;
		w.BackButton.IsVisible = true;
		Shot("5-error");

		w.sdFolder = "/home/player/SM3DL-nx-Build/sd";
		w.DoneText.Text = "Everything for the SD card is in " + w.sdFolder
			+ " (the folder switch/sm3dl). With HD textures: Super Mario 3D Land 4K by PixelVerdant, used with permission.";
		// Plain strings with no Card list in Tag, so Copy would return early here; the page is
		// only rendered.
		w.CardBox.ItemsSource = new[] { "SWITCH SD (/media/player/SWITCH SD), 128 GB, 41.2 GB free, Switch card" };
		w.CardBox.SelectedIndex = 0;
		w.CopyButton.IsEnabled = true;
		w.Show(w.DonePage);
		Shot("6-done");
	}
}
