/*
 * Builds the SD-card files for the Switch game by running the project's make_sd.py under its own
 * pinned Python, and can copy the result to a removable card with read-back checks. RunAsync
 * checks the inputs and free space. It then reuses or downloads and unpacks the Python named in
 * the embedded lock file and installs hash-pinned packages. Next it takes files found beside the
 * installer, finds or downloads and extracts the source, and runs the script, whose "[n/6]" lines
 * advance the step index. Progress reaches callers only through the Log, StepChanged and Progress
 * events. Run is the one process launcher: it keeps LastError, LastLine and running, which
 * RunAsync and Cancel read, and every failure meant for the user surfaces as an InstallException.
 */
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sm3dlInstaller;

/// <summary>
/// The whole pipeline. Steps: get a verified Python, get the source at the tag,
/// check the dump, then run make_sd.py.
/// </summary>
public sealed class Engine
{
    public const string Repo = "Lorlatra/sm3dl-nx";
    public const string TexturesPage = "https://www.textureartist.example/super-mario-3d-land-hd";
    public const string TexturesCredit = "Super Mario 3D Land 4K by TextureArtist, used with permission";

    // Falls back to the assembly version when the attribute is absent.
    public static string Version
    {
        get
        {
            // Only the first AssemblyMetadata attribute whose key is "Sm3dlRelease" is used.
            var release = typeof(Engine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "Sm3dlRelease")?.Value;
            // Order of choice: the release attribute, else the three-part assembly version such as
            // 1.2.3, else the literal. A leading 'v' is stripped, so "v1.2.0" becomes "1.2.0"; the
            // tag URL and SM3DL_RELEASE add the "v" back.
            return (release ?? typeof(Engine).Assembly.GetName().Version?.ToString(3) ?? "1.0.1").TrimStart('v');
        }
    }
    public static bool IsWindows => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
    public static bool IsMac => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
    /// <summary>
    /// Gives keys such as "win-x64" or "osx-arm64", which select the build in the lock file's
    /// python object; any architecture other than Arm64 maps to "x64".
    /// </summary>
    public static string Platform()
    {
        var os = IsWindows ? "win" : IsMac ? "osx" : "linux";
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
        return os + "-" + arch;
    }

    /// Under the user's profile: the installer is not elevated and the profile is
    /// always writable. The python gets installed into it -> no spaces, ASCII path.
    public static string DefaultWork()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // On Windows, a profile path holding a space or any non-ASCII character would fail
        // RunAsync's own Work check, so the folder goes to the system drive's root instead, for
        // example C:\SM3DL-nx-Build.
        if (IsWindows && (home.Contains(' ') || home.Any(c => c > 127)))
            return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "SM3DL-nx-Build");
        return Path.Combine(home, "SM3DL-nx-Build");
    }

    public event Action<string>? Log;
    public event Action<int, bool?>? StepChanged;   // step index; null = running, true ok, false failed
    public event Action<double?>? Progress;          // null = indeterminate

    /// <summary>
    /// One client serves every download, and the constructor gives it a user agent that carries the
    /// version.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// -1 means no step has started yet; Step and RunAsync's failure handler both read it.
    /// </summary>
    private int step = -1;
    /// <summary>
    /// The child process that Cancel kills; Run sets it and clears it.
    /// </summary>
    private Process? running;
    private string? LastError, LastLine;            // on failure, these are the reason: the first lines never say what went wrong
    public Engine() => http.DefaultRequestHeaders.UserAgent.ParseAdd("SM3DL-nx-installer/" + Version);

    /// <summary>
    /// Eight entries. RunAsync starts indices 0 to 2 itself, and make_sd's "[1/6]" to "[6/6]" map
    /// to indices 2 to 7 through 1 + n.
    /// </summary>
    public static readonly string[] Steps =
    {
        "Python for the installer", "The program's source", "Check your dump",
        "Translate the game's code", "Prepare the graphics (shaders)",
        "Build the game for the Switch", "HD textures", "Lay out the SD card files",
    };

    public void Cancel()
    {
        // Kills the whole tree of the current child; an exception from a process that has already
        // ended is ignored.
        try { running?.Kill(entireProcessTree: true); } catch { }
    }

    public async Task<string> RunAsync(Options o, CancellationToken ct)
    {
        // Reset so that a failure before Step(0) marks no step as failed.
        step = -1;
        try
        {
            if (!File.Exists(o.Dump)) throw new InstallException($"The dump was not found: {o.Dump}");
            if (o.Textures is not null && !File.Exists(o.Textures) && !Directory.Exists(o.Textures))
                throw new InstallException($"The HD texture pack was not found: {o.Textures}");
            // Non-ASCII characters are refused on every OS, spaces only on Windows, the same rule
            // DefaultWork keeps.
            if (o.Work.Any(c => c > 127) || (IsWindows && o.Work.Contains(' ')))
                throw new InstallException($"The work folder's path must have no spaces or accented letters: {o.Work}");
            Directory.CreateDirectory(o.Work);
            // 4 GiB is 4294967296 bytes.
            CheckSpace(o.Work, 4L * 1024 * 1024 * 1024);
            Say($"SM3DL-nx installer {Version} on {Platform()}; work folder {o.Work}");

            Step(0);
            var py = await PinnedPython(o.Work, textures: o.Textures is not null, ct);

            Step(1);
            // Must run before SourceFolder, because it may fill o.Source with a zip found beside
            // the installer.
            NextToInstaller(o);
            var repo = await SourceFolder(o, ct);
            var sd = Path.Combine(o.Work, "sd");
            // -u makes output unbuffered so lines stream live; -I isolates Python from user site
            // packages and environment variables.
            var args = new List<string> { "-u", "-I",
                Path.Combine(repo, "tools", "make_sd.py"), "--dump", o.Dump,
                "--work", Path.Combine(o.Work, "build"), "--out", sd };
            // An explicit texture pack wins over HdTextures, and HdPak is passed only right after
            // --hd-textures.
            if (o.Textures is not null)
            {
                args.Add("--textures"); args.Add(o.Textures);
            }
            else if (o.HdTextures)
            {
                args.Add("--hd-textures");
                if (o.HdPak is not null) args.Add(o.HdPak);
            }
            if (o.Libuam is not null) { args.Add("--libuam"); args.Add(o.Libuam); }
            if (o.Shaders is not null) { args.Add("--shaders"); args.Add(o.Shaders); }
            if (o.NoShaders) args.Add("--no-shaders");
            Step(2);

            // make_sd.py reports "[n/6] ..." as it goes: they drive the six checkmarks.
            var stepLine = new Regex(@"^\[(\d)/6\]");
            var rc = await Run(py, args, cwd: repo, onLine: line =>
            {
                var m = stepLine.Match(line);
                if (m.Success) Step(1 + int.Parse(m.Groups[1].Value));
                Say(line);
            }, ct);
            // Because ?? binds looser than +, a prefixed error line wins outright. Otherwise, with
            // exit code 2 and a last line "x", the message reads "The build stopped (exit code 2):
            // x. See the details."
            if (rc != 0)
                throw new InstallException(LastError ?? $"The build stopped (exit code {rc})" + (LastLine is null ? "" : ": " + LastLine) + ". See the details.");
            // Step marks a step ok only when the next one begins, so the last one is marked ok
            // here.
            StepChanged?.Invoke(step, true);
            var nro = Path.Combine(sd, "switch", "sm3dl", "sm3dl.nro");
            // An exit code of 0 alone is not trusted; the .nro must exist.
            if (!File.Exists(nro)) throw new InstallException("The build made no sm3dl.nro: see the details.");
            return sd;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Marks the current step failed; any exception that is not an InstallException is
            // rewrapped, keeping only its message.
            if (step >= 0) StepChanged?.Invoke(step, false);
            if (ex is InstallException) throw;
            throw new InstallException(ex.Message);
        }
    }

    // ---- steps -------------------------------------------------------------

    static void CheckSpace(string dir, long need)
    {
        try
        {
            // Checks the drive holding the full path; for 4 GiB the message shows need >> 20 =
            // 4096 MB.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
            var free = drive.AvailableFreeSpace;
            if (free < need) throw new InstallException(
                $"Not enough free space for the work folder: {free >> 20} MB free, about {need >> 20} MB needed ({dir}).");
        }
        catch (ArgumentException) { }    // no drive root (network path): trust the run to fail on its own
    }
    private void Say(string line) => Log?.Invoke(line);

    /// <summary>
    /// Repeating the current index does nothing; otherwise the previous step is marked ok, even
    /// when the new index is lower, and progress turns indeterminate.
    /// </summary>
    private void Step(int i)
    {
        if (i == step) return;
        if (step >= 0 && step != i) StepChanged?.Invoke(step, true);
        step = i;
        StepChanged?.Invoke(i, null);
        Progress?.Invoke(null);
    }

    /// The pinned Python from the lock file, unpacked into the work folder and run with
    /// '-I' (no user site, no PYTHONPATH).
    private async Task<string> PinnedPython(string work, bool textures, CancellationToken ct)
    {
        // The lock file supplies python.{platform}.url and sha256, python_version, and
        // packages.{name}.version plus a sha256 array.
        var lk = LockFile();
        var platform = Platform();
        if (!lk.GetProperty("python").TryGetProperty(platform, out var build))
            throw new InstallException($"There is no installer Python for {platform}.");
        var dir = Path.Combine(work, "python");
        var py = IsWindows ? Path.Combine(dir, "python.exe") : Path.Combine(dir, "bin", "python3");
        // A Python that already starts with the needed modules is reused with no download or hash
        // check.
        if (!await PythonWorks(py, ct))
        {
            var url = build.GetProperty("url").GetString()!;
            // The archive is named after the percent-decoded last URL segment and kept in the work
            // folder, so a later run reuses it when its hash still matches.
            var tgz = Path.Combine(work, Uri.UnescapeDataString(url[(url.LastIndexOf('/') + 1)..]));
            if (!File.Exists(tgz) || Sha256(tgz) != build.GetProperty("sha256").GetString())
            {
                Say($"Downloading Python {lk.GetProperty("python_version").GetString()}");
                // The hash is passed again, so the fresh file is checked before it replaces the
                // old name.
                await Download(url, tgz, build.GetProperty("sha256").GetString(), ct);
            }
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);     // a half-unpacked dir never blocks
            Say("Unpacking Python");
            // Unpacked into the work folder itself, so the archive must create the python folder;
            // otherwise the PythonWorks check below fails.
            await Untar(tgz, work, ct);
            if (!await PythonWorks(py, ct)) throw new InstallException($"The installer's Python does not start ({dir}).");
        }
        Say($"Python {lk.GetProperty("python_version").GetString()}: {py}");

        // Every package the pinned python uses, with the hash the lock pins.
        var want = new List<string> { "capstone" };
        // numpy and pillow follow a given texture-pack path (o.Textures), not HdTextures.
        if (textures) { want.Add("numpy"); want.Add("pillow"); }
        var req = Path.Combine(work, "python-requirements.txt");
        var pk = lk.GetProperty("packages");
        // Each line reads name==version followed by one --hash=sha256: entry per pinned hash, as
        // pip's hash-checking mode needs.
        File.WriteAllLines(req, want.Select(p => p + "==" + pk.GetProperty(p).GetProperty("version").GetString()
            + " " + string.Join(" ", pk.GetProperty(p).GetProperty("sha256").EnumerateArray().Select(h => "--hash=sha256:" + h.GetString()))));
        Say("Python packages: " + string.Join(", ", want));
        // pip runs on every call, even with a reused Python. --require-hashes rejects any file
        // whose hash differs, --only-binary avoids builds from source, and --no-deps installs only
        // the listed packages.
        if (await Run(py, new[] { "-I", "-m", "pip", "--isolated", "install", "--disable-pip-version-check",
            "--root-user-action=ignore", "--no-warn-script-location", "--require-hashes", "--only-binary", ":all:",
            "--no-deps", "-r", req }, work, Say, ct) != 0)
            throw new InstallException("The Python packages could not be installed (" + string.Join(" ", want) + "): see the details.");
        return py;
    }

    /// Whether the python there starts and has the modules the build needs.
    private async Task<bool> PythonWorks(string py, CancellationToken ct)
    {
        if (!File.Exists(py)) return false;
        var ok = false;
        // ok turns true only if some output line contains PYOK, so a failed import gives false.
        // quiet makes a start failure return -1 instead of throwing, and the output is not logged.
        await Run(py, new[] { "-I", "-c", "import compression.zstd, ssl, lzma; print('PYOK')" }, null,
            line => { ok |= line.Contains("PYOK"); }, ct, quiet: true);
        return ok;
    }

    /// The system's tar unpacks the archive.
    private async Task Untar(string archive, string into, CancellationToken ct)
    {
        // Windows uses the tar.exe in the system directory by full path; elsewhere /usr/bin/tar,
        // or whatever "tar" the PATH finds.
        var tar = IsWindows ? Path.Combine(Environment.SystemDirectory, "tar.exe")
            : (File.Exists("/usr/bin/tar") ? "/usr/bin/tar" : "tar");
        if (await Run(tar, new[] { "-xzf", archive, "-C", into }, into, Say, ct) != 0)
            throw new InstallException($"Could not unpack {Path.GetFileName(archive)}.");
    }

    private sealed class PyBuild { public string url = ""; public string sha256 = ""; }
    private static JsonElement LockFile()
    {
        // The resource name must match exactly; Clone makes the root element independent of the
        // parsed document.
        using var s = typeof(Engine).Assembly.GetManifestResourceStream("python_lock.json")
            ?? throw new InstallException("python_lock.json is missing from the installer");
        return JsonDocument.Parse(s).RootElement.Clone();
    }

    /// Files the release ships next to the installer win over a download.
    private void NextToInstaller(Options o)
    {
        // The folder that holds the installer's own files.
        var dir = AppContext.BaseDirectory;
        // The name is tag-pinned: a leftover different release would otherwise be used as the build's source.
        string? Bundled(string name) => File.Exists(Path.Combine(dir, name)) ? Path.Combine(dir, name) : null;
        // Each entry only fills an option the user left null. Shaders are skipped under NoShaders,
        // and a pak is taken only when HdTextures is set without a texture pack, the same cases in
        // which RunAsync passes them.
        if (o.Source is null && Bundled($"sm3dl-nx-{Version}.zip") is { } zip)
        { o.Source = zip; Say("Using the source next to the installer: " + zip); }
        if (o.Libuam is null && Bundled("libuam.a") is { } la)
        { o.Libuam = la; Say("Using " + la); }
        if (o.Shaders is null && !o.NoShaders && Bundled("shader-template.sealed") is { } sh)
        { o.Shaders = sh; Say("Using " + sh); }
        if (o.HdPak is null && o.HdTextures && o.Textures is null && Bundled("sm3dl_textures.pak") is { } pak)
        { o.HdPak = pak; Say("Using " + pak); }
    }

    private async Task<string> SourceFolder(Options o, CancellationToken ct)
    {
        // A folder given as Source is used in place, not copied.
        if (o.Source is not null && Directory.Exists(o.Source))
        { Say("Source: " + o.Source); return o.Source; }
        var dest = Path.Combine(o.Work, "src", "sm3dl-nx-" + Version);
        // The extracted cache is reused only when no Source was given; a given zip is always
        // extracted again over it.
        if (File.Exists(Path.Combine(dest, "tools", "make_sd.py")) && o.Source is null)
        { Say("Source: " + dest); return dest; }
        var zip = o.Source ?? Path.Combine(o.Work, "src", $"sm3dl-nx-{Version}.zip");
        if (o.Source is null)
        {
            Say("Downloading the source of SM3DL-nx " + Version);
            Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
            // Downloaded with no hash to check against, from the tag v plus Version.
            await Download($"https://github.com/{Repo}/archive/refs/tags/v{Version}.zip", zip, null, ct);
        }
        // Extraction goes into a ".part" folder and is moved at the end, so a half-extracted tree
        // never passes for a finished dest.
        var into = dest + ".part";
        if (Directory.Exists(into)) Directory.Delete(into, true);
        ZipFile.ExtractToDirectory(zip, into);
        // The archive may unpack to one top directory.
        var top = Directory.GetDirectories(into);
        // For example, an archive holding sm3dl-nx-1.2.0/tools/make_sd.py has that one top folder,
        // which then becomes the source.
        var src = top.Length == 1 && !File.Exists(Path.Combine(into, "tools", "make_sd.py")) ? top[0] : into;
        if (!File.Exists(Path.Combine(src, "tools", "make_sd.py"))) throw new InstallException("The source has no tools/make_sd.py: " + zip);
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.Move(src, dest);
        // Still present only when src was a subfolder; when src was into itself, the move took it.
        if (Directory.Exists(into)) Directory.Delete(into, true);
        Say("Source: " + dest);
        return dest;
    }

    // ---- the SD card ---------------------------------------------------------

    public sealed record Card(string Root, string Label);

    public static List<Card> Cards()
    {
        var found = new List<Card>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady) continue;
                var root = d.RootDirectory.FullName;
                // A drive counts as removable by its drive type, or by a mount prefix: /Volumes/
                // on macOS, except names starting Macintosh, and /media/ or /run/media/ on Linux.
                bool removable = d.DriveType == DriveType.Removable ||
                    (IsMac && root.StartsWith("/Volumes/") && !root.StartsWith("/Volumes/Macintosh")) ||
                    (!IsWindows && !IsMac && (root.StartsWith("/media/") || root.StartsWith("/run/media/")));
                if (!removable) continue;
                // Decimal gigabytes: 31914983424 bytes shows as "31.9 GB".
                var size = d.TotalSize / 1e9;
                var label = string.IsNullOrEmpty(d.VolumeLabel) ? root : $"{d.VolumeLabel} ({root})";
                label += $", {size:0.#} GB, {d.AvailableFreeSpace / 1e9:0.#} GB free";
                // A switch or atmosphere folder on the card marks it as a Switch card.
                if (Directory.Exists(Path.Combine(root, "switch")) || Directory.Exists(Path.Combine(root, "atmosphere")))
                    label += ", Switch card";
                found.Add(new Card(root, label));
            }
            catch { }
        }
        // Sorting on true before false puts Switch cards first, keeping the order of the rest.
        return found.OrderByDescending(c => c.Label.EndsWith("Switch card")).ToList();
    }

    /// Every file of sd/ copied with read-back verification: the Switch does not tell
    /// a bad copy from a good one, it just boots what is there.
    public async Task CopyToCard(string sd, string root, CancellationToken ct)
    {
        var files = Directory.GetFiles(sd, "*", SearchOption.AllDirectories);
        var total = files.Sum(f => new FileInfo(f).Length);
        var done = 0L;
        long free = 0;
        // free stays 0 when it cannot be read, and the room check below is skipped.
        try { free = new DriveInfo(root).AvailableFreeSpace; } catch { }   // unknown free space: trust the copy
        // A repeat over the same card overwrites in place and needs no room -
        // only the grown part does, so that part is what must not fit.
        var reused = files.Sum(f => { var q = Path.Combine(root, Path.GetRelativePath(sd, f)); return File.Exists(q) ? new FileInfo(q).Length : 0L; });
        if (free > 0 && free + reused < total + 16L * 1024 * 1024)
            throw new InstallException($"Not enough room on the card: {total >> 20} MB needed, {free >> 20} MB free.");
        foreach (var f in files)
        {
            var rel = Path.GetRelativePath(sd, f);
            var target = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The source hash is computed once per file and compared after each attempt.
            var want = Sha256(f);
            // Read back what actually landed: a mismatch gets one copying-over
            // attempt of its own before anything reads like "a bad card".
            for (var attempt = 0; attempt <= 1; attempt++)
            {
                Say("Copying " + rel.Replace('\\', '/'));
                await Task.Run(() =>
                {
                    using (var src = File.OpenRead(f))
                    using (var dst = File.Create(target))
                    {
                        var buf = new byte[1024 * 1024];
                        int n;
                        // Starts from done, so progress covers all files, and a retry reports from
                        // the same point again.
                        var copied = done;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            dst.Write(buf, 0, n);
                            copied += n;
                            Progress?.Invoke((double)copied / total);
                        }
                        // Flushed to the disk before the read-back hash.
                        dst.Flush(flushToDisk: true);
                    }
                }, ct);
                // A match ends the loop; a second mismatch throws.
                if (Sha256(target) == want) break;
                if (attempt == 1) throw new InstallException($"{rel} reads back differently from the card twice: the card may be failing.");
                Say($"{rel} read back differently: copying again");
            }
            // done grows only after a file is verified.
            done += new FileInfo(f).Length;
        }
        Say($"{files.Length} files copied to {root} and read back.");
    }

    public static string Sha256(string path)
    {
        using var f = File.OpenRead(path);
        // Lowercase hex, compared as a string, so expected hashes must be lowercase too.
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    private async Task Download(string url, string dest, string? sha256, CancellationToken ct)
    {
        // Written under ".part" and renamed only once complete.
        var part = dest + ".part"; // no resume: an interrupted download restarts whole
        using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!r.IsSuccessStatusCode)
                throw new InstallException($"Download failed ({(int)r.StatusCode} {r.ReasonPhrase}): {url}" +
                    (url.Contains("github.com/" + Repo) ? " - download it from the release page and put it next to the installer." : ""));
            var len = r.Content.Headers.ContentLength;
            using var src = await r.Content.ReadAsStreamAsync(ct);
            using (var dst = File.Create(part))
            {
                var buf = new byte[64 * 1024];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    got += n;
                    // Progress is reported only when the server sends a length.
                    if (len > 0) Progress?.Invoke((double)got / len.Value);
                }
            }
        }
        // A hash mismatch deletes the partial file; success replaces any existing dest.
        if (sha256 is not null && Sha256(part) != sha256) { File.Delete(part); throw new InstallException("The download is not the expected file (SHA-256 differs): " + url); }
        File.Move(part, dest, true);
    }

    /// Runs with the log streamed line by line; returns the exit code.
    private async Task<int> Run(string exe, IEnumerable<string> args, string? cwd, Action<string> onLine, CancellationToken ct, bool quiet = false)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            CreateNoWindow = true, WorkingDirectory = cwd ?? Environment.CurrentDirectory,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // UTF-8 and unbuffered output let lines arrive whole and live. The host's PYTHONPATH,
        // PYTHONHOME and DEVKITPRO are removed so they cannot steer the build.
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        psi.Environment.Remove("PYTHONPATH"); psi.Environment.Remove("PYTHONHOME"); psi.Environment.Remove("DEVKITPRO");
        psi.Environment["SM3DL_RELEASE"] = "v" + Version;
        LastError = LastLine = null;    // the reason is this process's own, never an earlier one's
        Process p;
        try { p = Process.Start(psi)!; }
        catch (Exception ex) { if (quiet) return -1; throw new InstallException($"Could not start {exe}: {ex.Message}"); }
        using var process = p;    // its handles are released on every way out, a cancel's too
        running = p;
        // Null marks the end of a stream. LastLine keeps the last non-blank line, trimmed. A line
        // with one of the three prefixes sets LastError to the text after its first space, so
        // "make_sd: bad dump" gives "bad dump". stdout and stderr both pass through here.
        void Handle(string? l) { if (l is null) return; if (l.Trim().Length > 0) LastLine = l.Trim(); if (l.StartsWith("make_sd: ") || l.StartsWith("fetch: ") || l.StartsWith("template: ")) LastError = l[(l.IndexOf(' ') + 1)..]; onLine(l); }
        p.OutputDataReceived += (_, e) => Handle(e.Data);
        p.ErrorDataReceived += (_, e) => Handle(e.Data);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // A cancel kills the tree, and ContinueWith swallows the wait's cancellation, so running
        // is cleared before the throw below.
        using (ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } }))
            await p.WaitForExitAsync(ct).ContinueWith(_ => { }, CancellationToken.None);
        running = null;    // cleared before a cancel throws, so Cancel never reaches an ended process
        ct.ThrowIfCancellationRequested();
        // The parameterless WaitForExit also waits for the redirected streams to drain, so the
        // last lines reach Handle before the exit code and LastError are used.
        p.WaitForExit();
        return p.ExitCode;
    }

}

/// The user's choices for one install; the engine fills in what it finds next to the installer.
public sealed class Options
{
    /// <summary>
    /// The empty default fails RunAsync's File.Exists check.
    /// </summary>
    public string Dump { get; set; } = "";
    public string Work { get; set; } = "";
    /// <summary>
    /// A file or a folder; when set it takes precedence over HdTextures and HdPak.
    /// </summary>
    public string? Textures { get; set; }
    public bool HdTextures { get; set; }
    /// <summary>
    /// Used only together with HdTextures and no Textures.
    /// </summary>
    public string? HdPak { get; set; }
    public string? Libuam { get; set; }
    public string? Shaders { get; set; }
    /// <summary>
    /// Also keeps NextToInstaller from filling Shaders.
    /// </summary>
    public bool NoShaders { get; set; }
    /// <summary>
    /// A folder is used as it is; anything else is extracted as a zip.
    /// </summary>
    public string? Source { get; set; }
}

/// A failure whose message is shown to the user as it is.
public sealed class InstallException(string message) : Exception(message);
