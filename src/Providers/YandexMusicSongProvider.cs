/*
 * Looks up Yandex Music tracks for Jellyfin songs and turns the best match into Audio metadata.
 * GetMetadata resolves a track through ResolveTrackAsync, which tries a stored track id first and
 * then a scored text search. It then loads the album for disc and track position, optionally
 * fetches credits, maps everything through Mapping.ToAudio and stores the mapped values in caches
 * keyed by file path. GetSearchResults builds the same style of queries from file tags or the file
 * name and returns the candidates unscored. Search errors other than cancellation are logged and
 * give back the results built so far.
 */
using System.Globalization;
using Jellyfin.Plugin.YandexMusic.Configuration;
using Jellyfin.Plugin.YandexMusic.Matching;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.YandexMusic.Providers;

/// <summary>
/// Metadata + remote-search provider for Yandex Music tracks.
/// </summary>
public class YandexMusicSongProvider :
    IRemoteMetadataProvider<Audio, SongInfo>,
    IHasOrder
{
    /// <summary>
    /// The one client for all Yandex requests, also handed to ImageResponseFactory for cover
    /// downloads.
    /// </summary>
    private readonly YandexMusicClient _client;
    /// <summary>
    /// Used only to find the local Audio item by path, so its runtime can feed duration scoring.
    /// </summary>
    private readonly ILibraryManager _libraryManager;
    private readonly ILogger<YandexMusicSongProvider> _logger;

    public YandexMusicSongProvider(
        YandexMusicClient client,
        ILibraryManager libraryManager,
        ILogger<YandexMusicSongProvider> logger)
    {
        _client = client;
        _libraryManager = libraryManager;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Yandex Music";

    /// <summary>
    /// Low order so Yandex Music is the first choice when the user picks a provider.
    /// </summary>
    public int Order => 1;

    /// <inheritdoc />
    public async Task<MetadataResult<Audio>> GetMetadata(SongInfo info, CancellationToken cancellationToken)
    {
        var result = new MetadataResult<Audio>();

        // When the plugin instance is unavailable, a default PluginConfiguration supplies the
        // enable flags, threshold and tolerance.
        var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        // An empty result, with HasMetadata left false, tells Jellyfin that this provider found
        // nothing.
        if (!config.EnableSongMetadata || !YandexMusicClient.HasToken)
        {
            _logger.LogDebug("Yandex Music metadata lookup skipped: disabled or no token configured");
            return result;
        }

        // Title, artists and album come straight from the SongInfo here, whereas GetSearchResults
        // prefers the file's own tags and name.
        var track = await ResolveTrackAsync(info, config, info.Name, info.Artists, info.Album, cancellationToken).ConfigureAwait(false);
        if (track is null)
        {
            _logger.LogDebug("No Yandex Music match for \"{Name}\"", info.Name);
            return result;
        }

        // Only the first listed album is used for position and album details; a track with no
        // albums gets null positions.
        var album = track.Albums?.FirstOrDefault();
        var albumDetails = album is null
            ? null
            : await _client.GetAlbumWithTracksAsync(album.Id, cancellationToken).ConfigureAwait(false);
        // Both numbers stay null when the album couldn't be loaded or does not list this track id.
        var (trackNumber, discNumber) = FindPosition(albumDetails, track.Id);
        // Credits cost one extra request per track and are fetched only when credits are enabled.
        var credits = config.EnableCredits
            ? await _client.GetTrackSupplementsAsync(track.Id, cancellationToken).ConfigureAwait(false)
            : null;

        result.HasMetadata = true;
        result.Item = Mapping.ToAudio(track, discNumber, trackNumber, albumDetails, credits);
        result.QueriedById = true;

        // Jellyfin keeps the file's own tags over this result, so the custom provider applies these.
        if (!string.IsNullOrEmpty(info.Path))
        {
            var item = result.Item;
            // These caches are keyed by the same path, so whatever reads them later sees the
            // values from this one match.
            ArtistCache.Set(info.Path, item.Artists.ToArray());
            AlbumArtistCache.Set(info.Path, item.AlbumArtists.ToArray());
            // The track id is asserted non-null, while the album and artist ids may be null.
            ProviderIdCache.Set(info.Path, (item.GetProviderId(YandexProviderIds.Track)!, item.GetProviderId(YandexProviderIds.Album), item.GetProviderId(YandexProviderIds.Artist)));
            GenreCache.Set(info.Path, item.Genres);
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<RemoteSearchResult>> GetSearchResults(SongInfo searchInfo, CancellationToken cancellationToken)
    {
        var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        var results = new List<RemoteSearchResult>();

        try
        {
            var tracks = await SearchTracksAsync(searchInfo, cancellationToken).ConfigureAwait(false);

            foreach (var track in tracks)
            {
                // Each result stores the track id under the "YandexMusicTrack" key, the same key
                // that ResolveTrackAsync reads back, so a chosen result can later be resolved by
                // id.
                results.Add(new RemoteSearchResult
                {
                    Name = track.Title,
                    Artists = track.Artists.Select(a => new RemoteSearchResult { Name = a.Name }).ToArray(),
                    ImageUrl = YandexMusicClient.BuildCoverUrl(track.CoverUri, 300),
                    ProviderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["YandexMusicTrack"] = track.Id.ToString(CultureInfo.InvariantCulture)
                    },
                    SearchProviderName = Name
                });
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch and propagates, while any other failure is
            // logged and ends the loop early.
            _logger.LogWarning(exception, "Yandex Music search failed for {Name}", searchInfo.Name);
        }

        return results;
    }

    /// <inheritdoc />
    public Task<HttpResponseMessage> GetImageResponse(string url, CancellationToken cancellationToken)
        => ImageResponseFactory.FromUrlAsync(_client, url, cancellationToken);

    /// <summary>
    /// Resolves the best Yandex Music track for the supplied metadata. Prefers an embedded
    /// provider ID already on the item (so a user's manual match survives a rescan) and
    /// falls back to a text search scored against the original title/artist/album/
    /// duration.
    /// </summary>
    private async Task<TrackDto?> ResolveTrackAsync(SongInfo info, PluginConfiguration config, string? title, IReadOnlyList<string> artists, string? album, CancellationToken cancellationToken)
    {
        // A value of 0 means the local duration is unknown.
        var durationMs = GetLocalDurationMs(info);

        var existingId = Mapping.GetId(info.ProviderIds, "YandexMusicTrack");
        if (existingId is not null)
        {
            var existing = await _client.GetTrackAsync(existingId.Value, cancellationToken).ConfigureAwait(false);
            // A stored id is re-checked by scoring it as the only candidate. If it no longer
            // passes the threshold or duration checks, it is ignored and the text search runs
            // instead.
            if (existing is not null && MatchScoring.FindBestTrack([existing], title, artists, durationMs, config.MatchThreshold, config.DurationToleranceSeconds, album) is not null)
            {
                return existing;
            }
        }

        var candidates = await SearchTracksAsync(title, artists, cancellationToken).ConfigureAwait(false);
        // Returns null when no candidate reaches config.MatchThreshold.
        var match = MatchScoring.FindBestTrack(candidates, title, artists, durationMs, config.MatchThreshold, config.DurationToleranceSeconds, album);
        if (match is null)
        {
            return null;
        }

        // Search results are thin (e.g. no genre); fetch the full track when available.
        return await _client.GetTrackAsync(match.Value.Track.Id, cancellationToken).ConfigureAwait(false) ?? match.Value.Track;
    }

    private Task<List<TrackDto>> SearchTracksAsync(SongInfo info, CancellationToken cancellationToken)
    {
        // Tags may be null. The title is taken from the tag first, then from the parsed file name,
        // then from the item name.
        var tags = AudioTagReader.Read(info.Path);
        var (fileArtist, fileTitle) = AudioTagReader.ParseFileName(info.Path);
        var title = tags?.Title ?? fileTitle ?? info.Name;
        // Artists use the same order: tag artists if there are any, then the artist from the file
        // name, then the item's artists, and finally its album artists.
        var artists = tags?.Artists is { Length: > 0 } ? tags.Artists
            : fileArtist is not null ? new[] { fileArtist }
            : info.Artists.Count > 0 ? info.Artists.ToArray()
            : info.AlbumArtists.ToArray();

        return SearchTracksAsync(title, artists, cancellationToken);
    }

    private async Task<List<TrackDto>> SearchTracksAsync(string? title, IReadOnlyList<string> artists, CancellationToken cancellationToken)
    {
        var artistCandidates = artists.Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
        // For example, ["A", "B"] joins to "A B", giving a first query of "A B Title".
        var combined = string.Join(" ", artistCandidates).Trim();
        var queries = new List<string>();
        if (!string.IsNullOrWhiteSpace(combined) && !string.IsNullOrWhiteSpace(title))
        {
            queries.Add($"{combined} {title}");
        }

        // Up to three individual names are split out. For example, "X, Y & Z" yields the queries
        // "X Title", "Y Title" and "Z Title".
        foreach (var artist in artistCandidates.SelectMany(TextMatch.SplitArtists).Take(3))
        {
            if (!string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(title))
            {
                queries.Add($"{artist} {title}");
            }
        }

        if (!string.IsNullOrWhiteSpace(title))
        {
            // The bare title comes last as the broadest query, and it is the only query when no
            // artist is known.
            queries.Add(title);
        }

        // Keyed by track id, so a track returned by several queries is kept once, in its
        // first-seen form.
        var results = new Dictionary<long, TrackDto>();

        // Queries run one by one, most specific first; stop once enough candidates are collected.
        foreach (var query in queries.Distinct(StringComparer.OrdinalIgnoreCase).Take(5))
        {
            foreach (var track in await _client.SearchTracksAsync(query, cancellationToken).ConfigureAwait(false))
            {
                results.TryAdd(track.Id, track);
            }

            // The count is checked only after a whole query's results are merged, so the list can
            // end up with more than 20 tracks.
            if (results.Count >= 20)
            {
                break;
            }
        }

        return results.Values.ToList();
    }

    /// <summary>
    /// Scans across the album's discs for the given track to build a 1-based position
    /// and disc number.
    /// </summary>
    private static (int? TrackNumber, int? DiscNumber) FindPosition(AlbumDto? album, long trackId)
    {
        // Volumes holds each disc's track ids in order. For example, with [[10,11],[12,13]] and
        // trackId 12, disc index 1 and position 0 give (1, 2).
        if (album?.Volumes is null || album.Volumes.Count == 0)
        {
            return (null, null);
        }

        for (var disc = 0; disc < album.Volumes.Count; disc++)
        {
            var indexOnDisc = album.Volumes[disc].IndexOf(trackId);
            if (indexOnDisc >= 0)
            {
                return (indexOnDisc + 1, disc + 1);
            }
        }

        return (null, null);
    }

    private long GetLocalDurationMs(SongInfo info)
    {
        if (string.IsNullOrWhiteSpace(info.Path))
        {
            return 0;
        }

        try
        {
            // FindByPath may throw or return a non-audio item; either way the duration falls back
            // to 0.
            if (_libraryManager.FindByPath(info.Path, isFolder: false) is Audio audio)
            {
                // Jellyfin runtimes are stored in ticks and are converted to milliseconds for
                // duration comparison.
                return MatchScoring.TicksToMilliseconds(audio.RunTimeTicks);
            }
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Failed to resolve local audio item for {Path}", info.Path);
        }

        return 0;
    }
}
