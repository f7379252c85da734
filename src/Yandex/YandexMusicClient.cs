/*
 * Wraps HTTP calls to the Yandex Music API and the Yandex OAuth server behind typed methods. Every
 * call goes through SendAsync, which adds the token and Accept-Language and turns network failures
 * and timeouts into null. GetResultAsync then keeps only successful replies, and ReadAsync unwraps
 * the "result" envelope, with unreadable JSON also becoming null. Base URLs and OAuth client
 * credentials come from environment variables, read again on each call, with built-in fallbacks.
 * The token and language come from the live plugin configuration on every request, so a changed
 * setting applies to the next call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MediaBrowser.Common.Net;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.YandexMusic.Yandex;

/// <summary>
/// Talks to the Yandex Music API and its OAuth server. Lookups answer null (searches an empty
/// list) when the service has nothing or can't be reached; cancellation still propagates.
/// </summary>
public class YandexMusicClient
{
    /// <summary>
    /// Web defaults: names match case-insensitively, camelCase, and numbers may arrive as strings.
    /// </summary>
    private static readonly JsonSerializerOptions ApiJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The same defaults with snake_case names, so expires_in fills ExpiresIn.
    /// </summary>
    private static readonly JsonSerializerOptions OAuthJson = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<YandexMusicClient> _logger;

    public YandexMusicClient(IHttpClientFactory httpClientFactory, ILogger<YandexMusicClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>Whether the live plugin configuration holds a token.</summary>
    public static bool HasToken => !string.IsNullOrWhiteSpace(Plugin.Instance?.Configuration.Token);

    /// <summary>
    /// A trailing slash is trimmed so that paths like "/search" join cleanly and the token check in
    /// SendAsync compares against the same prefix.
    /// </summary>
    private static string ApiUrl => Setting("YANDEX_MUSIC_API_URL", "https://api.music.yandex.net").TrimEnd('/');

    private static string OAuthUrl => Setting("YANDEX_OAUTH_URL", "https://oauth.yandex.ru").TrimEnd('/');

    /// <summary>
    /// Puts "{size}x{size}" in place of the "%%" of a cover URI and prefixes https:// unless the
    /// URI has a scheme; null without a URI.
    /// </summary>
    public static string? BuildCoverUrl(string? uri, int size)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }

        var url = uri.Replace("%%", $"{size}x{size}", StringComparison.Ordinal);
        return url.Contains("://", StringComparison.Ordinal) ? url : "https://" + url;
    }

    public async Task<DeviceCodeResponse?> RequestDeviceCodeAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, OAuthUrl + "/device/code", Form(("client_id", Setting("YANDEX_OAUTH_CLIENT_ID", string.Empty))), cancellationToken).ConfigureAwait(false);
        // Any non-success status or transport failure gives null, so a caller cannot tell an OAuth
        // refusal from an outage here.
        return response is { IsSuccessStatusCode: true } ? await ReadAsync<DeviceCodeResponse>(response, OAuthJson, cancellationToken).ConfigureAwait(false) : null;
    }

    /// <summary>
    /// Null while the user has not confirmed the code, or when the request fails; any other reply
    /// (a token or a refusal) is handed on.
    /// </summary>
    public async Task<TokenResponse?> PollDeviceTokenAsync(string deviceCode, CancellationToken cancellationToken)
    {
        var form = Form(
            ("grant_type", "device_code"),
            ("code", deviceCode),
            ("client_id", Setting("YANDEX_OAUTH_CLIENT_ID", string.Empty)),
            ("client_secret", Setting("YANDEX_OAUTH_CLIENT_SECRET", string.Empty)));
        using var response = await SendAsync(HttpMethod.Post, OAuthUrl + "/token", form, cancellationToken).ConfigureAwait(false);
        // Unlike the device-code request, non-success replies are parsed too, because the OAuth
        // device flow reports pending, refused and expired grants as error bodies; only a missing
        // response gives null before parsing.
        var reply = response is null ? null : await ReadAsync<TokenResponse>(response, OAuthJson, cancellationToken).ConfigureAwait(false);
        // authorization_pending means the caller should keep polling, so it maps to null like a
        // failure; other errors, such as access_denied or expired_token, are returned so the
        // caller can stop.
        return reply?.Error == "authorization_pending" ? null : reply;
    }

    /// <summary>True when the service answers at all, whatever the status code.</summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken)
    {
        // Any response counts as reachable, including a 401 or a 500.
        using var response = await SendAsync(HttpMethod.Get, ApiUrl + "/account/status", null, cancellationToken).ConfigureAwait(false);
        return response is not null;
    }

    public async Task<List<TrackDto>> SearchTracksAsync(string query, CancellationToken cancellationToken)
        => (await SearchAsync(query, "track", cancellationToken).ConfigureAwait(false))?.Tracks?.Results ?? new List<TrackDto>();

    public async Task<List<AlbumDto>> SearchAlbumsAsync(string query, CancellationToken cancellationToken)
        => (await SearchAsync(query, "album", cancellationToken).ConfigureAwait(false))?.Albums?.Results ?? new List<AlbumDto>();

    public async Task<List<ArtistDto>> SearchArtistsAsync(string query, CancellationToken cancellationToken)
        => (await SearchAsync(query, "artist", cancellationToken).ConfigureAwait(false))?.Artists?.Results ?? new List<ArtistDto>();

    public async Task<TrackDto?> GetTrackAsync(long trackId, CancellationToken cancellationToken)
        => (await GetResultAsync<List<TrackDto>>($"/tracks/{trackId}", cancellationToken).ConfigureAwait(false))?.FirstOrDefault();

    public Task<AlbumDto?> GetAlbumAsync(long albumId, CancellationToken cancellationToken)
        => GetResultAsync<AlbumDto>($"/albums/{albumId}", cancellationToken);

    public Task<AlbumDto?> GetAlbumWithTracksAsync(long albumId, CancellationToken cancellationToken)
        => GetResultAsync<AlbumDto>($"/albums/{albumId}/with-tracks", cancellationToken);

    public async Task<ArtistDto?> GetArtistAsync(long artistId, CancellationToken cancellationToken)
        => (await GetArtistInfoAsync(artistId, cancellationToken).ConfigureAwait(false))?.Artist;

    public Task<ArtistInfoDto?> GetArtistInfoAsync(long artistId, CancellationToken cancellationToken)
        => GetResultAsync<ArtistInfoDto>($"/artists/{artistId}/brief-info", cancellationToken);

    /// <summary>The track's credits from its supplement.</summary>
    public async Task<List<CreditDto>?> GetTrackSupplementsAsync(long trackId, CancellationToken cancellationToken)
        => (await GetResultAsync<SupplementDto>($"/tracks/{trackId}/supplement", cancellationToken).ConfigureAwait(false))?.Credits;

    public async Task<string?> GetSupplementLyricsAsync(long trackId, CancellationToken cancellationToken)
        => (await GetResultAsync<SupplementDto>($"/tracks/{trackId}/supplement", cancellationToken).ConfigureAwait(false))?.Lyrics?.FullLyrics;

    /// <summary>The lyrics text in the format "LRC" or "TEXT", fetched from the address the API gives.</summary>
    public async Task<string?> GetLyricsTextAsync(long trackId, string format, CancellationToken cancellationToken)
    {
        // Two steps: the API first answers with a download address, and the text is then fetched
        // from it. The token goes along only if that address lies under ApiUrl.
        var download = await GetResultAsync<LyricsDownloadDto>($"/tracks/{trackId}/lyrics?format={format}", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(download?.DownloadUrl))
        {
            return null;
        }

        var bytes = await GetBytesAsync(download.DownloadUrl, cancellationToken).ConfigureAwait(false);
        // The bytes are decoded as UTF-8, whatever charset the reply declares.
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    public Task<byte[]?> GetImageBytesAsync(string url, CancellationToken cancellationToken)
        => GetBytesAsync(url, cancellationToken);

    private async Task<byte[]?> GetBytesAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, url, null, cancellationToken).ConfigureAwait(false);
        // A non-success status gives null rather than the bytes of an error body.
        return response is { IsSuccessStatusCode: true } ? await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false) : null;
    }

    private static string Setting(string name, string fallback)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        => new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    private Task<SearchResultDto?> SearchAsync(string query, string type, CancellationToken cancellationToken)
        => GetResultAsync<SearchResultDto>($"/search?text={Uri.EscapeDataString(query)}&type={type}&page=0", cancellationToken);

    private async Task<T?> GetResultAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        using var response = await SendAsync(HttpMethod.Get, ApiUrl + path, null, cancellationToken).ConfigureAwait(false);
        // Only a 2xx reply is parsed, and the envelope's Result is returned: {"result":{...}}
        // yields the inner object, while a 404 error body yields null without being read.
        return response is { IsSuccessStatusCode: true }
            ? (await ReadAsync<ResultEnvelope<T>>(response, ApiJson, cancellationToken).ConfigureAwait(false))?.Result
            : null;
    }

    private async Task<T?> ReadAsync<T>(HttpResponseMessage response, JsonSerializerOptions options, CancellationToken cancellationToken)
        where T : class
    {
        // Only JsonException is caught; cancellation and I/O errors while the body is read
        // propagate to the caller.
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            _logger.LogWarning(exception, "Unreadable reply from {Url}", response.RequestMessage?.RequestUri);
            return null;
        }
    }

    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string url, HttpContent? content, CancellationToken cancellationToken)
    {
        // Disposing the request after the send also disposes its content; the response belongs to
        // the caller, who disposes it through using.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        var config = Plugin.Instance?.Configuration;
        // The token goes only to the API, never to OAuth, cover or lyrics hosts.
        if (!string.IsNullOrWhiteSpace(config?.Token) && url.StartsWith(ApiUrl + "/", StringComparison.Ordinal))
        {
            // Reached only for URLs that start with ApiUrl plus "/", so a host name that merely
            // extends the API host gets no token.
            request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", config.Token);
        }

        // Without a loaded plugin the language is ru; TryParseAdd skips, without throwing, a value
        // that is not a valid language header.
        request.Headers.AcceptLanguage.TryParseAdd(config?.Language ?? "ru");
        try
        {
            return await _httpClientFactory.CreateClient(NamedClient.Default).SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // HttpClient reports its own timeout as TaskCanceledException while the caller's token
            // is not cancelled. That case is logged and becomes null, while a cancellation by the
            // caller propagates.
            _logger.LogWarning(exception, "Yandex Music request to {Url} failed", url);
            return null;
        }
    }
}
