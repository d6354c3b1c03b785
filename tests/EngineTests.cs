/*
 * Tests the install engine in a scratch folder. Setup builds a work folder holding the python3
 * file from the stubs folder, a small dump with a chosen title, and a zip of the stubs' sm3dl-nx
 * folder. One test checks the path of the built sd folder and the StepChanged reports. Another
 * checks the InstallException messages for a wrong title, a failing build script, a missing dump
 * and a bad work path. A third checks CopyToCard.
 */
using System.IO.Compression;
using Sm3dlInstaller;
using Xunit;

public class EngineTests
{
	/// <summary>
	/// Resolved once, by walking up from the test binaries' folder to the first folder that holds a
	/// stubs folder.
	/// </summary>
	static readonly string Stubs = Path.Combine(FindRoot(AppContext.BaseDirectory), "stubs");

	static string FindRoot(string dir) =>
		Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

	// A work folder with the Python stand-in in place, and a dump with the given title.
	static Options Setup(ulong title)
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		var work = Path.Combine(dir, "work");
		Directory.CreateDirectory(Path.Combine(work, "python", "bin"));
		File.Copy(Path.Combine(Stubs, "python", "bin", "python3"), Path.Combine(work, "python", "bin", "python3"));
		// The dump is 0x200 bytes, all zero apart from the NCSD mark at 0x100 and the title,
		// written at 0x108 as eight bytes in the machine's byte order.
		var dump = new byte[0x200];
		"NCSD"u8.CopyTo(dump.AsSpan(0x100));
		BitConverter.TryWriteBytes(dump.AsSpan(0x108), title);
		File.WriteAllBytes(Path.Combine(dir, "game.3ds"), dump);
		var source = Path.Combine(dir, "sm3dl-nx.zip");
		ZipFile.CreateFromDirectory(Path.Combine(Stubs, "sm3dl-nx"), source);
		return new Options { Dump = Path.Combine(dir, "game.3ds"), Work = work, Source = source };
	}

	[Fact]
	public async Task InstallBuildsTheSdFolder()
	{
		var o = Setup(0x0004000000054000);
		var engine = new Engine();
		var steps = new Dictionary<int, bool?>();
		// The dictionary keeps only the last report for each step, and the lock guards it in case
		// the event is raised off the test's thread.
		engine.StepChanged += (i, ok) => { lock (steps) steps[i] = ok; };

		var sd = await engine.RunAsync(o, CancellationToken.None);

		Assert.Equal(Path.Combine(o.Work, "sd"), sd);
		Assert.True(File.Exists(Path.Combine(sd, "switch", "sm3dl", "sm3dl.nro")));
		Assert.Equal(Enumerable.Range(0, Engine.Steps.Length), steps.Keys.Order());
		Assert.All(steps.Values, ok => Assert.True(ok));
		var req = File.ReadAllText(Path.Combine(o.Work, "python-requirements.txt"));
		Assert.StartsWith("capstone==5.0.7 --hash=sha256:b809a9654844ce0d35099121a851ddd2ab2689df1ff6687037babcedcaae6391 ", req);
	}

	[Fact]
	public async Task InstallStopsWithTheReason()
	{
		var o = Setup(0x0004000000053f00);
		var engine = new Engine();
		var failed = new List<int>();
		engine.StepChanged += (i, ok) => { if (ok == false) failed.Add(i); };

		var e = await Assert.ThrowsAsync<InstallException>(() => engine.RunAsync(o, CancellationToken.None));
		Assert.Equal("this is not Super Mario 3D Land (USA) (title 0004000000053f00): the USA cartridge is needed", e.Message);
		// Only step 2 may report a failure, so no earlier step ends with a false report.
		Assert.Equal(new[] { 2 }, failed);
		// A later build that fails without a reason of its own does not show the last one's.
		var broken = Path.Combine(o.Work, "broken");
		Directory.CreateDirectory(Path.Combine(broken, "tools"));
		// The script exits with code 3, and the expected message carries that code.
		File.WriteAllText(Path.Combine(broken, "tools", "make_sd.py"), "raise SystemExit(3)");
		// The same engine is reused, and Source is given here as a folder rather than a zip.
		e = await Assert.ThrowsAsync<InstallException>(() => engine.RunAsync(new Options { Dump = o.Dump, Work = o.Work, Source = broken }, CancellationToken.None));
		Assert.Equal("The build stopped (exit code 3). See the details.", e.Message);

		// With no Source set, the run still fails, and its message starts with the missing dump.
		e = await Assert.ThrowsAsync<InstallException>(() => engine.RunAsync(new Options { Dump = o.Dump + ".missing", Work = o.Work }, CancellationToken.None));
		Assert.StartsWith("The dump was not found", e.Message);
		// Appending one accented letter to the work path is enough for the run to be refused.
		e = await Assert.ThrowsAsync<InstallException>(() => engine.RunAsync(new Options { Dump = o.Dump, Work = o.Work + "é" }, CancellationToken.None));
		Assert.StartsWith("The work folder's path must have no spaces or accented letters", e.Message);
	}

	[Fact]
	public async Task CopyToCardCopiesAndReadsBack()
	{
		var sd = Directory.CreateTempSubdirectory().FullName;
		var card = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(sd, "switch", "sm3dl"));
		File.WriteAllText(Path.Combine(sd, "switch", "sm3dl", "sm3dl.nro"), "the game");
		File.WriteAllText(Path.Combine(sd, "readme.txt"), "notes");
		var engine = new Engine();

		await engine.CopyToCard(sd, card, CancellationToken.None);
		// A second copy onto a card that already holds the files must also succeed and leave every
		// file byte-equal to its source.
		await engine.CopyToCard(sd, card, CancellationToken.None);

		foreach (var f in Directory.GetFiles(sd, "*", SearchOption.AllDirectories))
			Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(card, Path.GetRelativePath(sd, f))));
	}
}
