using System;
using System.Collections.Generic;
using System.Linq;
using Jellyfin.Plugin.YandexMusic.Yandex;

namespace Jellyfin.Plugin.YandexMusic.Matching;

/// <summary>
/// Confidence scoring for search results. A wrong-audio match pulls unrelated catalogue
/// metadata/images into a personal library, so every detail must clear a bar.
/// </summary>
public static class MatchScoring
{
    /// <summary>Convert Jellyfin ticks (100 ns) to milliseconds.</summary>
    public static long TicksToMilliseconds(long? ticks) => ticks is null ? 0 : ticks.Value / TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Pick the best track from search/album-boost candidates. Title and artist each must clear a
    /// floor (a right title/artist with a wrong audio cut is the classic misfire); duration and
    /// album title then only add confidence. Returns null below <paramref name="threshold"/>.
    /// </summary>
    public static (TrackDto Track, double Confidence)? FindBestTrack(
        IEnumerable<TrackDto> tracks,
        string title,
        IReadOnlyList<string> artists,
        long durationMs,
        double threshold,
        int toleranceSeconds,
        string? album = null)
    {
        (TrackDto Track, double Confidence)? best = null;
        // Checked on the raw list: if every given artist is blank, artist similarity counts as 1.0
        // and the stricter title-only path applies.
        var hasWantedArtists = artists.Any(a => !string.IsNullOrWhiteSpace(a));
        // Compare every name of a multi-artist entry individually.
        var wanted = artists.SelectMany(TextMatch.SplitArtists).Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();

        foreach (var track in tracks)
        {
            var titleSim = TextMatch.Similarity(title, track.Title);
            var artistSim = hasWantedArtists
                ? TextMatch.ArtistSimilarity(artists, track.Artists.Select(a => a.Name))
                : 1.0;
            var durationScore = DurationScore(durationMs, track.DurationMs, toleranceSeconds);
            // Neutral 0.5 when no album is wanted; a wanted album against a candidate with no
            // album title scores 0.
            var albumScore = 0.5;
            if (!string.IsNullOrWhiteSpace(album))
            {
                var candidateAlbum = track.Albums.FirstOrDefault()?.Title;
                albumScore = string.IsNullOrWhiteSpace(candidateAlbum) ? 0.0 : TextMatch.Similarity(album, candidateAlbum);
            }

            // Non-negotiable floors: title + artist (all collaborators) must agree regardless of
            // how good duration/album look. Wrong audio + right title is the worst outcome.
            var collabOverlap = hasWantedArtists ? wanted.Count(a => track.Artists.Any(c => TextMatch.Similarity(a, c.Name) >= 0.7)) : 0;

            double confidence;
            if (hasWantedArtists)
            {
                if (titleSim < 0.68 || artistSim < 0.42)
                {
                    continue;
                }

                // Both weight sets sum to 1.0. Example: title 0.9, artist 0.8, duration 1.0,
                // neutral album 0.5 gives 0.405 + 0.2 + 0.2 + 0.05 = 0.855.
                confidence = durationScore is null
                    ? 0.50 * titleSim + 0.30 * artistSim + 0.20 * albumScore
                    : 0.45 * titleSim + 0.25 * artistSim + 0.20 * durationScore.Value + 0.10 * albumScore;
            }
            else
            {
                // Artist unknown: require a strict title and lean on duration.
                if (titleSim < 0.80)
                {
                    continue;
                }

                confidence = durationScore is null ? 0.75 * titleSim + 0.25 * albumScore : 0.55 * titleSim + 0.30 * durationScore.Value + 0.15 * albumScore;
            }

            // gentle prior toward the release sharing more of the wanted collaborators.
            confidence += 0.001 * collabOverlap;

            // Strict comparison keeps the earlier candidate on a tie, so input order decides equal
            // scores.
            if (best is null || confidence > best.Value.Confidence)
            {
                best = (track, confidence);
            }
        }

        // The threshold is applied only to the winner; if no candidate passes the floors, the
        // result is null.
        return best is not null && best.Value.Confidence >= threshold ? best : null;
    }

    /// <summary>Pick the best album from artist-album candidates; null below threshold.</summary>
    public static (AlbumDto Album, double Confidence)? FindBestAlbum(
        IEnumerable<AlbumDto> albums,
        string title,
        IReadOnlyList<string> artists,
        int? year,
        double threshold)
    {
        (AlbumDto Album, double Confidence)? best = null;
        foreach (var album in albums)
        {
            var titleSim = TextMatch.Similarity(title, album.Title);
            var artistSim = artists.Count == 0 ? 1.0 : TextMatch.ArtistSimilarity(artists, album.Artists.Select(a => a.Name));
            var yearScore = year is not null && album.Year is not null ? (year == album.Year ? 1.0 : 0.0) : 0.5;

            // Weights sum to 1.0; an unknown year on either side scores a neutral 0.5, a mismatch
            // 0.
            var confidence = 0.55 * titleSim + 0.30 * artistSim + 0.15 * yearScore;
            // Title is the main discriminator for an album; never trust an album by artist + year
            // alone, or a right artist/wrong cover scores above the threshold.
            if (titleSim < 0.6)
            {
                continue;
            }

            if (best is null || confidence > best.Value.Confidence)
            {
                best = (album, confidence);
            }
        }

        return best is not null && best.Value.Confidence >= threshold ? best : null;
    }

    /// <summary>Pick the best artist for a single known name; null below a strict threshold.</summary>
    public static ArtistDto FindBestArtist(IEnumerable<ArtistDto> artists, string name)
    {
        // Fixed here, not taken from the configured match threshold.
        const double Threshold = 0.86;
        var wanted = TextMatch.Normalize(name);
        if (wanted.Length == 0)
        {
            return null;
        }

        ArtistDto best = null;
        var bestScore = 0.0;
        foreach (var candidate in artists)
        {
            var score = TextMatch.Similarity(wanted, candidate.Name);
            // Starting at 0 with a strict comparison, a candidate scoring 0 is never picked and
            // the first of equal scores wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return bestScore >= Threshold ? best : null;
    }

    /// <summary>
    /// Null means unknown, so callers switch to the weights without duration instead of scoring a
    /// missing length as a mismatch.
    /// </summary>
    private static double? DurationScore(long localMs, long? remoteMs, int toleranceSeconds)
    {
        if (localMs <= 0 || remoteMs is null or <= 0)
        {
            return null;
        }

        // Tolerance below 2 seconds acts as 2. Example with 12: window 12000 ms; a delta up to
        // 6000 gives 1.0, up to 12000 gives 0.85, up to 24000 gives 0.45.
        var window = Math.Max(2, toleranceSeconds) * 1000;
        var delta = Math.Abs(localMs - remoteMs.Value);

        if (delta <= window / 2.0)
        {
            return 1.0;
        }

        if (delta <= window)
        {
            return 0.85;
        }

        // Re-cuts within twice the tolerance still carry the right catalogue data.
        return delta <= window * 2.0 ? 0.45 : 0.0;
    }
}
