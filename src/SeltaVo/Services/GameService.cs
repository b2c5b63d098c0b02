/*
 * Fetches a modpack manifest from the API and uses it to install and start a Fabric Minecraft
 * client, then keeps the game's mod and blocked folders matching that manifest while the game
 * runs. LaunchAsync fetches the manifest and passes it to SyncModsAsync, which installs the
 * allow-list and downloads missing jars with SHA-256 checks. It then ensures the Fabric profile
 * JSON exists, lets CmlLib install game files, requests a launch ticket and builds the process.
 * Enforce prunes the folders once before start, and file watchers re-run it after changes until
 * the process exits. _allowedMods is shared by the download path and the timer-driven sweeps, so
 * both touch it only under _enforceLock.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using MiveFen.Shared;

namespace SeltaVo.Services;

public record LaunchProgress(string Status, double Percent);

public class GameService
{
    private static string ModsDir => Path.Combine(AppConfig.GameDirectory, "mods");
    /// <summary>
    /// Downloads are written here as .part files and moved in only after the hash check, so a
    /// half-written jar never sits in ModsDir where the File.Exists check in SyncModsAsync would
    /// count it as present.
    /// </summary>
    private static string TempDir => Path.Combine(AppConfig.GameDirectory, ".peltaria-tmp");
    /// <summary>
    /// Enforce deletes everything inside these game subfolders (the folders themselves stay), and
    /// StartGuard watches them alongside mods.
    /// </summary>
    private static readonly string[] BlockedFolders =
    [
        "resourcepacks",
        "shaderpacks",
    ];

    private readonly ApiClient _api;

    // API'den alınan manifest'te listede OLMAYAN (ya da farklı hash'li) her
    // mod jar'ı oyun başlamadan önce silinir; listedekilerin hash'i de doğrulanır.
    private readonly Lock _enforceLock = new();
    /// <summary>
    /// Keyed by jar file name, case-insensitive, and replaced as a whole in SyncModsAsync; while it
    /// is still empty, Enforce treats every jar in mods as unlisted.
    /// </summary>
    private Dictionary<string, ModFile> _allowedMods = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The watchers and the timer exist only between StartGuard and StopGuard.
    /// </summary>
    private List<FileSystemWatcher> _watchers = [];
    private Timer? _enforceTimer;

    /// <summary>
    /// One shared client; the base URL can be overridden by the environment variable, and the
    /// relative path in EnsureFabricProfileAsync resolves against it.
    /// </summary>
    private static readonly HttpClient FabricMeta = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("MIVEFEN_FABRIC_META_URL") ?? "https://meta.fabricmc.net/"),
    };

    public GameService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// The order matters: mods are synced before game files are installed, and the guard starts
    /// only after the process is built, just before it is started.
    /// </summary>
    public async Task<Process> LaunchAsync(string username, int ramMb, IProgress<LaunchProgress> progress,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppConfig.GameDirectory);

        progress.Report(new LaunchProgress("Mod listesi alınıyor...", 0));
        var manifest = await _api.GetManifestAsync();

        await SyncModsAsync(manifest, progress, ct);

        progress.Report(new LaunchProgress("Fabric hazırlanıyor...", 0));
        var versionName = await EnsureFabricProfileAsync(manifest, ct);

        var launcher = new MinecraftLauncher(new MinecraftPath(AppConfig.GameDirectory));

        var status = "Oyun dosyaları kontrol ediliyor...";
        // Starting at -1 lets the first byte report through, since any rounded percent differs
        // from it.
        double lastPercent = -1;

        // SyncProgress runs each callback immediately on the reporting thread, so the captured
        // status and lastPercent are updated inline; the file-count callback only changes the text
        // that the next byte report carries.
        await launcher.InstallAsync(versionName, new SyncProgress<InstallerProgressChangedEventArgs>(e =>
        {
            status = $"Oyun dosyaları indiriliyor ({e.ProgressedTasks}/{e.TotalTasks})";
        }), new SyncProgress<ByteProgress>(b =>
        {
            // Rounding to one decimal drops near-duplicate reports: ratios 0.4231 and 0.4234 both
            // give 42.3, so only the first is reported.
            var percent = Math.Round(b.ToRatio() * 100, 1);
            if (percent == lastPercent) return;
            lastPercent = percent;
            progress.Report(new LaunchProgress(status, percent));
        }), ct);

        progress.Report(new LaunchProgress("Oturum doğrulanıyor...", 100));
        // If the ticket request throws, no process is built and no guard is started.
        await _api.CreateLaunchTicketAsync();

        progress.Report(new LaunchProgress("Oyun başlatılıyor...", 100));
        var process = await launcher.BuildProcessAsync(versionName, new MLaunchOption
        {
            Session = MSession.CreateOfflineSession(username),
            MaximumRamMb = ramMb,
            MinimumRamMb = Math.Min(1024, ramMb),
            ServerIp = AppConfig.ServerHost,
            ServerPort = AppConfig.ServerPort,
            GameLauncherName = AppConfig.LauncherName,
            GameLauncherVersion = AppConfig.LauncherVersion,
        }, ct);

        // One sweep right before start; after that, the watchers catch later changes.
        Enforce();
        StartGuard();

        // Exited fires only with EnableRaisingEvents set, and the handler is attached before Start
        // so an early exit still stops the guard.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => StopGuard();

        process.Start();
        return process;
    }

    private async Task SyncModsAsync(ModpackManifest manifest, IProgress<LaunchProgress> progress, CancellationToken ct)
    {
        foreach (var mod in manifest.Mods)
        {
            // A name with any directory part, such as "../x.jar" whose file name is "x.jar", or
            // one not ending in .jar, aborts the sync before any state changes.
            if (Path.GetFileName(mod.FileName) != mod.FileName || !mod.FileName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Geçersiz mod dosya adı: " + mod.FileName);
        }

        // ToDictionary throws on names that repeat ignoring case, and then the old allow-list
        // stays in place.
        using (_enforceLock.EnterScope())
            _allowedMods = manifest.Mods.ToDictionary(m => m.FileName, StringComparer.OrdinalIgnoreCase);

        Directory.CreateDirectory(ModsDir);
        // Pruning first removes jars with a wrong hash, so they then count as missing and are
        // downloaded again.
        Enforce();

        var missing = manifest.Mods
            .Where(m => !File.Exists(Path.Combine(ModsDir, m.FileName)))
            .ToList();
        if (missing.Count == 0)
            return;

        Directory.CreateDirectory(TempDir);
        // Progress is reported before each download from bytes already done: sizes 30 and 70
        // report 0% and then 30%; a zero total reports 0.
        var total = missing.Sum(m => m.Size);
        long done = 0;

        foreach (var mod in missing)
        {
            progress.Report(new LaunchProgress($"Mod indiriliyor: {mod.FileName}",
                total == 0 ? 0 : 100.0 * done / total));

            var temp = Path.Combine(TempDir, mod.FileName + ".part");
            await _api.DownloadAsync(mod.Url, temp, ct);

            // On a mismatch, the launch is aborted, but jars already moved in by earlier
            // iterations stay.
            if (!string.Equals(Sha256(temp), mod.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temp);
                throw new InvalidOperationException($"{mod.FileName} bozuk indi, tekrar dene.");
            }

            File.Move(temp, Path.Combine(ModsDir, mod.FileName), overwrite: true);
            done += mod.Size;
        }
    }

    private static async Task<string> EnsureFabricProfileAsync(ModpackManifest manifest, CancellationToken ct)
    {
        var name = $"fabric-loader-{manifest.FabricLoaderVersion}-{manifest.GameVersion}";
        var dir = Path.Combine(AppConfig.GameDirectory, "versions", name);
        var jsonPath = Path.Combine(dir, name + ".json");

        // An existing profile JSON is reused as is, without re-fetching or checking its content.
        if (File.Exists(jsonPath))
            return name;

        var json = await FabricMeta.GetStringAsync(
            $"v2/versions/loader/{Uri.EscapeDataString(manifest.GameVersion)}/{Uri.EscapeDataString(manifest.FabricLoaderVersion)}/profile/json", ct);
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(jsonPath, json, ct);
        return name;
    }

    /// <summary>
    /// mods klasöründe API listesinde olmayan ya da hash'i tutmayan her jar'ı
    /// siler; engellenen klasörlerin içini boşaltır.
    /// </summary>
    private void Enforce()
    {
        // The lock keeps a timer-driven sweep and the allow-list swap in SyncModsAsync from
        // interleaving.
        using (_enforceLock.EnterScope())
        {
            if (Directory.Exists(ModsDir))
            {
                // Alt dizinleri mod gibi kabul etmiyoruz, tamamen silinir.
                foreach (var dir in Directory.GetDirectories(ModsDir))
                    TryDelete(dir);

                foreach (var file in Directory.GetFiles(ModsDir))
                {
                    var name = Path.GetFileName(file);
                    // A file that cannot be read gets a null hash, which never matches a listed
                    // hash, so deletion is attempted; if that also fails, a later sweep retries.
                    if (!_allowedMods.TryGetValue(name, out var expected) ||
                        !string.Equals(TrySha256(file), expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(file);
                    }
                }
            }

            foreach (var blocked in BlockedFolders)
            {
                var blockedDir = Path.Combine(AppConfig.GameDirectory, blocked);
                if (!Directory.Exists(blockedDir))
                    continue;

                foreach (var entry in Directory.EnumerateFileSystemEntries(blockedDir))
                    TryDelete(entry);
            }
        }
    }

    private void StartGuard()
    {
        // Stopping first means a second launch replaces the earlier watchers and timer instead of
        // adding to them.
        StopGuard();

        // Periyodik tarama değil, debounce: son değişiklikten 500 ms sonra Enforce çalışır.
        _enforceTimer = new Timer(_ => Enforce());

        foreach (var folder in BlockedFolders.Append("mods"))
        {
            var dir = Path.Combine(AppConfig.GameDirectory, folder);
            Directory.CreateDirectory(dir);

            var watcher = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = true,
                EnableRaisingEvents = true,
            };
            // Each event pushes the single fire 500 ms ahead with no period, so a burst of changes
            // yields one Enforce 500 ms after the last event; deletions are not subscribed.
            FileSystemEventHandler onChange = (_, _) => _enforceTimer?.Change(500, Timeout.Infinite);
            watcher.Created += onChange;
            watcher.Changed += onChange;
            // Renamed uses a different delegate type, so it is wrapped to reuse the same handler.
            watcher.Renamed += (s, e) => onChange(s, e);
            _watchers.Add(watcher);
        }
    }

    private void StopGuard()
    {
        foreach (var watcher in _watchers)
            watcher.Dispose();
        _watchers = [];

        _enforceTimer?.Dispose();
        _enforceTimer = null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else
                File.Delete(path);
        }
        catch (IOException) { /* oyun zaten jari tutuyorsa sonraki tur denenir */ }
        catch (UnauthorizedAccessException) { }
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex; every comparison against manifest hashes ignores case anyway.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static string? TrySha256(string path)
    {
        try { return Sha256(path); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, it does not post reports to a captured synchronization context; it
    /// calls the action at once.
    /// </summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _action;

        public SyncProgress(Action<T> action) => _action = action;

        public void Report(T value) => _action(value);
    }
}
