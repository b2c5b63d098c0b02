/*
 * Wraps the launcher's REST API behind typed methods that share one authenticated HttpClient. Each
 * endpoint method funnels into SendAsync, and from there into SendRawAsync, which serializes the
 * body with web JSON defaults and returns only successful responses. Any failure becomes an
 * ApiException: network errors and timeouts carry no status, while HTTP errors carry their status
 * code and the server's message when one can be read. Setting Token changes the Authorization
 * header for every later call. DownloadAsync is separate: it streams files to disk and attaches
 * the launcher headers only for the API's own host.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MiveFen.Shared;

namespace SeltaVo.Services;

/// <summary>
/// Status stays null when the server could not be reached at all, so IsSessionExpired is false for
/// connection failures.
/// </summary>
public class ApiException(string message, HttpStatusCode? status = null) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;

    /// <summary>401/403: giriş yapılmamış veya süresi dolmuş oturum.</summary>
    public bool IsSessionExpired => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

public class ApiClient
{
    /// <summary>
    /// Each ApiClient owns this client, so the HWID, user agent and token headers set on it apply
    /// to all requests from this instance.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(AppConfig.ApiBaseUrl),
        Timeout = TimeSpan.FromSeconds(30),
    };

    public ApiClient()
    {
        _http.DefaultRequestHeaders.Add("X-Hwid", HwidService.Hwid);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"{AppConfig.LauncherName}/{AppConfig.LauncherVersion}");
    }

    public string? Token
    {
        // Returns only the bearer value, not the scheme, and returns null while no Authorization
        // header is set.
        get => _http.DefaultRequestHeaders.Authorization?.Parameter;
        // Assigning null removes the header entirely, so the calls that follow go out
        // unauthenticated.
        set => _http.DefaultRequestHeaders.Authorization =
            value is null ? null : new AuthenticationHeaderValue("Bearer", value);
    }

    public Uri? BaseAddress => _http.BaseAddress;

    // Auth -------------------------------------------------------------

    public Task<AuthResponse?> LoginAsync(string username, string password)
        => SendAsync<AuthResponse>(HttpMethod.Post, "api/auth/login",
            new LoginRequest(username, password, HwidService.Hwid));

    /// <summary>Kayıtlı bir token ile otomatik girişte kullanıcıyı doğrular.</summary>
    public Task<UserInfo?> CheckSessionAsync()
        => SendAsync<UserInfo>(HttpMethod.Post, "api/auth/session");

    public Task LogoutAsync() => SendAsync(HttpMethod.Post, "api/auth/logout");

    // Oyun -------------------------------------------------------------

    public Task<ModpackManifest?> GetManifestAsync()
        => SendAsync<ModpackManifest>(HttpMethod.Get, "api/game/manifest");

    public Task<LaunchTicketResponse?> CreateLaunchTicketAsync()
        => SendAsync<LaunchTicketResponse>(HttpMethod.Post, "api/game/launch-ticket");

    // Başka sunuculardan indirirken oturum token'ı ve HWID başlığı gönderilmez.
    private static readonly HttpClient PlainHttp = new();

    /// <summary>Büyük dosyaları (ör. mod jar'ları) diske akıtarak indirir.</summary>
    public async Task DownloadAsync(string url, string destination, CancellationToken ct = default)
    {
        // A relative url is resolved under the API base, while an absolute url replaces the base
        // entirely.
        var uri = new Uri(_http.BaseAddress!, url);
        // SchemeAndServer includes the port, so the same host on another port or over another
        // scheme also falls back to the plain client.
        var http = Uri.Compare(uri, _http.BaseAddress, UriComponents.SchemeAndServer, UriFormat.UriEscaped,
            StringComparison.OrdinalIgnoreCase) == 0 ? _http : PlainHttp;
        // ResponseHeadersRead lets large bodies stream instead of being buffered in memory;
        // failures here surface as HttpRequestException rather than ApiException.
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // File.Create overwrites any existing file at destination.
        await using var file = File.Create(destination);
        await response.Content.CopyToAsync(file, ct);
    }

    // Yönetim ----------------------------------------------------------

    public Task<AdminStats?> GetStatsAsync()
        => SendAsync<AdminStats>(HttpMethod.Get, "api/admin/stats");

    /// <summary>
    /// A null search is sent as an empty query value.
    /// </summary>
    public Task<List<AdminUserSummary>?> GetUsersAsync(string search)
        => SendAsync<List<AdminUserSummary>>(HttpMethod.Get,
            "api/admin/users?search=" + Uri.EscapeDataString(search ?? ""));

    public Task<AdminUserDetail?> GetUserAsync(int id)
        => SendAsync<AdminUserDetail>(HttpMethod.Get, $"api/admin/users/{id}");

    public Task BanUserAsync(int id, string reason)
        => SendAsync(HttpMethod.Post, $"api/admin/users/{id}/ban", new BanRequest(reason));

    public Task UnbanUserAsync(int id)
        => SendAsync(HttpMethod.Post, $"api/admin/users/{id}/unban");

    public Task HwidBanUserAsync(int id, string reason)
        => SendAsync(HttpMethod.Post, $"api/admin/users/{id}/hwid-ban", new BanRequest(reason));

    public Task SetAdminAsync(int id, bool isAdmin)
        => SendAsync(HttpMethod.Post, $"api/admin/users/{id}/admin", new SetAdminRequest(isAdmin));

    public Task DeleteUserAsync(int id)
        => SendAsync(HttpMethod.Delete, $"api/admin/users/{id}");

    public Task<List<HwidBanInfo>?> GetHwidBansAsync()
        => SendAsync<List<HwidBanInfo>>(HttpMethod.Get, "api/admin/hwid-bans");

    public Task AddHwidBanAsync(string hwid, string reason)
        => SendAsync(HttpMethod.Post, "api/admin/hwid-bans",
            new HwidBanRequest(hwid, reason));

    public Task RemoveHwidBanAsync(int id)
        => SendAsync(HttpMethod.Delete, $"api/admin/hwid-bans/{id}");

    // Yardımcılar ------------------------------------------------------

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private async Task<T?> SendAsync<T>(HttpMethod method, string url, object? body = null)
    {
        using var response = await SendRawAsync(method, url, body);
        // The response is disposed only after the body has been read.
        return await response.Content.ReadFromJsonAsync<T>(Json);
    }

    private async Task SendAsync(HttpMethod method, string url, object? body = null)
    {
        // Used for endpoints whose body is ignored; the response is disposed unread.
        using var _ = await SendRawAsync(method, url, body);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string url, object? body)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);

        HttpResponseMessage response;
        try
        {
            // Uses the instance client, so every API call carries the current token and HWID
            // headers.
            response = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ApiException("Launcher sunucusuna bağlanılamadı. İnternet bağlantını kontrol et.");
        }

        // The caller owns and disposes a successful response; error responses are disposed here.
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            // Rate limiting is handled before the body is parsed, so its fixed message wins over
            // anything the server sent.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new ApiException("Çok fazla deneme yaptın, bir dakika bekle.",
                    response.StatusCode);

            string? message;
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json);
                message = error?.Error;
            }
            catch (JsonException)
            {
                message = null;
            }
            // When the error body has no usable text, a 500 response, for example, yields "Sunucu
            // hatası (500)."
            throw new ApiException(message is { Length: > 0 } ? message
                : $"Sunucu hatası ({(int)response.StatusCode}).", response.StatusCode);
        }
    }
}
