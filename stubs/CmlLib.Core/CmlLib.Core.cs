// Stand-in for the CmlLib.Core library (not served by NuGet) and for the Minecraft client,
// a host program that is not rebuilt here. It holds only the members GameService calls:
// "installing" checks that the version's profile is in the game folder, and the built
// process runs StandInGame.java (a stand-in game) with java and the launch options.
using System.Diagnostics;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    public class MinecraftPath(string basePath)
    {
        public string BasePath { get; } = basePath;
    }

    public readonly record struct ByteProgress(long TotalBytes, long ProgressedBytes)
    {
        public double ToRatio() => TotalBytes == 0 ? 0 : (double)ProgressedBytes / TotalBytes;
    }

    public class MinecraftLauncher(MinecraftPath path)
    {
        public async Task InstallAsync(string version, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
            IProgress<ByteProgress>? byteProgress, CancellationToken cancellationToken = default)
        {
            // CmlLib's InstallAsync downloads what the version needs. Here nothing is fetched: a
            // missing profile throws KeyNotFoundException, and progress jumps from 0 of 1 to 1 of
            // 1 tasks and from 0 to all bytes of the profile.
            var profile = Path.Combine(path.BasePath, "versions", version, version + ".json");
            if (!File.Exists(profile))
                throw new KeyNotFoundException("Unknown version: " + version);

            var size = new FileInfo(profile).Length;
            fileProgress?.Report(new InstallerProgressChangedEventArgs(0, 1));
            byteProgress?.Report(new ByteProgress(size, 0));
            await File.ReadAllBytesAsync(profile, cancellationToken);
            fileProgress?.Report(new InstallerProgressChangedEventArgs(1, 1));
            byteProgress?.Report(new ByteProgress(size, size));
        }

        public Task<Process> BuildProcessAsync(string version, MLaunchOption option, CancellationToken cancellationToken = default)
        {
            var start = new ProcessStartInfo("java") { WorkingDirectory = path.BasePath };
            foreach (var arg in new[]
                     {
                         $"-Xmx{option.MaximumRamMb}M", $"-Xms{option.MinimumRamMb}M",
                         Path.Combine(AppContext.BaseDirectory, "StandInGame.java"),
                         "--username", option.Session?.Username ?? "", "--version", version,
                         "--gameDir", path.BasePath, "--server", option.ServerIp ?? "",
                         "--port", option.ServerPort.ToString(),
                         "--launcher", option.GameLauncherName ?? "", "--launcherVersion", option.GameLauncherVersion ?? "",
                     })
                start.ArgumentList.Add(arg);
            return Task.FromResult(new Process { StartInfo = start });
        }
    }
}

namespace CmlLib.Core.Installers
{
    public class InstallerProgressChangedEventArgs(int progressedTasks, int totalTasks) : EventArgs
    {
        public int ProgressedTasks { get; } = progressedTasks;
        public int TotalTasks { get; } = totalTasks;
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string? Username { get; init; }

        public static MSession CreateOfflineSession(string username) => new() { Username = username };
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public class MLaunchOption
    {
        public CmlLib.Core.Auth.MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
        public int MinimumRamMb { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
        public string? GameLauncherName { get; set; }
        public string? GameLauncherVersion { get; set; }
    }
}
