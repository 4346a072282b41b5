/*
 * Runs a game-mod launcher. It finds the game folder and polls the server's status on a timer. On
 * Play it fetches a JSON manifest, moves the server's mod files back into the game ("unpark"),
 * downloads any changed files checked by SHA-256, installs a starter save if none exists, and
 * starts the game. A watcher then polls for the game process and, once it exits, moves the server
 * files into a parking folder inside the game directory again ("park"), so a plain launch runs an
 * unmodified game. Local state (game folder, Steam launch choice, known file hashes with size and
 * write time) lives in a JSON file under roaming application data and is saved after each change.
 * The _busy flag keeps Play and uninstall from overlapping, and _watching allows only one watcher
 * at a time.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelveRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Base URL for every request and for the registration fallback; an environment variable
    /// overrides the built-in address.
    /// </summary>
    private static readonly string Host = Environment.GetEnvironmentVariable("CALMERIX_HOST") ?? "http://203.0.113.10:8081";
    private const string SteamAppId = "1091500";
    /// <summary>
    /// One shared client for all requests. The long timeout matters because whole mod files and the
    /// launcher executable are downloaded through it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalmeRix");
    /// <summary>
    /// JSON file that LoadState reads and SaveState rewrites; its folder is created on each save.
    /// </summary>
    private static readonly string StatePath = Path.Combine(StateDir, "allapot.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    // Ezekből áll a szerver fájlrendszere – ezeket tesszük félre indítás előtt.
    private static readonly string[] ServerDirs = ["red4ext\\plugins\\Cyberverse", "r6\\scripts\\Cyberverse"];
    /// <summary>
    /// Framework files and folders relative to the game root. Only a Yes answer in OnUninstall
    /// deletes them: directories recursively, files one by one, each failure ignored.
    /// </summary>
    private static readonly string[] FrameworkPaths =
    [
        "red4ext\\RED4ext.dll", "red4ext\\LICENSE.txt", "red4ext\\THIRD_PARTY_LICENSES.txt",
        "red4ext\\plugins\\Codeware", "bin\\x64\\winmm.dll", "engine\\tools\\scc.exe",
        "engine\\tools\\scc_lib.dll", "engine\\config\\base\\scripts.ini",
        "r6\\config\\cybercmd\\scc.toml", "r6\\cache\\final.redscripts.modded"
    ];

    /// <summary>
    /// Latest manifest from the server. It stays null until LoadManifest succeeds, and OnPlay
    /// refuses to launch while it is null.
    /// </summary>
    private Manifest? _manifest;
    /// <summary>
    /// Replaced wholesale by LoadState. Its installed-file dictionary is then rebuilt with a
    /// case-insensitive comparer.
    /// </summary>
    private LocalState _state = new();
    /// <summary>
    /// Guards the async void handlers OnPlay and OnUninstall against re-entry while awaited work is
    /// pending.
    /// </summary>
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        // Status refresh every 10 seconds. The timer only starts in OnLoaded, after the leftover
        // server files have been tidied.
        _statusTimer.Tick += async (_, _) => await RefreshStatus();
        // Lets OnWindowClosing hide the window instead of exiting while the game is being watched.
        Closing += OnWindowClosing;
    }

    /// <summary>
    /// The order matters. State is restored first, and auto-detection runs only if the saved folder
    /// no longer holds the game. Leftover server files are parked before anything else. The
    /// manifest comes last because it can start a self-update that shuts the app down.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadState();
        ViaSteamCheck.IsChecked = _state.SteamenAt;
        if (!GameFinder.IsGameFolder(_state.JatekMappa))
        {
            _state.JatekMappa = GameFinder.Find();
            SaveState();
        }
        ShowGame();
        await TidyOnStart();           // ha a szerver fájlai még benn vannak, kivesszük
        _statusTimer.Start();
        await RefreshStatus();
        await LoadManifest();
    }

    // --- szerver + manifest ---

    private async Task LoadManifest()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status or malformed JSON, which lands in
            // the catch and shows the message in red.
            _manifest = await Http.GetFromJsonAsync<Manifest>($"{Host}/api/manifest");
            if (_manifest == null) return;
            DiscordButton.Visibility = string.IsNullOrWhiteSpace(_manifest.Discord)
                ? Visibility.Collapsed : Visibility.Visible;

            // If SelfUpdate returned true it has already called Shutdown, so the version line is
            // not written.
            if (await SelfUpdate()) return;
            SetProgress(0, $"Kliens kiadás: {_manifest.Kiadas} · Launcher {CurrentVersion()}");
        }
        catch (Exception ex)
        {
            SetProgress(0, "Nem érem el a szervert: " + ex.Message, error: true);
        }
    }

    private async Task RefreshStatus()
    {
        try
        {
            // A null body counts as offline through the null-conditional below.
            var s = await Http.GetFromJsonAsync<ServerStatus>($"{Host}/api/status");
            var online = s?.Online ?? false;
            // Green for online, the same red used for errors otherwise.
            StatusDot.Fill = new SolidColorBrush(online ? Color.FromRgb(56, 242, 139) : Color.FromRgb(255, 75, 92));
            StatusText.Text = online ? "A szerver ONLINE" : "A szerver jelenleg nem fut";
        }
        catch
        {
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(255, 75, 92));
            StatusText.Text = "A szerver nem elérhető";
        }
    }

    // --- mappa ---

    private void ShowGame()
    {
        var dir = _state.JatekMappa;
        if (!GameFinder.IsGameFolder(dir))
        {
            GamePathText.Text = "Nem találom a Cyberpunk 2077-et. Add meg a mappáját!";
            GameVersionText.Text = "";
            return;
        }
        GamePathText.Text = dir;
        // IsSteam labels the install here and also picks the launch path in Launch.
        var tipus = GameFinder.IsSteam(dir) ? "Steam" : "GOG / egyéb";
        var pl = GameFinder.HasPhantomLiberty(dir) ? " · Phantom Liberty: van" : "";
        GameVersionText.Text = $"Verzió: {GameFinder.Version(dir)} · {tipus}{pl}";
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Válaszd ki a Cyberpunk 2077 mappáját" };
        if (dialog.ShowDialog(this) != true) return;

        var dir = dialog.FolderName;
        // Climbs at most two parent levels, so picking <game>\bin\x64 reaches <game> in two steps.
        // GetDirectoryName returns null at a drive root, and then dir stays as it is.
        for (var i = 0; i < 2 && !GameFinder.IsGameFolder(dir); i++)
        {
            dir = Path.GetDirectoryName(dir) ?? dir;    // Steam almappát mutathatott: kicsit feljebb is nézünk
        }
        if (!GameFinder.IsGameFolder(dir))
        {
            MessageBox.Show(this, "Ebben a mappában nincs Cyberpunk 2077 (bin\\x64\\Cyberpunk2077.exe).",
                "CalmeRix");
            return;
        }
        _state.JatekMappa = dir;
        SaveState();
        ShowGame();
        // Not awaited, so the handler returns at once while tidying runs on the UI thread's
        // continuations.
        _ = TidyOnStart();                              // a szerver fájljait, ha benn voltak, kivesszük
    }

    private void OnViaSteamChanged(object sender, RoutedEventArgs e)
    {
        _state.SteamenAt = ViaSteamCheck.IsChecked == true;
        SaveState();
    }

    private void OnRegister(object sender, RoutedEventArgs e)
    {
        // Uses the manifest's registration link only when it is non-empty; otherwise it falls back
        // to an anchor on the server's own page.
        OpenUrl(_manifest?.Regisztracio is { Length: > 0 } u ? u : $"{Host}/#regisztracio");
    }

    private void OnDiscord(object sender, RoutedEventArgs e)
    {
        if (_manifest?.Discord is { Length: > 0 } u) OpenUrl(u);
    }

    // --- a fő gomb ---

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        // Because the handler is async void, a second click could otherwise start a parallel run
        // while this one awaits.
        if (_busy) return;
        _busy = true;
        PlayButton.IsEnabled = false;
        // Starts as true so the early returns (no folder, game already running, no manifest) skip
        // the park in finally. It is false only between the start of Unpark and a completed
        // Launch.
        var launched = true;                          // eltekintünk a parkolástól, ha tényleg elindult a játék
        var dir = _state.JatekMappa;
        try
        {
            if (!GameFinder.IsGameFolder(dir))
            {
                MessageBox.Show(this, "Előbb add meg a Cyberpunk 2077 mappáját!", "CalmeRix");
                return;
            }
            if (Process.GetProcessesByName("Cyberpunk2077").Length > 0)
            {
                MessageBox.Show(this, "A Cyberpunk 2077 már fut. Lépj ki belőle, és próbáld újra.",
                    "CalmeRix");
                return;
            }

            // The manifest is fetched again on every Play so the file list and server address are
            // current. This may also trigger a self-update and shutdown.
            await LoadManifest();
            if (_manifest == null) return;            // nem értük el a szervert – nem indítjuk tiszta játékkal

            // A szerver fájljai csak ezzel a gombbal kerülnek be a játékba, az utolsó pillanatban.
            SetProgress(0, "A szerver fájljainak bekapcsolása…");
            launched = false;
            // The file moves run on the thread pool to keep the window responsive; exceptions
            // still surface through the await.
            await Task.Run(() => Unpark(dir));

            await Sync(dir, _manifest);
            await EnsureStarterSave();
            await Launch(dir, _manifest);
            launched = true;
            // Not awaited, so finally re-enables the button while the watcher keeps polling in the
            // background.
            _ = WatchGameAndPark(dir);                // a játék bezárultával azonnal visszaraktuk
        }
        catch (Exception ex)
        {
            // Amit Unpark mozgatott, azt vissza is tesszük, ha mégsem indult el a játék.
            SetProgress(0, "Hiba: " + ex.Message, error: true);
        }
        finally
        {
            // Undoes a partial Unpark or Sync by parking again, but not if the game process is
            // already up and holding the files. Park errors are swallowed here.
            if (!launched && GameFinder.IsGameFolder(dir) && !GameRunning())
            {
                try { Park(dir); } catch { }
            }
            _busy = false;
            PlayButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each manifest entry is verified or downloaded in order. Files recorded earlier but no longer
    /// listed are then deleted, and the hash records are saved once at the end. Any download or
    /// hash failure throws out to OnPlay.
    /// </summary>
    private async Task Sync(string gameDir, Manifest m)
    {
        var total = m.Fajlok.Count;
        var done = 0;
        var downloaded = 0;
        foreach (var f in m.Fajlok)
        {
            done++;
            // Percent of entries reached, e.g. the 3rd of 12 gives 25. Math.Max keeps the divisor
            // at least 1.
            SetProgress(100.0 * done / Math.Max(total, 1), $"Fájlok ellenőrzése ({done}/{total}): {f.Ut}");
            var local = GamePath(gameDir, f.Ut);
            if (!await IsUpToDate(local, f))
            {
                SetProgress(100.0 * done / Math.Max(total, 1), $"Letöltés ({done}/{total}): {f.Ut}");
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                // The temporary file sits beside the target, so the final move stays on one volume
                // and the game file is replaced only after the hash matches.
                var tmp = local + ".legendary_tmp";
                // Each path segment is escaped separately so the slashes stay separators, e.g. "a
                // b/c.pak" becomes "a%20b/c.pak".
                var url = $"{Host}/fajlok/{string.Join('/', f.Ut.Split('/').Select(Uri.EscapeDataString))}";
                using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var fs = File.Create(tmp);
                    await resp.Content.CopyToAsync(fs);
                }
                // Ne maradjon rossz fájl a játékban, ha félbeszakadt a letöltés.
                if (!(await HashFile(tmp)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    throw new IOException("Sérült letöltés: " + f.Ut);
                }
                // Overwrites the old version in one move once the download is verified.
                File.Move(tmp, local, overwrite: true);
                // Records the size and write time of the moved file, so the next run can take the
                // fast path in IsUpToDate without hashing.
                Remember(local, f);
                downloaded++;
            }
        }

        // A manifestből kivett fájlokat takarítjuk – csak abból, amit mi tettünk oda.
        var wanted = new HashSet<string>(m.Fajlok.Select(f => f.Ut), StringComparer.OrdinalIgnoreCase);
        // Only keys in the installed-file records are considered, so files the launcher never
        // recorded are never deleted. ToList snapshots the keys because entries are removed inside
        // the loop.
        foreach (var ut in _state.Telepitett.Keys.Where(k => !wanted.Contains(k)).ToList())
        {
            // A failed delete is ignored, but the record is dropped anyway.
            try { File.Delete(GamePath(gameDir, ut)); } catch { }
            _state.Telepitett.Remove(ut);
        }
        // One save persists every Remember call made during the loop.
        SaveState();
        SetProgress(100, downloaded > 0 ? $"{downloaded} fájl frissítve." : "Minden fájl naprakész.");
    }

    // A manifest útvonala csak a játék mappáján belülre mutathat.
    private static string GamePath(string gameDir, string ut)
    {
        // The trailing separator is added so a sibling folder with the same prefix fails the
        // check. With root C:\Game\, "../Game2/x" resolves to C:\Game2\x, does not start with
        // C:\Game\, and throws.
        var root = Path.GetFullPath(gameDir);
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments before the prefix test. If ut is rooted,
        // Path.Combine returns it alone, and the test then rejects it.
        var local = Path.GetFullPath(Path.Combine(root, ut.Replace('/', '\\')));
        return local.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? local : throw new IOException("Érvénytelen útvonal a manifestben: " + ut);
    }

    /// <summary>
    /// Cheap checks come first: a missing file or a size different from the manifest returns false
    /// without reading the file.
    /// </summary>
    private async Task<bool> IsUpToDate(string local, ManifestFile f)
    {
        if (!File.Exists(local)) return false;
        var info = new FileInfo(local);
        if (info.Length != f.Meret) return false;

        // Gyors út: ha már ellenőriztük és azóta senki nem nyúlt hozzá.
        if (_state.Telepitett.TryGetValue(f.Ut, out var ismert)
            && ismert.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)
            && ismert.Meret == info.Length
            && ismert.Modositva == info.LastWriteTimeUtc.Ticks) return true;

        // Különben ténylegesen végigolvassuk.
        if (!(await HashFile(local)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
        // After a full hash match the file is recorded, so unchanged files skip hashing on the
        // next run.
        Remember(local, f);
        return true;
    }

    private void Remember(string local, ManifestFile f)
    {
        var info = new FileInfo(local);
        // Keyed by the manifest's relative path; lookups ignore case because of the comparer set
        // in LoadState.
        _state.Telepitett[f.Ut] = new InstalledFile
        {
            Sha256 = f.Sha256,
            Meret = info.Length,
            Modositva = info.LastWriteTimeUtc.Ticks
        };
    }

    /// <summary>
    /// Reads the whole file as a stream and returns lowercase hex. Every comparison with manifest
    /// hashes ignores case anyway.
    /// </summary>
    private static async Task<string> HashFile(string path)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // --- kezdő mentés ---

    private static string SavesDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Saved Games", "CD Projekt Red", "Cyberpunk 2077");

    /// <summary>
    /// Any sav.dat at any depth under the saves folder counts as an existing save.
    /// </summary>
    private static bool HasSave(string dir) => Directory.Exists(dir)
        && Directory.EnumerateFiles(dir, "sav.dat", SearchOption.AllDirectories).Any();

    // Ha nincs még mentésed, feltesszük a szerver kezdő mentését.
    private async Task EnsureStarterSave()
    {
        // Never throws: every failure becomes progress text, and OnPlay goes on to Launch
        // regardless.
        var dir = SavesDir();
        try
        {
            if (HasSave(dir)) return;
            SetProgress(100, "Nincs mentett játékod: a kezdő mentés letöltése…");
            using var resp = await Http.GetAsync($"{Host}/letoltes/kezdomentes.zip");
            // A non-success status (for example a missing archive) shows instructions and returns,
            // and the game still launches.
            if (!resp.IsSuccessStatusCode)
            {
                MessageBox.Show(this,
                    "Ezen a gépen még nincs Cyberpunk mentés, és a szerver kezdő mentése sincs még fent.\n\n" +
                    "Indítsd el egyszer a játékot simán (nem a launcherrel), kezdj egy Új játékot, " +
                    "és játssz addig, amíg a játék automatikusan ment. Utána indítsd újra a launcherrel.",
                    "CalmeRix");
                return;
            }
            var zip = Path.Combine(Path.GetTempPath(), "legendary_kezdomentes.zip");
            // The block closes the file stream before extraction opens the archive.
            await using (var fs = File.Create(zip))
            {
                await resp.Content.CopyToAsync(fs);
            }
            Directory.CreateDirectory(dir);
            // Overwrites files of the same name inside the saves folder, which is created just
            // before.
            ZipFile.ExtractToDirectory(zip, dir, overwriteFiles: true);
            File.Delete(zip);
            // HasSave is checked again to confirm the archive really contained a sav.dat.
            SetProgress(100, HasSave(dir) ? "Kezdő mentés feltéve." : "A kezdő mentés nem jó, szólj egy adminnak.",
                error: !HasSave(dir));
        }
        catch (Exception ex)
        {
            SetProgress(100, "A kezdő mentést nem sikerült feltenni: " + ex.Message, error: true);
        }
    }

    // --- indítás ---

    private async Task Launch(string gameDir, Manifest m)
    {
        // The server address and port come from the manifest; the other two flags skip the game's
        // own launcher and start screen.
        var args = "--launcher-skip -skipStartScreen " +
                   $"--cyberverse-server-address={m.SzerverCim} --cyberverse-server-port={m.SzerverPort}";
        var exe = Path.Combine(gameDir, GameFinder.ExeRelative);
        var bin = Path.GetDirectoryName(exe)!;

        // Steam installs need Steam running, either to launch through it or for the direct start
        // below.
        if (GameFinder.IsSteam(gameDir))
        {
            // Ha nem fut a Steam, elindítjuk, és megvárjuk, hogy betöltsön.
            if (Process.GetProcessesByName("steam").Length == 0)
            {
                SetProgress(100, "A Steam indítása…");
                OpenUrl("steam://open/main");
                // Polls once a second for up to 60 seconds for a steam process, then always waits
                // 8 more seconds.
                for (var i = 0; i < 60 && Process.GetProcessesByName("steam").Length == 0; i++)
                    await Task.Delay(1000);
                await Task.Delay(8000);             // a Steam betöltésére várunk
            }

            if (_state.SteamenAt)
            {
                SetProgress(100, "Indítás a Steamen keresztül… (ha a Steam rákérdez, fogadd el)");
                // The argument string is escaped as one URL segment. Steam starts the game itself,
                // so no process is started here.
                OpenUrl($"steam://run/{SteamAppId}//{Uri.EscapeDataString(args)}/");
                await AfterLaunch();
                return;
            }

            // Közvetlen indításhoz a játék mappájába írjuk a Steam AppID-t.
            await File.WriteAllTextAsync(Path.Combine(bin, "steam_appid.txt"), SteamAppId);
        }

        SetProgress(100, "A játék indul…");
        // Direct start from the executable's folder as working directory, without the shell.
        Process.Start(new ProcessStartInfo(exe, args)
        {
            WorkingDirectory = bin,
            UseShellExecute = false
        });
        await AfterLaunch();
    }

    private async Task AfterLaunch()
    {
        SetProgress(100, "A játék elindult. Első csatlakozáskor a böngészőben kell belépned.");
        // Leaves the message visible for 5 seconds before minimizing the launcher.
        await Task.Delay(5000);
        WindowState = WindowState.Minimized;
    }

    // --- launcher frissítése ---

    private static Version CurrentVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    // Ha a szerveren újabb launcher kiadás van, az beteszi magát, és indul.
    private async Task<bool> SelfUpdate()
    {
        // Returns true only after the replacement script is started and Shutdown is called. An
        // unparseable version string, or no manifest, means no update.
        if (_manifest == null || !Version.TryParse(_manifest.LauncherVerzio, out var uj)) return false;
        var jelenlegi = CurrentVersion();
        // a revíziót nem nézzük; a hiányzó build 0-nak számít
        var ujOk = new Version(uj.Major, uj.Minor, Math.Max(uj.Build, 0));
        var jelOk = new Version(jelenlegi.Major, jelenlegi.Minor, Math.Max(jelenlegi.Build, 0));
        if (ujOk <= jelOk) return false;

        // Without the running executable's path there is nothing to replace, so the update is
        // skipped.
        var me = Environment.ProcessPath;
        if (me == null) return false;

        SetProgress(0, $"A launcher frissítése ({uj})…");
        var tmp = Path.Combine(Path.GetTempPath(), "SelveRo_uj.exe");
        using (var resp = await Http.GetAsync($"{Host}/letoltes/SelveRo.exe",
                   HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(tmp);
            await resp.Content.CopyToAsync(fs);
        }

        // A futó exe nem írható felül, ezért egy külön szkript cseréli ki kilépés után.
        var bat = Path.Combine(Path.GetTempPath(), "legendary_frissites.cmd");
        // The script waits 2 seconds so this process has exited, moves the new exe over the old
        // one, starts it, and deletes itself.
        await File.WriteAllTextAsync(bat,
            "@echo off\r\n" +
            "timeout /t 2 /nobreak >nul\r\n" +
            $"move /y \"{tmp}\" \"{me}\" >nul\r\n" +
            "start \"\" \"" + me + "\"\r\n" +
            "del \"%~f0\"\r\n");
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false
        });
        // Exits so the script can replace the file; LoadManifest stops on the true result.
        Application.Current.Shutdown();
        return true;
    }

    // --- segédek ---

    private void SetProgress(double value, string text, bool error = false)
    {
        // Sets control properties, so it must be called on the UI thread.
        Progress.Value = value;
        ProgressText.Text = text;
        // Normal text uses the window's "Dim" brush resource; errors use the fixed red.
        ProgressText.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(255, 75, 92))
            : (Brush)FindResource("Dim");
    }

    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void LoadState()
    {
        try
        {
            // Only a missing file keeps the defaults; a file that does not parse is replaced by
            // fresh state in the catch.
            if (File.Exists(StatePath))
                _state = JsonSerializer.Deserialize<LocalState>(File.ReadAllText(StatePath)) ?? new LocalState();
        }
        catch { _state = new LocalState(); }
        // Deserialization builds a dictionary with the default, case-sensitive comparer, so it is
        // copied into a case-insensitive one to match manifest lookups.
        _state.Telepitett = new Dictionary<string, InstalledFile>(_state.Telepitett, StringComparer.OrdinalIgnoreCase);
    }

    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            // Failures are swallowed; the state simply is not persisted that time.
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_state, JsonOpts));
        }
        catch { }
    }

    private static bool GameRunning() => Process.GetProcessesByName("Cyberpunk2077").Length > 0;

    // --- a szerver fájljainak parkolása ---

    public const string ParkFolder = "_legendary_ki";
    /// <summary>
    /// Mod archives live here, relative to the game root or to the parking folder.
    /// </summary>
    private const string ArchiveDir = "archive\\pc\\mod";
    private const string ArchivePattern = "legendary*";

    private static IEnumerable<string> ServerArchives(string root)
    {
        var dir = Path.Combine(root, ArchiveDir);
        // Only the top level of the archive folder is searched for matching names.
        return Directory.Exists(dir) ? Directory.GetFiles(dir, ArchivePattern) : [];
    }

    /// <summary>
    /// True if any file exists under a server directory or any matching archive is present. Empty
    /// server folders do not count.
    /// </summary>
    private static bool HasServerFilesIn(string root)
    {
        foreach (var d in ServerDirs)
        {
            var p = Path.Combine(root, d);
            if (Directory.Exists(p) && Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).Any())
                return true;
        }
        return ServerArchives(root).Any();
    }

    // Elköltözteti a szerver fájljait a játék mappájából, hogy simán indítva gyári legyen a játék.
    private static int Park(string gameDir)
    {
        // The parking folder is inside the game directory, so the moves stay on the same volume.
        return MoveServerFiles(gameDir, Path.Combine(gameDir, ParkFolder));
    }

    // Visszarakja, amit Park kivitt – csak azt, ami a parkoló mappában van.
    private static int Unpark(string gameDir)
    {
        // Reverse of Park: only what sits in the parking folder is moved back.
        return MoveServerFiles(Path.Combine(gameDir, ParkFolder), gameDir);
    }

    /// <summary>
    /// Returns the number of files moved. Existing destination files are overwritten. A locked file
    /// makes File.Move throw midway, leaving earlier moves done.
    /// </summary>
    private static int MoveServerFiles(string from, string to)
    {
        var moved = 0;
        foreach (var d in ServerDirs)
            moved += MoveTree(Path.Combine(from, d), Path.Combine(to, d));
        foreach (var f in ServerArchives(from))
        {
            var bent = Path.Combine(to, ArchiveDir, Path.GetFileName(f));
            Directory.CreateDirectory(Path.GetDirectoryName(bent)!);
            File.Move(f, bent, overwrite: true);
            moved++;
        }
        return moved;
    }

    /// <summary>
    /// Moves every file while keeping its relative layout, then removes the source tree. Failure to
    /// remove it is ignored, so empty folders may remain.
    /// </summary>
    private static int MoveTree(string from, string to)
    {
        if (!Directory.Exists(from)) return 0;
        var moved = 0;
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, f);
            var target = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(f, target, overwrite: true);
            moved++;
        }
        try { Directory.Delete(from, true); } catch { }
        return moved;
    }

    // Indításkor: ha a szerver fájlai benn vannak, kivesszük őket, és gyárira állítjuk a játékot.
    private async Task TidyOnStart()
    {
        var dir = _state.JatekMappa;
        // Does nothing without a valid game folder or when no server files are in place.
        if (!GameFinder.IsGameFolder(dir) || !HasServerFilesIn(dir)) return;

        // Ha be van rakva és a játék megy, csak a bezárultát várjuk;
        // különben most parkolunk.
        if (GameRunning()) { _ = WatchGameAndPark(dir, waitForStart: false); return; }

        // Parks now when the game is not running, retrying while files are locked.
        await ParkWithRetry(dir, "A szerver fájljai kivéve a játékból: simán indítva gyári a játék.");
    }

    private async Task<bool> ParkWithRetry(string dir, string okText)
    {
        // Up to 10 attempts 3 seconds apart, about 30 seconds in all. Each retry moves only what
        // is still at the source.
        for (var i = 0; i < 10; i++)
        {
            try
            {
                Park(dir);
                SetProgress(0, okText);
                return true;
            }
            catch
            {
                // Zárolva van (nyitva a játék, vagy épp indul) – várunk, és újra próbáljuk.
                await Task.Delay(3000);
            }
        }
        SetProgress(0, "A szerver fájljait nem tudtam kivenni a játékból. " +
                       "Indítsd újra a gépet, és nyisd meg a launchert.", error: true);
        return false;
    }

    // Ameddig a játék fut, nem szabad benne hagyni a szerver fájljait – kilépéskor azonnal gyárira állítjuk.
    private bool _watching;

    // Addig nem zárjuk be a launchert, amíg a játék a miénkkel fut: kilépéskor visszatesszük a szerver fájljait.
    private bool _closeAfterPark;

    /// <summary>
    /// The _watching flag stops a second watcher. The overlay is started with the server's page,
    /// and the watcher waits up to 180 seconds for the game to appear when asked. It polls every 3
    /// seconds while the game runs, allows a 2-second grace period, and parks. It always stops the
    /// overlay and finishes a close that was held back.
    /// </summary>
    private async Task WatchGameAndPark(string gameDir, bool waitForStart = true)
    {
        if (_watching) return;
        _watching = true;

        NuiOverlay.EnsureRunning($"{Host}/nui/index.html");
        try
        {
            if (waitForStart)
            {
                // Megvárjuk, hogy a játék tényleg elinduljon (max. 3 perc).
                for (var i = 0; i < 180 && !GameRunning(); i++)
                    await Task.Delay(1000);
            }

            while (GameRunning())
                await Task.Delay(3000);                 // amíg fut, várunk

            await Task.Delay(2000);                     // engedjük feloldódni

            await ParkWithRetry(gameDir, "A játék bezárult, a szerver fájljai kivéve: simán indítva gyári a játék.");
        }
        finally
        {
            _watching = false;
            NuiOverlay.Shutdown();
            // Completes an exit that OnWindowClosing postponed while the game was running.
            if (_closeAfterPark) Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// The first close while watching is cancelled and the window hidden. Once _closeAfterPark is
    /// set, later closes pass through.
    /// </summary>
    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Ha nem figyeljük a játékot, simán engedjük bezárni.
        if (_closeAfterPark || !_watching) return;
        e.Cancel = true;
        _closeAfterPark = true;                         // jelöljük: amint a játék bezárult, tényleg kilépünk
        // Elrejtjük, hogy ne zavarjon a játék alatt.
        Hide();
    }

    private async void OnUninstall(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dir = _state.JatekMappa;
        if (!GameFinder.IsGameFolder(dir))
        {
            MessageBox.Show(this, "Nem találom a Cyberpunk 2077 mappáját.", "CalmeRix");
            return;
        }
        if (GameRunning())
        {
            MessageBox.Show(this, "Előbb lépj ki a Cyberpunk 2077-ből!", "CalmeRix");
            return;
        }

        var answer = MessageBox.Show(this,
            "A CalmeRix minden fájlját törlöm a játékból " +
            "(a szerver fájljait és a félretett példányukat is).\n\n" +
            "A keretrendszereket (RED4ext, Codeware, redscript) is töröljem?\n\n" +
            "• Igen: teljesen gyári lesz a játék. Ha más modokat is használsz, " +
            "azok ezek nélkül nem fognak működni.\n" +
            "• Nem: a keretrendszerek maradnak (a játékot ezek nem változtatják meg).\n" +
            "• Mégse: nem törlök semmit.",
            "Eltávolítás a játékból", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes and No both uninstall the server files; only Yes also deletes the frameworks.
        if (answer == MessageBoxResult.Cancel) return;

        _busy = true;
        try
        {
            await Task.Run(() =>
            {
                // Parking first gathers every server file into the parking folder, so deleting
                // that folder removes both copies at once.
                Park(dir);                                               // szerver fájlai ki
                var parkDir = Path.Combine(dir, ParkFolder);
                if (Directory.Exists(parkDir)) Directory.Delete(parkDir, true);
                if (answer == MessageBoxResult.Yes)
                {
                    foreach (var rel in FrameworkPaths)             // framework is ki
                    {
                        var p = Path.Combine(dir, rel);
                        try
                        {
                            if (Directory.Exists(p)) Directory.Delete(p, true);
                            else if (File.Exists(p)) File.Delete(p);
                        }
                        catch { }
                    }
                }
            });

            // With the records cleared, the next Sync hashes or downloads every file again.
            _state.Telepitett.Clear();                                   // kezdődik a 0-ról
            SaveState();
            SetProgress(0, answer == MessageBoxResult.Yes
                ? "Kész: a játék teljesen gyári. A JÁTÉK gombbal bármikor visszatelepítheted."
                : "Kész: a Legendary fájljai törölve. A JÁTÉK gombbal bármikor visszatelepítheted.");
        }
        catch (Exception ex)
        {
            SetProgress(0, "Az eltávolítás nem sikerült: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Field initializers run before the constructor body, so the timer already exists when the
    /// constructor wires its Tick.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(10) };
}

// --- a szerver válaszai ---

public sealed class Manifest
{
    /// <summary>
    /// The server's JSON uses these lowercase names, and absent properties keep the defaults below.
    /// </summary>
    [JsonPropertyName("kiadas")]
    public string Kiadas { get; set; } = "";
    /// <summary>
    /// Defaults to "0.0.0" when absent, which never exceeds a real assembly version, so no update
    /// runs.
    /// </summary>
    [JsonPropertyName("launcherVerzio")]
    public string LauncherVerzio { get; set; } = "0.0.0";
    [JsonPropertyName("szerverCim")]
    public string SzerverCim { get; set; } = "";
    /// <summary>
    /// Used as the port argument when the manifest omits it.
    /// </summary>
    [JsonPropertyName("szerverPort")]
    public int SzerverPort { get; set; } = 1337;
    [JsonPropertyName("regisztracio")]
    public string Regisztracio { get; set; } = "";
    [JsonPropertyName("discord")]
    public string Discord { get; set; } = "";
    [JsonPropertyName("fajlok")]
    public List<ManifestFile> Fajlok { get; set; } = new();
}

/// <summary>
/// One manifest entry: a relative path with forward slashes, the expected size in bytes, and a hex
/// SHA-256.
/// </summary>
public sealed class ManifestFile
{
    [JsonPropertyName("ut")]
    public string Ut { get; set; } = "";
    [JsonPropertyName("meret")]
    public long Meret { get; set; }
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Only the online flag is read from the status endpoint.
/// </summary>
public sealed class ServerStatus
{
    [JsonPropertyName("online")]
    public bool Online { get; set; }
}
