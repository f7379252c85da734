// Stand-in for the Yandex Music API and OAuth servers, which can't be reached from here. It answers
// the protocol the plugin speaks from catalogue.json beside it: search matches
// the query's words against artists and titles, lookups go by id, and the OAuth device flow runs
// for real, with a page of its own (/device) where a person confirms or refuses a user code.
// Start: dotnet run --project stubs/YandexMusicApi -- --urls http://127.0.0.1:5080
// Setting: DeviceCodeLifetime (seconds a device code lives, 300 by default).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var catalogue = JsonSerializer.Deserialize<Catalogue>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var lifetime = app.Configuration.GetValue("DeviceCodeLifetime", 300);
var devices = new ConcurrentDictionary<string, Device>();
var blankImage = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");

string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string Cover(HttpRequest request, string key) => $"{Origin(request)}/covers/{key}/%%";
Artist ArtistById(long id) => catalogue.Artists.First(a => a.Id == id);
Album AlbumById(long id) => catalogue.Albums.First(a => a.Id == id);
string ArtistNames(long[] ids) => string.Join(' ', ids.Select(id => ArtistById(id).Name));

object ArtistJson(HttpRequest request, Artist artist) => new
{
    id = artist.Id,
    name = artist.Name,
    cover = new { uri = Cover(request, artist.Covers[0]) },
    ogImage = Cover(request, $"artist-{artist.Id}-og"),
    genres = artist.Genres,
    description = new { text = artist.Description },
};

// Only the with-tracks lookup fills volumes.
object AlbumJson(HttpRequest request, Album album, bool withTracks = false) => new
{
    id = album.Id,
    title = album.Title,
    year = album.Year,
    genre = album.Genre,
    coverUri = Cover(request, $"album-{album.Id}"),
    artists = album.Artists.Select(id => ArtistJson(request, ArtistById(id))),
    labels = album.Labels.Select(name => new { name }),
    trackCount = album.Volumes.Sum(v => v.Length),
    volumes = withTracks ? album.Volumes.Select(disc => disc.Select(t => TrackJson(request, catalogue.Tracks.First(x => x.Id == t)))) : null,
};

// Track ids go out as strings, as the real service sends them.
object TrackJson(HttpRequest request, Track track) => new
{
    id = track.Id.ToString(CultureInfo.InvariantCulture),
    title = track.Title,
    durationMs = track.DurationMs,
    coverUri = Cover(request, $"album-{track.Albums[0]}"),
    artists = track.Artists.Select(id => ArtistJson(request, ArtistById(id))),
    albums = track.Albums.Select(id => AlbumJson(request, AlbumById(id))),
    lyricsAvailable = track.Lrc is not null || track.Text is not null || track.Supplement is not null,
    lyricsInfo = new { hasAvailableSyncLyrics = track.Lrc is not null, hasAvailableTextLyrics = track.Text is not null },
};

IResult Result(object? result) => result is null
    ? Results.Json(new { error = new { name = "not-found", message = "Resource not found" } }, statusCode: 404)
    : Results.Json(new { result });

// Best first: the more of the query's words an item's artists and title hold, the earlier it comes.
IEnumerable<T> Search<T>(IEnumerable<T> items, string text, Func<T, string> words)
{
    var wanted = Words(text);
    return items
        .Select(item => (item, score: Words(words(item)).Distinct().Count(wanted.Contains)))
        .Where(x => x.score > 0)
        .OrderByDescending(x => x.score)
        .Select(x => x.item);
}

// Results are ranked only by the number of shared words, ties keep catalogue order, and all
// results come in one reply. The page the client sends is ignored, whereas the real search pages
// its results.
app.MapGet("/search", (HttpRequest request, string text, string type) => Result(type switch
{
    "track" => new { tracks = new { results = Search(catalogue.Tracks, text, t => $"{ArtistNames(t.Artists)} {t.Title}").Select(t => TrackJson(request, t)) } },
    "album" => new { albums = new { results = Search(catalogue.Albums, text, a => $"{ArtistNames(a.Artists)} {a.Title}").Select(a => AlbumJson(request, a)) } },
    "artist" => (object)new { artists = new { results = Search(catalogue.Artists, text, a => a.Name).Select(a => ArtistJson(request, a)) } },
    _ => null,
}));

Track? TrackById(long id) => catalogue.Tracks.FirstOrDefault(t => t.Id == id);

app.MapGet("/tracks/{id:long}", (HttpRequest request, long id)
    => Result(TrackById(id) is { } track ? new[] { TrackJson(request, track) } : null));

app.MapGet("/tracks/{id:long}/supplement", (long id) => Result(TrackById(id) is { } track
    ? new { id = track.Id, lyrics = track.Supplement is null ? null : new { fullLyrics = track.Supplement }, credits = track.Credits ?? [] }
    : null));

app.MapGet("/tracks/{id:long}/lyrics", (HttpRequest request, long id, string format) =>
{
    var ext = format.Equals("LRC", StringComparison.OrdinalIgnoreCase) ? "lrc" : "txt";
    var text = ext == "lrc" ? TrackById(id)?.Lrc : TrackById(id)?.Text;
    return Result(text is null ? null : new { downloadUrl = $"{Origin(request)}/lyrics/{id}.{ext}" });
});

app.MapGet("/lyrics/{id:long}.{ext}", (long id, string ext) =>
    (ext == "lrc" ? TrackById(id)?.Lrc : TrackById(id)?.Text) is { } text
        ? Results.Text(text, "text/plain; charset=utf-8")
        : Results.NotFound());

app.MapGet("/albums/{id:long}", (HttpRequest request, long id)
    => Result(catalogue.Albums.FirstOrDefault(a => a.Id == id) is { } album ? AlbumJson(request, album) : null));

app.MapGet("/albums/{id:long}/with-tracks", (HttpRequest request, long id)
    => Result(catalogue.Albums.FirstOrDefault(a => a.Id == id) is { } album ? AlbumJson(request, album, withTracks: true) : null));

app.MapGet("/artists/{id:long}/brief-info", (HttpRequest request, long id)
    => Result(catalogue.Artists.FirstOrDefault(a => a.Id == id) is { } artist
        ? new { artist = ArtistJson(request, artist), allCovers = artist.Covers.Select(c => new { uri = Cover(request, c) }) }
        : null));

app.MapGet("/account/status", () => Result(new { account = new { now = DateTimeOffset.UtcNow } }));

// Every key and size gets the same fixed PNG bytes, whereas the real service returns each cover's
// own image at the requested size.
app.MapGet("/covers/{key}/{size}", () => Results.Bytes(blankImage, "image/png"));

app.MapPost("/device/code", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var device = new Device(
        RandomNumberGenerator.GetHexString(32, lowercase: true),
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
        DateTimeOffset.UtcNow.AddSeconds(lifetime));
    devices[device.DeviceCode] = device;
    app.Logger.LogInformation("Device code issued for client {Client}; user code {UserCode}", form["client_id"].ToString(), device.UserCode);
    return Results.Json(new
    {
        device_code = device.DeviceCode,
        user_code = device.UserCode,
        verification_url = $"{Origin(request)}/device",
        interval = 5,
        expires_in = lifetime,
    });
});

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    IResult Error(string error, string description)
        => Results.Json(new { error, error_description = description }, statusCode: 400);

    // client_id and client_secret are never checked here, whereas the Yandex OAuth server rejects
    // unknown client credentials.
    if (form["grant_type"] != "device_code" || !devices.TryGetValue(form["code"].ToString(), out var device))
    {
        return Error("invalid_grant", "Неизвестный код устройства");
    }

    if (device.ExpiresAt < DateTimeOffset.UtcNow)
    {
        return Error("expired_token", "Код устройства истёк");
    }

    return device.State switch
    {
        "confirmed" => Results.Json(new { access_token = device.Token, token_type = "bearer", expires_in = 31536000 }),
        "refused" => Error("access_denied", "Пользователь отказал в доступе"),
        _ => Error("authorization_pending", "Пользователь ещё не ввёл код"),
    };
});

const string DevicePage = """
    <!DOCTYPE html>
    <html lang="ru"><head><meta charset="utf-8"><title>Подтверждение устройства</title></head>
    <body>
    <h1>Подтверждение устройства</h1>
    <p>{0}</p>
    <form method="post" action="/device">
    <label>Код с экрана устройства: <input name="user_code" autocomplete="off" autofocus></label>
    <button name="decision" value="confirm">Разрешить</button>
    <button name="decision" value="refuse">Отказать</button>
    </form>
    </body></html>
    """;

app.MapGet("/device", () => Results.Content(string.Format(CultureInfo.InvariantCulture, DevicePage, "Введите код, который показывает устройство."), "text/html; charset=utf-8"));

app.MapPost("/device", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var userCode = form["user_code"].ToString().Trim().ToUpperInvariant();
    var device = devices.Values.FirstOrDefault(d => d.UserCode == userCode && d.State == "pending" && d.ExpiresAt >= DateTimeOffset.UtcNow);
    string message;
    if (device is null)
    {
        message = "Код не найден или истёк.";
    }
    else if (form["decision"] == "refuse")
    {
        devices[device.DeviceCode] = device with { State = "refused" };
        message = "Доступ запрещён.";
    }
    else
    {
        devices[device.DeviceCode] = device with { State = "confirmed", Token = "y0_" + RandomNumberGenerator.GetHexString(40, lowercase: true) };
        message = "Устройство подключено. Можно вернуться к нему.";
    }

    return Results.Content(string.Format(CultureInfo.InvariantCulture, DevicePage, WebUtility.HtmlEncode(message)), "text/html; charset=utf-8");
});

app.Run();

// Lower case, ё as е, split on anything but letters and digits.
static string[] Words(string text)
    => text.ToLowerInvariant().Replace('ё', 'е')
        .Split(text.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);

internal record Catalogue(List<Artist> Artists, List<Album> Albums, List<Track> Tracks);

internal record Artist(long Id, string Name, string[] Genres, string Description, string[] Covers);

internal record Album(long Id, string Title, int Year, string Genre, long[] Artists, string[] Labels, long[][] Volumes);

internal record Track(long Id, string Title, long DurationMs, long[] Artists, long[] Albums, string? Lrc, string? Text, string? Supplement, Credit[]? Credits);

internal record Credit(string Name, string Role);

internal record Device(string DeviceCode, string UserCode, DateTimeOffset ExpiresAt, string State = "pending", string? Token = null);
