// Stand-in for the Jellyfin server, which can't be had here: a short console program that does
// Jellyfin's part for this plugin and no more. It lays out
// the application paths under JELLYFIN_DATA_DIR (./jellyfin-data by default), creates the plugin
// and its providers through one container (JellyfinServices), and runs one job a verb:
//   serve [--urls http://127.0.0.1:8096]     the plugin's API and its settings page
//   song <audio file>                        song metadata, the custom provider, links
//   identify-song <audio file>               the Identify search
//   album <name> [artist] [year]             album metadata and search
//   artist <name>                            artist metadata and search
//   images track|album|artist <name> [artist] covers
//   lyrics <title> <artist> [album]          lyrics
using System.Globalization;
using Jellyfin.Plugin.YandexMusic;
using Jellyfin.Plugin.YandexMusic.Configuration;
using Jellyfin.Plugin.YandexMusic.Providers;
using JellyfinHost;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Lyrics;
using MediaBrowser.Model.Providers;

var dataDir = Environment.GetEnvironmentVariable("JELLYFIN_DATA_DIR") is { Length: > 0 } dir ? dir : "jellyfin-data";
var verb = args.FirstOrDefault() ?? string.Empty;
var rest = args.Skip(1).ToArray();
if (verb == "serve")
{
    await Serve(rest, dataDir);
    return 0;
}

await using var services = JellyfinServices.Build(dataDir);
var none = CancellationToken.None;
string? Arg(int index) => rest.Length > index ? rest[index] : null;

switch (verb)
{
    case "song" when Arg(0) is { } file:
    {
        var item = ReadAudio(file);
        if (item is null)
        {
            return Fail($"Can't read the audio file {file}.");
        }

        var info = new SongInfo
        {
            Name = item.Name, Path = item.Path, Artists = item.Artists, AlbumArtists = item.AlbumArtists,
            Album = item.Album, Year = item.ProductionYear, IndexNumber = item.IndexNumber, ParentIndexNumber = item.ParentIndexNumber,
        };
        var result = await services.GetRequiredService<YandexMusicSongProvider>().GetMetadata(info, none);
        if (!result.HasMetadata)
        {
            return Fail("No match.");
        }

        Console.WriteLine("== song metadata");
        PrintItem(result.Item);
        var update = await services.GetRequiredService<YandexMusicAudioCustomProvider>().FetchAsync(item, new MetadataRefreshOptions(new DirectoryService(null!)), none);
        Console.WriteLine($"== the item after the custom provider: {update}");
        PrintItem(item);
        Console.WriteLine("== links");
        PrintLinks(item);
        return 0;
    }

    case "identify-song" when Arg(0) is { } file:
    {
        var item = ReadAudio(file);
        if (item is null)
        {
            return Fail($"Can't read the audio file {file}.");
        }

        var info = new SongInfo { Name = item.Name, Path = item.Path, Artists = item.Artists, AlbumArtists = item.AlbumArtists, Album = item.Album };
        return PrintResults(await services.GetRequiredService<YandexMusicSongProvider>().GetSearchResults(info, none));
    }

    case "album" when Arg(0) is { } name:
    {
        var info = new AlbumInfo
        {
            Name = name,
            AlbumArtists = Arg(1) is { } artist ? [artist] : [],
            Year = int.TryParse(Arg(2), CultureInfo.InvariantCulture, out var year) ? year : null,
        };
        return await MetadataThenSearch(services.GetRequiredService<YandexMusicAlbumProvider>(), info, "album");
    }

    case "artist" when Arg(0) is { } name:
        return await MetadataThenSearch(services.GetRequiredService<YandexMusicArtistProvider>(), new ArtistInfo { Name = name }, "artist");

    case "images" when Arg(1) is { } name:
    {
        string[] artists = Arg(2) is { } artist ? [artist] : [];
        BaseItem? item = Arg(0) switch
        {
            "track" => new Audio { Name = name, Artists = artists },
            "album" => new MusicAlbum { Name = name, AlbumArtists = artists },
            "artist" => new MusicArtist { Name = name },
            _ => null,
        };
        if (item is null)
        {
            return Usage();
        }

        var provider = services.GetRequiredService<YandexMusicImageProvider>();
        var images = (await provider.GetImages(item, none)).ToList();
        foreach (var image in images)
        {
            Console.WriteLine($"{image.Type}: {image.Url} ({image.Width}x{image.Height})");
        }

        if (images.Count == 0)
        {
            return Fail("No images.");
        }

        using var response = await provider.GetImageResponse(images[0].Url, none);
        var bytes = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : [];
        Console.WriteLine($"First image: {(int)response.StatusCode}, {bytes.Length} bytes, {response.Content.Headers.ContentType}");
        return response.IsSuccessStatusCode ? 0 : 1;
    }

    case "lyrics" when Arg(1) is { } artist:
    {
        var request = new LyricSearchRequest { SongName = Arg(0), ArtistNames = [artist], AlbumName = Arg(2) };
        var provider = services.GetRequiredService<YandexMusicLyricProvider>();
        var found = (await provider.SearchAsync(request, none)).FirstOrDefault();
        if (found is null)
        {
            return Fail("No lyrics.");
        }

        Console.WriteLine($"== search: id {found.Id}, {found.Metadata.Artist} - {found.Metadata.Title} ({found.Metadata.Album}), synced: {found.Metadata.IsSynced}, format: {found.Lyrics.Format}");
        Console.WriteLine(new StreamReader(found.Lyrics.Stream).ReadToEnd());
        var lyrics = await provider.GetLyricsAsync(found.Id, none);
        Console.WriteLine($"== by id {found.Id}: format {lyrics?.Format}");
        Console.WriteLine(lyrics is null ? "No lyrics." : new StreamReader(lyrics.Stream).ReadToEnd());
        return lyrics is null ? 1 : 0;
    }

    default:
        return Usage();
}

static async Task<int> MetadataThenSearch<TItem, TInfo>(IRemoteMetadataProvider<TItem, TInfo> provider, TInfo info, string kind)
    where TItem : BaseItem, IHasLookupInfo<TInfo>, new()
    where TInfo : ItemLookupInfo, new()
{
    var result = await provider.GetMetadata(info, CancellationToken.None);
    Console.WriteLine($"== {kind} metadata");
    if (result.HasMetadata)
    {
        PrintItem(result.Item);
    }
    else
    {
        Console.WriteLine("No match.");
    }

    Console.WriteLine($"== {kind} search");
    return PrintResults(await provider.GetSearchResults(info, CancellationToken.None)) | (result.HasMetadata ? 0 : 1);
}

static int Usage()
{
    Console.Error.WriteLine("Usage: JellyfinHost serve [--urls URL] | song FILE | identify-song FILE | album NAME [ARTIST] [YEAR] | artist NAME | images track|album|artist NAME [ARTIST] | lyrics TITLE ARTIST [ALBUM]");
    return 2;
}

static int Fail(string message)
{
    Console.WriteLine(message);
    return 1;
}

// The item Jellyfin makes of a file: its name, artists, album and numbers from the tags.
static Audio? ReadAudio(string path)
{
    try
    {
        using var file = TagLib.File.Create(path);
        var tag = file.Tag;
        return new Audio
        {
            Path = Path.GetFullPath(path),
            Name = string.IsNullOrWhiteSpace(tag.Title) ? Path.GetFileNameWithoutExtension(path) : tag.Title,
            Artists = tag.Performers,
            AlbumArtists = tag.AlbumArtists,
            Album = tag.Album,
            Genres = tag.Genres,
            ProductionYear = tag.Year > 0 ? (int)tag.Year : null,
            IndexNumber = tag.Track > 0 ? (int)tag.Track : null,
            ParentIndexNumber = tag.Disc > 0 ? (int)tag.Disc : null,
            RunTimeTicks = file.Properties.Duration.Ticks,
        };
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or TagLib.UnsupportedFormatException or TagLib.CorruptFileException)
    {
        return null;
    }
}

static void PrintItem(BaseItem item)
{
    Console.WriteLine($"Name: {item.Name}");
    if (item is IHasArtist { Artists.Count: > 0 } withArtists)
    {
        Console.WriteLine($"Artists: {string.Join("; ", withArtists.Artists)}");
    }

    if (item is IHasAlbumArtist withAlbumArtists)
    {
        Console.WriteLine($"Album artists: {string.Join("; ", withAlbumArtists.AlbumArtists)}");
    }

    if (item is Audio audio)
    {
        Console.WriteLine($"Album: {audio.Album}");
        Console.WriteLine($"Disc / track: {audio.ParentIndexNumber} / {audio.IndexNumber}");
    }

    Console.WriteLine($"Year: {item.ProductionYear}");
    Console.WriteLine($"Genres: {string.Join("; ", item.Genres)}");
    Console.WriteLine($"Studios: {string.Join("; ", item.Studios)}");
    Console.WriteLine($"Overview: {item.Overview}");
    Console.WriteLine($"Ids: {string.Join("; ", item.ProviderIds.Select(p => $"{p.Key}={p.Value}"))}");
}

static void PrintLinks(BaseItem item)
{
    foreach (var url in new YandexMusicExternalUrlProvider().GetExternalUrls(item))
    {
        Console.WriteLine(url);
    }
}

static int PrintResults(IEnumerable<RemoteSearchResult> results)
{
    var list = results.ToList();
    foreach (var result in list)
    {
        var artists = string.Join(", ", (result.Artists ?? []).Select(a => a.Name));
        Console.WriteLine($"{result.Name} | {artists} | {result.ProductionYear} | {string.Join("; ", result.ProviderIds.Select(p => $"{p.Key}={p.Value}"))} | {result.ImageUrl}");
    }

    return list.Count > 0 ? 0 : Fail("No search results.");
}

// Jellyfin's part for the API and the settings page: the controller under admin authorization,
// JSON in PascalCase, the plugin page in a shell that gives it ApiClient and Dashboard, and the
// plugin configuration endpoints that page calls.
static async Task Serve(string[] args, string dataDir)
{
    var builder = WebApplication.CreateBuilder(args);
    JellyfinServices.Add(builder.Services, dataDir);
    builder.Services.AddControllers()
        .AddApplicationPart(typeof(Plugin).Assembly)
        .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
    builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
    // Every request passes this policy, whereas Jellyfin grants RequiresElevation only to
    // administrators, so the plugin's admin endpoints answer anyone here.
    builder.Services.AddAuthorization(o => o.AddPolicy("RequiresElevation", policy => policy.RequireAssertion(_ => true)));
    var app = builder.Build();
    var plugin = app.Services.GetRequiredService<Plugin>();
    app.UseAuthorization();
    app.MapControllers();

    // Jellyfin returns the embedded page unchanged and shows it inside its own web client. Here
    // the page gets two script tags put in place of its literal head tag, so a page without that
    // exact tag gets no scripts.
    app.MapGet("/web/configurationpage", (string name) =>
    {
        var page = plugin.GetPages().FirstOrDefault(p => p.Name == name);
        using var stream = page is null ? null : typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
        if (stream is null)
        {
            return Results.NotFound();
        }

        var html = new StreamReader(stream).ReadToEnd();
        var shell = """<head><script src="/web/jellyfin-apiclient.js"></script><script src="/web/dashboard.js"></script>""";
        return Results.Content(html.Replace("<head>", shell, StringComparison.Ordinal), "text/html; charset=utf-8");
    });
    // Only these two scripts are served, from the program folder, whereas Jellyfin serves its
    // whole web client under /web.
    app.MapGet("/web/{file}", (string file) => file is "jellyfin-apiclient.js" or "dashboard.js"
        ? Results.File(Path.Combine(AppContext.BaseDirectory, file), "text/javascript")
        : Results.NotFound());
    app.MapGet("/Plugins/{id:guid}/Configuration", (Guid id) => id == plugin.Id ? Results.Json(plugin.Configuration) : Results.NotFound());
    app.MapPost("/Plugins/{id:guid}/Configuration", async (Guid id, HttpRequest request) =>
    {
        if (id != plugin.Id)
        {
            return Results.NotFound();
        }

        plugin.UpdateConfiguration((await request.ReadFromJsonAsync<PluginConfiguration>())!);
        return Results.NoContent();
    });

    Console.WriteLine($"Settings page: /web/configurationpage?name={plugin.GetPages().First().Name}");
    await app.RunAsync();
}
