/*
 * Runs window tests on the headless platform from Program.Headless, which this class supplies
 * through BuildAvaloniaApp to the test application attribute. One test drops files onto the window
 * and checks that Install needs a dump and, once TexOwn is chosen, a pack as well. The other
 * renders the pages with MainWindow.Screenshots and counts seven PNG files.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Sm3dlInstaller;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WindowTests))]

public class WindowTests
{
	public static AppBuilder BuildAvaloniaApp() => Program.Headless();

	[AvaloniaFact]
	public async Task InstallIsEnabledOnlyWithADumpAndTheChosenPack()
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		var dump = Path.Combine(dir, "game.3ds");
		var pack = Path.Combine(dir, "pack.zip");
		// Empty files are enough, since the test watches only the button and the text box.
		File.WriteAllText(dump, "");
		File.WriteAllText(pack, "");
		var w = new MainWindow();
		w.Show();
		var install = w.FindControl<Button>("InstallButton")!;
		async Task Drop(string path)
		{
			var data = new DataObject();
			data.Set(DataFormats.Files, new[] { (await w.StorageProvider.TryGetFileFromPathAsync(path))! });
			w.DragDrop(new Point(100, 100), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
			w.DragDrop(new Point(100, 100), RawDragEventType.Drop, data, DragDropEffects.Copy);
			// RunJobs runs the queued UI work so the drop is handled before the asserts.
			Dispatcher.UIThread.RunJobs();
		}

		Assert.False(install.IsEnabled);
		await Drop(dump);
		Assert.True(install.IsEnabled);
		w.FindControl<RadioButton>("TexOwn")!.IsChecked = true;
		Assert.False(install.IsEnabled);
		await Drop(pack);
		Assert.Equal(pack, w.FindControl<TextBox>("TexBox")!.Text);
		Assert.True(install.IsEnabled);
	}

	[AvaloniaFact]
	public void ScreenshotsWriteTheSevenPages()
	{
		var dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shots");
		MainWindow.Screenshots(dir);
		Assert.Equal(7, Directory.GetFiles(dir, "*.png").Length);
	}
}
