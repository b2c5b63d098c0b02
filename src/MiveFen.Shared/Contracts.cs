/*
 * Plain positional records that only carry data: sign-in, session, modpack manifest, launch
 * ticket, errors, and the admin views and commands. Nothing here validates its input. Nullable
 * annotations are not checked at runtime, so a string typed as non-nullable can still arrive as
 * null from a body.
 */
using System;
using System.Collections.Generic;

namespace MiveFen.Shared;

// Launcher ile backend arasında JSON (web casing) olarak gidip gelen gövdeler.

public record UserInfo(string Username, bool IsAdmin);

public record AuthResponse(string Token, UserInfo User);

public record LoginRequest(string Username, string Password, string Hwid);

public record ModpackManifest(string GameVersion, string FabricLoaderVersion, List<ModFile> Mods);

public record ModFile(string FileName, string Url, string Sha256, long Size);

public record LaunchTicketResponse(string Ticket);

public record AdminStats(int TotalUsers, int BannedUsers, int HwidBans, int ActiveSessions);

public record AdminUserSummary(int Id, string Username, DateTime CreatedAt, bool IsAdmin, bool IsBanned);

/// <summary>
/// BanReason, LastLoginAt and LastIp are nullable, so an account that was never banned or never
/// logged in can leave them empty.
/// </summary>
public record AdminUserDetail(int Id, string Username, string Email, bool EmailVerified, bool IsAdmin, bool IsBanned,
    string? BanReason, DateTime CreatedAt, DateTime? LastLoginAt, string? LastIp, List<AdminHwidInfo> Hwids);

/// <summary>Bir hesabın kullandığı cihaz; Accounts o cihazda görülen diğer hesaplar.</summary>
public record AdminHwidInfo(string Hwid, bool IsBanned, List<string> Accounts);

public record HwidBanInfo(int Id, string Hwid, string Reason, string BannedBy, DateTime CreatedAt, List<string> LinkedAccounts);

public record BanRequest(string Reason);

public record SetAdminRequest(bool IsAdmin);

public record HwidBanRequest(string Hwid, string Reason);

public record ErrorResponse(string Error);
