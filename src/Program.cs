namespace Sm3dlInstaller;

using Avalonia;
using Avalonia.Headless;

public static class Program
{
	[STAThread]
	public static void Main(string[] args)
	{
		// --screenshots DIR renders the pages off screen, with no window.
		if (args.Length == 2 && args[0] == "--screenshots")
		{
			Headless().SetupWithoutStarting();
			MainWindow.Screenshots(args[1]);
			return;
		}
		AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
	}

	// The headless platform draws with Skia, so the captured frames hold the real pages.
	public static AppBuilder Headless() =>
		AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
