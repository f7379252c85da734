/*
 * Finds lyrics for a song on Yandex Music and hands them to the lyrics framework as a UTF-8 stream
 * tagged "lrc" or "txt". SearchAsync resolves a track from a stored track id, or from a text
 * search scored by MatchScoring, then fetches its lyrics through GetLyricsTextAsync.
 * GetLyricsAsync later turns the returned numeric id back into lyrics through the same helper.
 * That helper tries synced lyrics, then plain text, then supplement lyrics, keeping hits in a
 * static cache shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.YandexMusic.Configuration;
using Jellyfin.Plugin.YandexMusic.Matching;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Lyrics;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Lyrics;
using MediaBrowser.Model.Providers;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.YandexMusic.Providers;

public class YandexMusicLyricProvider : ILyricProvider, IHasOrder
{
    private readonly YandexMusicClient _client;
    private readonly ILogger<YandexMusicLyricProvider> _logger;
    /// <summary>
    /// Keyed by Yandex track id; At is the UTC fetch time, and entries older than two hours are
    /// refetched and overwritten rather than removed.
    /// </summary>
    private static readonly ConcurrentDictionary<long, (string Text, string Format, DateTime At)> Cache = new();

    public YandexMusicLyricProvider(YandexMusicClient client, ILogger<YandexMusicLyricProvider> logger)
    {
        _client = client;
        _logger = logger;
    }

    public string Name => "Yandex Music";

    public int Order => 1;

    public async Task<IEnumerable<RemoteLyricInfo>> SearchAsync(LyricSearchRequest request, CancellationToken cancellationToken)
    {
        var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        // With lyrics disabled or no token set, the provider reports nothing and makes no network
        // calls.
        if (!config.EnableLyrics || !YandexMusicClient.HasToken)
        {
            return Array.Empty<RemoteLyricInfo>();
        }

        try
        {
            // A stored track id skips searching; the search below runs only when there is no id or
            // the lookup yields no track.
            var trackId = Mapping.GetId(request.ProviderIds, "YandexMusicTrack");
            TrackDto? track = null;
            if (trackId.HasValue)
            {
                track = await _client.GetTrackAsync(trackId.Value, cancellationToken).ConfigureAwait(false);
            }

            if (track == null)
            {
                // ArtistNames is used whenever it is non-null, even if empty; album artists apply
                // only when it is null. For ["A", " ", "B"] and song "Song" the search is "A B
                // Song"; with no usable names it is just the song name.
                var query = string.Join(" ", (request.ArtistNames ?? request.AlbumArtistsNames ?? Array.Empty<string>())
                    .Where(a => !string.IsNullOrWhiteSpace(a))).Trim();
                var search = string.IsNullOrWhiteSpace(query)
                    ? request.SongName
                    : $"{query} {request.SongName}";
                var results = await _client.SearchTracksAsync(search ?? string.Empty, cancellationToken).ConfigureAwait(false);
                var artists = request.ArtistNames ?? request.AlbumArtistsNames ?? Array.Empty<string>();
                var durationMs = MatchScoring.TicksToMilliseconds(request.Duration);
                // A null result leaves track null, which ends the search below with no results.
                track = MatchScoring.FindBestTrack(results, request.SongName, artists, durationMs,
                    config.MatchThreshold, config.DurationToleranceSeconds, request.AlbumName)?.Track;
            }

            // Both flags must deny lyrics to skip; a missing LyricsInfo alone does not stop the
            // fetch.
            if (track == null ||
                (!track.LyricsAvailable && track.LyricsInfo?.HasLyrics == false))
            {
                return Array.Empty<RemoteLyricInfo>();
            }

            var lyrics = await GetLyricsTextAsync(track.Id, cancellationToken).ConfigureAwait(false);
            if (lyrics == null)
            {
                return Array.Empty<RemoteLyricInfo>();
            }

            var (text, format) = lyrics.Value;
            var info = new RemoteLyricInfo
            {
                Id = track.Id.ToString(CultureInfo.InvariantCulture),
                ProviderName = Name,
                Metadata = new LyricMetadata
                {
                    Title = track.Title,
                    Artist = string.Join(", ", track.Artists.Select(a => a.Name).Where(n => !string.IsNullOrWhiteSpace(n))),
                    Album = track.Albums.FirstOrDefault()?.Title,
                    Length = request.Duration,
                    IsSynced = string.Equals(format, "lrc", StringComparison.OrdinalIgnoreCase)
                },
                Lyrics = new LyricResponse
                {
                    Stream = new MemoryStream(Encoding.UTF8.GetBytes(text)),
                    Format = format
                }
            };

            return new[] { info };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Yandex Music lyrics search failed for {Song}", request.SongName);
            return Array.Empty<RemoteLyricInfo>();
        }
    }

    public async Task<LyricResponse?> GetLyricsAsync(string id, CancellationToken cancellationToken)
    {
        // Ids that are not plain integers yield null rather than an error.
        if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var trackId))
        {
            return null;
        }

        var lyrics = await GetLyricsTextAsync(trackId, cancellationToken).ConfigureAwait(false);
        if (lyrics == null)
        {
            return null;
        }

        var (text, format) = lyrics.Value;
        return new LyricResponse
        {
            Stream = new MemoryStream(Encoding.UTF8.GetBytes(text)),
            Format = format
        };
    }

    private async Task<(string Text, string Format)?> GetLyricsTextAsync(long trackId, CancellationToken cancellationToken)
    {
        // A hit fetched 90 minutes ago is served from memory; at 130 minutes the lookups below run
        // again.
        if (Cache.TryGetValue(trackId, out var cached) && DateTime.UtcNow - cached.At < TimeSpan.FromHours(2))
        {
            return (cached.Text, cached.Format);
        }

        // LRC is asked for first so synced lyrics win over plain text when both exist.
        foreach (var format in new[] { "LRC", "TEXT" })
        {
            var text = await _client.GetLyricsTextAsync(trackId, format, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(text))
            {
                var ext = format == "LRC" ? "lrc" : "txt";
                Cache[trackId] = (text, ext, DateTime.UtcNow);
                return (text, ext);
            }
        }

        // Fallback: supplement lyrics may be plain text.
        var supplement = await _client.GetSupplementLyricsAsync(trackId, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(supplement))
        {
            Cache[trackId] = (supplement, "txt", DateTime.UtcNow);
            return (supplement, "txt");
        }

        // Misses are not cached, so a track without lyrics is queried again on every call.
        return null;
    }
}
