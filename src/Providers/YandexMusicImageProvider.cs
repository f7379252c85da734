/*
 * Jellyfin calls GetImages for a supported item; the method checks the plugin configuration,
 * dispatches on the item type to an audio, album or artist lookup, and turns the resulting (url,
 * type, size) tuples into RemoteImageInfo entries. Each lookup tries ids stored on the item before
 * searching, and search results are picked by MatchScoring. The image bytes are fetched later
 * through GetImageResponse, which passes the URL and the shared client to ImageResponseFactory.
 * Apart from the injected client and logger, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.YandexMusic.Matching;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.YandexMusic.Providers;

/// <summary>
/// Supplies covers for Audio, MusicAlbum and MusicArtist items. Stored Yandex ids are used first;
/// otherwise the best search match is taken. Artists get a primary image and, when more covers
/// are available, backdrops.
/// </summary>
public class YandexMusicImageProvider : IRemoteImageProvider, IHasOrder
{
    private readonly YandexMusicClient _client;
    private readonly ILogger<YandexMusicImageProvider> _logger;

    public YandexMusicImageProvider(YandexMusicClient client, ILogger<YandexMusicImageProvider> logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Yandex Music";

    /// <inheritdoc />
    public int Order => 1;

    /// <inheritdoc />
    public bool Supports(BaseItem item)
        => item is Audio || item is MusicAlbum || item is MusicArtist;

    /// <inheritdoc />
    public IEnumerable<ImageType> GetSupportedImages(BaseItem item)
        => item is MusicArtist ? new[] { ImageType.Primary, ImageType.Backdrop } : new[] { ImageType.Primary };

    /// <inheritdoc />
    public async Task<IEnumerable<RemoteImageInfo>> GetImages(BaseItem item, CancellationToken cancellationToken)
    {
        // When the plugin instance is not available, a fresh default configuration decides whether
        // images are enabled and which matching thresholds apply.
        var config = Plugin.Instance?.Configuration ?? new Configuration.PluginConfiguration();
        if (!config.EnableImages)
        {
            return Array.Empty<RemoteImageInfo>();
        }

        try
        {
            // Item types outside the three handled cases produce an empty list rather than an
            // error.
            List<(string Url, ImageType Type, int Size)> covers = item switch
            {
                Audio audio => await GetAudioCoversAsync(audio, config, cancellationToken).ConfigureAwait(false),
                MusicAlbum album => await GetAlbumCoversAsync(album, config, cancellationToken).ConfigureAwait(false),
                MusicArtist artist => await GetArtistCoversAsync(artist, cancellationToken).ConfigureAwait(false),
                _ => new List<(string, ImageType, int)>()
            };

            // Each tuple carries a single size, and that value is reported as both width and
            // height.
            return covers
                .Select(c => new RemoteImageInfo
                {
                    ProviderName = Name,
                    Url = c.Url,
                    Type = c.Type,
                    Width = c.Size,
                    Height = c.Size
                })
                .ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only non-cancellation exceptions are caught here. Cancellation still reaches the
            // caller, while any other error is logged and yields no images.
            _logger.LogWarning(ex, "Yandex Music failed to find images for {Name}", item.Name);
            return Array.Empty<RemoteImageInfo>();
        }
    }

    /// <inheritdoc />
    public Task<HttpResponseMessage> GetImageResponse(string url, CancellationToken cancellationToken)
        => ImageResponseFactory.FromUrlAsync(_client, url, cancellationToken);

    private async Task<List<(string Url, ImageType Type, int Size)>> GetAudioCoversAsync(
        Audio audio,
        Configuration.PluginConfiguration config,
        CancellationToken cancellationToken)
    {
        // The lookup order is track id, then album id, then search. A stored id whose lookup
        // returns null falls through to the next step.
        if (Mapping.GetId(audio, "YandexMusicTrack") is { } trackId)
        {
            var track = await _client.GetTrackAsync(trackId, cancellationToken).ConfigureAwait(false);
            if (track is not null)
            {
                // The track's own cover is preferred over its first album's cover. If both are
                // null, Collect returns an empty list, and the method returns it without trying
                // the album id or a search.
                return Collect(track.CoverUri ?? track.Albums.FirstOrDefault()?.CoverUri, ImageType.Primary);
            }
        }

        if (Mapping.GetId(audio, "YandexMusicAlbum") is { } albumId)
        {
            var album = await _client.GetAlbumAsync(albumId, cancellationToken).ConfigureAwait(false);
            if (album is not null)
            {
                return Collect(album.CoverUri, ImageType.Primary);
            }
        }

        // Blank artist names are dropped before joining. For example, artists ["A", " ", "B"] with
        // name "Song" give the query "A B Song"; with no usable artists the query is just "Song".
        var artists = string.Join(' ', audio.Artists.Where(a => !string.IsNullOrWhiteSpace(a))).Trim();
        var query = string.IsNullOrWhiteSpace(artists) ? audio.Name : $"{artists} {audio.Name}";
        var tracks = await _client.SearchTracksAsync(query, cancellationToken).ConfigureAwait(false);
        // The runtime is converted from ticks to milliseconds for duration comparison. The album
        // name is passed as an extra hint alongside the configured threshold and tolerance.
        var match = MatchScoring.FindBestTrack(
            tracks,
            audio.Name,
            audio.Artists,
            MatchScoring.TicksToMilliseconds(audio.RunTimeTicks),
            config.MatchThreshold,
            config.DurationToleranceSeconds,
            audio.Album);

        return match is null
            ? new List<(string, ImageType, int)>()
            : Collect(match.Value.Track.CoverUri ?? match.Value.Track.Albums.FirstOrDefault()?.CoverUri, ImageType.Primary);
    }

    private async Task<List<(string Url, ImageType Type, int Size)>> GetAlbumCoversAsync(
        MusicAlbum album,
        Configuration.PluginConfiguration config,
        CancellationToken cancellationToken)
    {
        // A stored album id is tried first. If that lookup returns null, the code falls back to a
        // search.
        if (Mapping.GetId(album, "YandexMusicAlbum") is { } albumId)
        {
            var direct = await _client.GetAlbumAsync(albumId, cancellationToken).ConfigureAwait(false);
            if (direct is not null)
            {
                return Collect(direct.CoverUri, ImageType.Primary);
            }
        }

        // Only the first album artist goes into the query text, but the full AlbumArtists list is
        // passed to scoring.
        var artist = album.AlbumArtists.FirstOrDefault();
        var query = string.IsNullOrWhiteSpace(artist) ? album.Name : $"{artist} {album.Name}";
        var albums = await _client.SearchAlbumsAsync(query, cancellationToken).ConfigureAwait(false);
        var match = MatchScoring.FindBestAlbum(albums, album.Name, album.AlbumArtists, album.ProductionYear, config.MatchThreshold);
        return match is null
            ? new List<(string, ImageType, int)>()
            : Collect(match.Value.Album.CoverUri, ImageType.Primary);
    }

    private async Task<List<(string Url, ImageType Type, int Size)>> GetArtistCoversAsync(MusicArtist artist, CancellationToken cancellationToken)
    {
        ArtistDto? dto;
        // When a stored artist id exists, there is no search fallback. If GetArtistAsync returns
        // null, the method returns no images.
        if (Mapping.GetId(artist, "YandexMusicArtist") is { } artistId)
        {
            dto = await _client.GetArtistAsync(artistId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var artists = await _client.SearchArtistsAsync(artist.Name, cancellationToken).ConfigureAwait(false);
            dto = MatchScoring.FindBestArtist(artists, artist.Name);
        }

        if (dto is null)
        {
            return new List<(string, ImageType, int)>();
        }

        var covers = new List<(string, ImageType, int)>();
        // Candidate URIs are gathered in a fixed order: info covers first, then the artist's
        // cover, then OgImage. That order decides which one becomes the primary image.
        var info = await _client.GetArtistInfoAsync(dto.Id, cancellationToken).ConfigureAwait(false);
        var uris = new List<string?>();
        if (info?.Covers is { Count: > 0 })
        {
            uris.AddRange(info.Covers.Select(c => c.Uri));
        }

        uris.Add(dto.Cover?.Uri);
        uris.Add(dto.OgImage);

        var hasPrimary = false;
        // Blank URIs are skipped and exact duplicates removed. For example, info covers [x, y]
        // with Cover x and OgImage z give x as Primary, then y and z as Backdrops.
        foreach (var uri in uris.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.Ordinal))
        {
            // A URI that BuildCoverUrl rejects is skipped without using up the primary slot, so
            // the first accepted URL is always the Primary one.
            var url = YandexMusicClient.BuildCoverUrl(uri, 1000);
            if (url is null)
            {
                continue;
            }

            covers.Add((url, hasPrimary ? ImageType.Backdrop : ImageType.Primary, 1000));
            hasPrimary = true;
        }

        return covers;
    }

    /// <summary>Builds one (scaled cover) pair, or nothing when the host supplied no cover URI.</summary>
    private static List<(string Url, ImageType Type, int Size)> Collect(string? coverUri, ImageType type, int size = 1000)
    {
        // A null from BuildCoverUrl becomes an empty list, so callers can return the result
        // directly.
        var url = YandexMusicClient.BuildCoverUrl(coverUri, size);
        return url is null ? new List<(string, ImageType, int)>() : new List<(string, ImageType, int)> { (url, type, size) };
    }
}
