// Stand-in for the services MiveFen talks to and that can't be had here: the launcher's backend
// (sign-in, modpack and admin API), the Fabric meta service and the game server's status port
// (Minecraft server-list ping). Bound to 127.0.0.1, state in memory, accounts given at start:
//   --user NAME:PASSWORD  --admin NAME:PASSWORD  --mods DIR  --game-version V  --loader-version V
//   --motd TEXT  --max-players N  --port N (API, default 5080)  --status-port N (default 19101)
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MiveFen.Shared;

namespace MiveFen.StandIn;

public class Account
{
    public int Id;
    public string Username = "", Password = "";
    public bool IsAdmin, IsBanned;
    public string? BanReason, LastIp;
    public DateTime CreatedAt = DateTime.UtcNow;
    public DateTime? LastLoginAt;
    public HashSet<string> Hwids = [];
    public string Email => Username.ToLowerInvariant() + "@example.com";
}

public record HwidBan(int Id, string Hwid, string Reason, string BannedBy, DateTime CreatedAt);

public class State
{
    public List<Account> Accounts = [];
    public Dictionary<string, int> Sessions = [];                 // token -> account id
    public Dictionary<int, DateTime> Tickets = [];                // account id -> launch ticket valid until
    public List<HwidBan> HwidBans = [];
    public Dictionary<string, List<DateTime>> FailedLogins = [];  // address -> failed attempts
    public string ModsDir = "mods", GameVersion = "1.21.1", LoaderVersion = "0.16.10", Motd = "Peltaria SMP";
    public int MaxPlayers = 50, Port = 5080, StatusPort = 19101, NextId = 1;

    public Account? Find(int id) => Accounts.Find(a => a.Id == id);
}

public static class StandInServer
{
    private const string SessionEnded = "Oturumun sona erdi, tekrar giriş yap.";

    public static void Main(string[] args)
    {
        var app = Build(args);
        var state = app.Services.GetRequiredService<State>();
        Console.WriteLine($"MiveFen backend stand-in: http://127.0.0.1:{state.Port}/, status port {state.StatusPort}, " +
                          $"mods from {Path.GetFullPath(state.ModsDir)}");
        app.Run();
    }

    public static WebApplication Build(string[] args)
    {
        var s = new State();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var value = args[i + 1];
            switch (args[i])
            {
                case "--user" or "--admin":
                    var login = value.Split(':', 2);
                    s.Accounts.Add(new Account { Id = s.NextId++, Username = login[0], Password = login[^1], IsAdmin = args[i] == "--admin" });
                    break;
                case "--mods": s.ModsDir = value; break;
                case "--game-version": s.GameVersion = value; break;
                case "--loader-version": s.LoaderVersion = value; break;
                case "--motd": s.Motd = value; break;
                case "--max-players": s.MaxPlayers = int.Parse(value); break;
                case "--port": s.Port = int.Parse(value); break;
                case "--status-port": s.StatusPort = int.Parse(value); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{s.Port}");
        builder.Services.AddSingleton(s);
        var app = builder.Build();
        var status = new TcpListener(IPAddress.Loopback, s.StatusPort);
        status.Start();
        _ = Task.Run(() => ServeStatusAsync(status, s, app.Lifetime.ApplicationStopping));

        // Auth ---------------------------------------------------------------
        app.MapPost("/api/auth/login", (LoginRequest req, HttpContext http) =>
        {
            lock (s)
            {
                var now = DateTime.UtcNow;
                var ip = http.Connection.RemoteIpAddress?.ToString() ?? "";
                var failed = s.FailedLogins.TryGetValue(ip, out var list) ? list : s.FailedLogins[ip] = [];
                failed.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
                if (failed.Count >= 5)
                    return Error(429, "Çok fazla hatalı deneme, bir dakika bekle.");

                var account = s.Accounts.Find(a => string.Equals(a.Username, req.Username, StringComparison.OrdinalIgnoreCase)
                                                   && a.Password == req.Password);
                if (account is null)
                {
                    failed.Add(now);
                    return Error(401, "Kullanıcı adı veya şifre hatalı.");
                }

                var hwid = http.Request.Headers["X-Hwid"].ToString();
                if (BanMessage(s, account, hwid) is { } banned)
                    return Error(403, banned);

                account.Hwids.Add(hwid);
                account.LastLoginAt = now;
                account.LastIp = ip;
                var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                s.Sessions[token] = account.Id;
                return Results.Ok(new AuthResponse(token, new UserInfo(account.Username, account.IsAdmin)));
            }
        });

        app.MapPost("/api/auth/session", (HttpContext http) =>
        {
            lock (s)
            {
                if (Caller(http, s) is not { } account)
                    return Error(401, SessionEnded);
                return BanMessage(s, account, null) is { } banned
                    ? Error(403, banned)
                    : Results.Ok(new UserInfo(account.Username, account.IsAdmin));
            }
        });

        app.MapPost("/api/auth/logout", (HttpContext http) =>
        {
            lock (s) s.Sessions.Remove(Token(http));
            return Results.Ok();
        });

        // Game ---------------------------------------------------------------
        app.MapGet("/api/game/manifest", (HttpContext http) =>
        {
            if (LoggedIn(http, s) is { } denied) return denied;
            var mods = Directory.GetFiles(s.ModsDir, "*.jar").Order().Select(path =>
            {
                using var file = File.OpenRead(path);
                var name = Path.GetFileName(path);
                return new ModFile(name, "api/game/mods/" + Uri.EscapeDataString(name),
                    Convert.ToHexStringLower(SHA256.HashData(file)), file.Length);
            });
            return Results.Ok(new ModpackManifest(s.GameVersion, s.LoaderVersion, mods.ToList()));
        });

        app.MapGet("/api/game/mods/{name}", (string name, HttpContext http) =>
        {
            if (LoggedIn(http, s) is { } denied) return denied;
            var path = Path.Combine(s.ModsDir, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(Path.GetFullPath(path), "application/java-archive")
                : Error(404, "Mod bulunamadı.");
        });

        app.MapPost("/api/game/launch-ticket", (HttpContext http) =>
        {
            lock (s)
            {
                if (Caller(http, s) is not { } account)
                    return Error(401, SessionEnded);
                if (BanMessage(s, account, http.Request.Headers["X-Hwid"].ToString()) is { } banned)
                    return Error(403, banned);
                s.Tickets[account.Id] = DateTime.UtcNow.AddMinutes(10);
                return Results.Ok(new LaunchTicketResponse(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))));
            }
        });

        // Fabric meta ----------------------------------------------------------
        app.MapGet("/fabric/v2/versions/loader/{game}/{loader}/profile/json", (string game, string loader) =>
            Results.Json(new
            {
                id = $"fabric-loader-{loader}-{game}",
                inheritsFrom = game,
                type = "release",
                mainClass = "net.fabricmc.loader.impl.launch.knot.KnotClient",
                libraries = Array.Empty<object>(),
            }));

        // Admin ----------------------------------------------------------------
        var admin = app.MapGroup("/api/admin").AddEndpointFilter(async (ctx, next) =>
        {
            Account? caller;
            lock (s) caller = Caller(ctx.HttpContext, s);
            if (caller is null) return Error(401, SessionEnded);
            if (!caller.IsAdmin) return Error(403, "Bu işlem için yetkin yok.");
            return await next(ctx);
        });

        admin.MapGet("/stats", () =>
        {
            lock (s)
                return new AdminStats(s.Accounts.Count, s.Accounts.Count(a => a.IsBanned), s.HwidBans.Count, s.Sessions.Count);
        });

        admin.MapGet("/users", (string? search) =>
        {
            lock (s)
            {
                bool Has(string text) => text.Contains(search ?? "", StringComparison.OrdinalIgnoreCase);
                return s.Accounts.Where(a => Has(a.Username) || Has(a.Email) || a.Hwids.Any(Has))
                    .Select(a => new AdminUserSummary(a.Id, a.Username, a.CreatedAt, a.IsAdmin, a.IsBanned)).ToList();
            }
        });

        admin.MapGet("/users/{id:int}", (int id) =>
        {
            lock (s)
            {
                if (s.Find(id) is not { } a) return Error(404, "Kullanıcı bulunamadı.");
                var devices = a.Hwids.Select(h => new AdminHwidInfo(h, s.HwidBans.Any(b => b.Hwid == h),
                    s.Accounts.Where(o => o != a && o.Hwids.Contains(h)).Select(o => o.Username).ToList()));
                return Results.Ok(new AdminUserDetail(a.Id, a.Username, a.Email, true, a.IsAdmin, a.IsBanned, a.BanReason,
                    a.CreatedAt, a.LastLoginAt, a.LastIp, devices.ToList()));
            }
        });

        admin.MapPost("/users/{id:int}/ban", (int id, BanRequest req) => OnUser(s, id, a => (a.IsBanned, a.BanReason) = (true, req.Reason)));
        admin.MapPost("/users/{id:int}/unban", (int id) => OnUser(s, id, a => a.IsBanned = false));
        admin.MapPost("/users/{id:int}/admin", (int id, SetAdminRequest req) => OnUser(s, id, a => a.IsAdmin = req.IsAdmin));
        admin.MapPost("/users/{id:int}/hwid-ban", (int id, BanRequest req, HttpContext http) => OnUser(s, id, a =>
        {
            (a.IsBanned, a.BanReason) = (true, req.Reason);
            var bannedBy = Caller(http, s)!.Username;
            foreach (var hwid in a.Hwids.Where(h => s.HwidBans.All(b => b.Hwid != h)))
                s.HwidBans.Add(new HwidBan(s.NextId++, hwid, req.Reason, bannedBy, DateTime.UtcNow));
        }));
        admin.MapDelete("/users/{id:int}", (int id) => OnUser(s, id, a =>
        {
            s.Accounts.Remove(a);
            s.Tickets.Remove(a.Id);
            foreach (var token in s.Sessions.Where(p => p.Value == a.Id).Select(p => p.Key).ToList())
                s.Sessions.Remove(token);
        }));

        admin.MapGet("/hwid-bans", () =>
        {
            lock (s)
                return s.HwidBans.Select(b => new HwidBanInfo(b.Id, b.Hwid, b.Reason, b.BannedBy, b.CreatedAt,
                    s.Accounts.Where(a => a.Hwids.Contains(b.Hwid)).Select(a => a.Username).ToList())).ToList();
        });

        admin.MapPost("/hwid-bans", (HwidBanRequest req, HttpContext http) =>
        {
            lock (s)
            {
                var hwid = req.Hwid.Trim().ToLowerInvariant();
                if (!Regex.IsMatch(hwid, "^[0-9a-f]{64}$"))
                    return Error(400, "HWID 64 karakterlik bir hex dizisi olmalı.");
                if (s.HwidBans.Any(b => b.Hwid == hwid))
                    return Error(409, "Bu HWID zaten banlı.");
                s.HwidBans.Add(new HwidBan(s.NextId++, hwid, req.Reason, Caller(http, s)!.Username, DateTime.UtcNow));
                return Results.Ok();
            }
        });

        admin.MapDelete("/hwid-bans/{id:int}", (int id) =>
        {
            lock (s)
                return s.HwidBans.RemoveAll(b => b.Id == id) > 0 ? Results.Ok() : Error(404, "HWID banı bulunamadı.");
        });

        return app;
    }

    private static IResult Error(int status, string message) => Results.Json(new ErrorResponse(message), statusCode: status);

    private static string Token(HttpContext http) =>
        http.Request.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ") ? auth[7..] : "";

    private static Account? Caller(HttpContext http, State s) =>
        s.Sessions.TryGetValue(Token(http), out var id) ? s.Find(id) : null;

    private static IResult? LoggedIn(HttpContext http, State s)
    {
        lock (s) return Caller(http, s) is null ? Error(401, SessionEnded) : null;
    }

    private static string? BanMessage(State s, Account account, string? hwid) =>
        account.IsBanned ? "Hesabın banlandı: " + account.BanReason
        : s.HwidBans.Find(b => b.Hwid == hwid) is { } ban ? "Bu cihaz banlandı: " + ban.Reason
        : null;

    private static IResult OnUser(State s, int id, Action<Account> action)
    {
        lock (s)
        {
            if (s.Find(id) is not { } account) return Error(404, "Kullanıcı bulunamadı.");
            action(account);
            return Results.Ok();
        }
    }

    // Minecraft server-list ping: handshake, status request -> JSON, ping -> pong.
    private static async Task ServeStatusAsync(TcpListener listener, State s, CancellationToken stop)
    {
        stop.Register(listener.Stop);
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop); }
            catch (Exception) { break; }
            _ = Task.Run(async () =>
            {
                using var _ = client;
                var stream = client.GetStream();
                try
                {
                    // The handshake's contents, including the requested next state, are ignored. A
                    // real Minecraft server moves to login on state 2; here every later packet is
                    // handled as ping or status.
                    await ReadPacketAsync(stream);                     // handshake
                    while (await ReadPacketAsync(stream) is { Length: > 0 } packet)
                    {
                        if (packet[0] == 0x01)
                        {
                            await WritePacketAsync(stream, packet);    // pong
                            break;
                        }
                        string json;
                        lock (s)
                        {
                            // Unlike a real server, which counts connected players, this counts
                            // launch tickets still inside their ten-minute window. Expired tickets
                            // stay in the dictionary but are not counted.
                            var online = s.Tickets.Count(t => t.Value > DateTime.UtcNow);
                            json = JsonSerializer.Serialize(new
                            {
                                version = new { name = s.GameVersion, protocol = 767 },
                                players = new { max = s.MaxPlayers, online },
                                description = new { text = s.Motd },
                            });
                        }
                        var text = Encoding.UTF8.GetBytes(json);
                        await WritePacketAsync(stream, [0x00, .. VarInt(text.Length), .. text]);
                    }
                }
                catch (Exception) { /* the client went away */ }
            });
        }
    }

    private static async Task<byte[]> ReadPacketAsync(Stream stream)
    {
        int length = 0, shift = 0;
        var one = new byte[1];
        do
        {
            await stream.ReadExactlyAsync(one);
            length |= (one[0] & 0x7F) << shift;
            shift += 7;
        } while ((one[0] & 0x80) != 0 && shift < 35);
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet);
        return packet;
    }

    private static Task WritePacketAsync(Stream stream, byte[] payload) =>
        stream.WriteAsync((byte[])[.. VarInt(payload.Length), .. payload]).AsTask();

    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        for (var v = (uint)value; ; v >>= 7)
        {
            if (v < 0x80) { bytes.Add((byte)v); return [.. bytes]; }
            bytes.Add((byte)(v | 0x80));
        }
    }
}
