/*
 * Rewrites an audio item's artists, album artists, Yandex Music provider IDs and genres from
 * per-path caches (ArtistCache, AlbumArtistCache, ProviderIdCache, GenreCache), falling back to
 * the item's own tags when a cache has no entry. Each field is normalized, compared with the
 * item's current value and written only when it differs, and each write adds MetadataEdit to the
 * returned flags. Nothing is awaited, so the result comes back as a completed task.
 */
using System.Linq;
using Jellyfin.Plugin.YandexMusic.Matching;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// Applies cached Яндекс Музыка artists, album artists, provider IDs and genres to audio items.
    /// </summary>
    public class YandexMusicAudioCustomProvider : ICustomMetadataProvider<Audio>
    {
        /// <inheritdoc />
        public string Name => "Yandex Music";

        /// <inheritdoc />
        public Task<ItemUpdateType> FetchAsync(Audio item, MetadataRefreshOptions options, CancellationToken cancellationToken)
        {
            var updateType = ItemUpdateType.None;

            // Cached artists replace the item's tagged artists entirely rather than being merged
            // with them.
            var artists = NormalizeArtists(item.Artists);
            if (ArtistCache.TryGet(item.Path, out var cachedArtists))
            {
                artists = NormalizeArtists(cachedArtists);
            }

            // Ordinal comparison means that a change in letter case or in order counts as an
            // update.
            if (!artists.SequenceEqual(item.Artists, StringComparer.Ordinal))
            {
                item.Artists = artists;
                updateType |= ItemUpdateType.MetadataEdit;
            }

            string[] albumArtists;
            if (AlbumArtistCache.TryGet(item.Path, out var cachedAlbumArtists))
            {
                albumArtists = NormalizeArtists(cachedAlbumArtists);
            }
            else
            {
                // With no cached or tagged album artists, the first track artist is used: tagged
                // artists A, B give artists A and B and album artist A.
                albumArtists = item.AlbumArtists.Count > 0
                    ? NormalizeArtists(item.AlbumArtists)
                    : artists.Length > 0
                        ? new[] { artists[0] }
                        : Array.Empty<string>();
            }

            if (!albumArtists.SequenceEqual(item.AlbumArtists, StringComparer.Ordinal))
            {
                item.AlbumArtists = albumArtists;
                updateType |= ItemUpdateType.MetadataEdit;
            }

            if (ProviderIdCache.TryGet(item.Path, out var cachedIds))
            {
                // The track ID is written whenever it differs, while the album and artist IDs
                // below are only written when the cached value is non-blank, so a blank cache
                // entry leaves an existing ID in place.
                if (!string.Equals(item.GetProviderId("YandexMusicTrack"), cachedIds.Track, StringComparison.Ordinal))
                {
                    item.SetProviderId("YandexMusicTrack", cachedIds.Track);
                    updateType |= ItemUpdateType.MetadataEdit;
                }

                if (!string.IsNullOrWhiteSpace(cachedIds.Album)
                    && !string.Equals(item.GetProviderId("YandexMusicAlbum"), cachedIds.Album, StringComparison.Ordinal))
                {
                    item.SetProviderId("YandexMusicAlbum", cachedIds.Album);
                    updateType |= ItemUpdateType.MetadataEdit;
                }

                if (!string.IsNullOrWhiteSpace(cachedIds.Artist)
                    && !string.Equals(item.GetProviderId("YandexMusicArtist"), cachedIds.Artist, StringComparison.Ordinal))
                {
                    item.SetProviderId("YandexMusicArtist", cachedIds.Artist);
                    updateType |= ItemUpdateType.MetadataEdit;
                }
            }

            string[] genres;
            // An empty cached genre array counts as a miss, so it cannot wipe the item's existing
            // genres.
            if (GenreCache.TryGet(item.Path, out var cachedGenres) && cachedGenres.Length > 0)
            {
                genres = cachedGenres;
            }
            else
            {
                genres = item.Genres;
            }

            if (genres.Length > 0)
            {
                var normalized = GenreNameMap.NormalizeAll(genres);
                // The comparison ignores case, so a normalization that only changes letter case is
                // not written back.
                if (!normalized.SequenceEqual(item.Genres, StringComparer.OrdinalIgnoreCase))
                {
                    item.Genres = normalized;
                    updateType |= ItemUpdateType.MetadataEdit;
                }
            }

            return Task.FromResult(updateType);
        }

        /// <summary>
        /// Splits artist strings on commas and drops case-insensitive duplicates.
        /// </summary>
        public static string[] NormalizeArtists(IEnumerable<string> artists)
        {
            // Order is kept and the first spelling wins: if the split pieces are A, B and b, the
            // result is A and B. Contains scans the list each time, so the cost grows with the
            // square of the name count.
            var list = new List<string>();
            foreach (var raw in artists)
            {
                foreach (var name in TextMatch.SplitCommaSeparated(raw))
                {
                    if (!list.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        list.Add(name);
                    }
                }
            }

            return list.ToArray();
        }
    }
}
