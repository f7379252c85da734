/*
 * Supplies album search results and album lookups from Yandex Music to the Jellyfin metadata
 * pipeline through the shared YandexMusicClient. GetSearchResults and ResolveAlbumAsync both get
 * their candidates from SearchAlbumsAsync, which queries by first album artist plus title and can
 * fall back to the title alone. ResolveAlbumAsync tries a stored YandexMusicAlbum ID first and
 * only searches and scores candidates when that ID is absent or its lookup returns null. Image
 * downloads are handed to ImageResponseFactory with the same client.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using Jellyfin.Plugin.YandexMusic.Matching;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Providers;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// Album metadata and search from Яндекс Музыка.
    /// </summary>
    public partial class YandexMusicAlbumProvider : IRemoteMetadataProvider<MusicAlbum, AlbumInfo>, IHasOrder
    {
        private readonly YandexMusicClient _client;
        private readonly ILogger<YandexMusicAlbumProvider> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="YandexMusicAlbumProvider"/> class.
        /// </summary>
        public YandexMusicAlbumProvider(YandexMusicClient client, ILogger<YandexMusicAlbumProvider> logger)
        {
            _client = client;
            _logger = logger;
        }

        /// <inheritdoc />
        public string Name => "Yandex Music";

        /// <inheritdoc />
        public int Order => 1;

        /// <inheritdoc />
        public async Task<IEnumerable<RemoteSearchResult>> GetSearchResults(
            AlbumInfo searchInfo,
            CancellationToken cancellationToken)
        {
            var results = new List<RemoteSearchResult>();
            try
            {
                // Exceptions from the search or from building a result are caught below, so the
                // caller gets whatever results were added before the failure, while cancellation
                // still propagates.
                var albums = await SearchAlbumsAsync(searchInfo, cancellationToken).ConfigureAwait(false);
                foreach (var album in albums)
                {
                    // The ID is written with the invariant culture under the key YandexMusicAlbum,
                    // the same key the external-ID and URL providers read, and the cover is
                    // requested at size 300.
                    results.Add(new RemoteSearchResult
                    {
                        Name = album.Title,
                        ProductionYear = album.Year,
                        Artists = album.Artists
                            .Select(static a => new RemoteSearchResult { Name = a.Name })
                            .ToArray(),
                        ImageUrl = YandexMusicClient.BuildCoverUrl(album.CoverUri, 300),
                        ProviderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["YandexMusicAlbum"] = album.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        },
                        SearchProviderName = Name,
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Yandex Music album search failed for {Name}", searchInfo.Name);
            }

            return results;
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> GetImageResponse(string url, CancellationToken cancellationToken)
        {
            return ImageResponseFactory.FromUrlAsync(_client, url, cancellationToken);
        }

        /// <summary>
        /// Returns the remote album for a local one, or null when neither the stored ID nor a
        /// scored search yields a candidate; the match threshold comes from the configuration
        /// passed in.
        /// </summary>
        private async Task<AlbumDto?> ResolveAlbumAsync(AlbumInfo info, Configuration.PluginConfiguration config, CancellationToken cancellationToken)
        {
            var id = Mapping.GetId(info.ProviderIds, "YandexMusicAlbum");
            if (id is not null)
            {
                // A stored ID whose lookup returns null does not end the resolve; control falls
                // through to the name search.
                var direct = await _client.GetAlbumAsync(id.Value, cancellationToken).ConfigureAwait(false);
                if (direct is not null)
                {
                    return direct;
                }
            }

            var albums = await SearchAlbumsAsync(info, cancellationToken).ConfigureAwait(false);
            // Candidates are scored against the title, album artists and year, and a search hit is
            // only used when FindBestAlbum returns a match under config.MatchThreshold.
            var match = MatchScoring.FindBestAlbum(
                albums,
                info.Name,
                info.AlbumArtists,
                info.Year,
                config.MatchThreshold);
            return match?.Album;
        }

        private async Task<List<AlbumDto>> SearchAlbumsAsync(AlbumInfo info, CancellationToken cancellationToken)
        {
            // Only the first album artist goes into the query, so for artist Kino and title Gruppa
            // Krovi the first query is Kino Gruppa Krovi.
            var artist = info.AlbumArtists?.FirstOrDefault();
            var query = string.IsNullOrWhiteSpace(artist)
                ? info.Name
                : $"{artist} {info.Name}";

            var albums = await _client.SearchAlbumsAsync(query, cancellationToken).ConfigureAwait(false);
            // An empty result from the first query is retried with the title alone; when the title
            // is blank, the empty list is returned without a retry.
            if (albums.Count == 0 && !string.IsNullOrWhiteSpace(info.Name))
            {
                albums = await _client.SearchAlbumsAsync(info.Name, cancellationToken).ConfigureAwait(false);
            }

            return albums;
        }
    }
}
