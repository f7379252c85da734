/*
 * Supplies artist search results and artist lookups from Yandex Music to Jellyfin, using the
 * shared YandexMusicClient. Searches use the artist name only, and a null name is sent as an empty
 * string. ResolveArtistAsync tries a stored YandexMusicArtist ID first, then searches, scores the
 * hits with MatchScoring.FindBestArtist and fetches the winner again by ID. Image downloads go
 * through ImageResponseFactory, as in the album provider.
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
    /// Artist metadata and search from Яндекс Музыка.
    /// </summary>
    public partial class YandexMusicArtistProvider : IRemoteMetadataProvider<MusicArtist, ArtistInfo>, IHasOrder
    {
        private readonly YandexMusicClient _client;
        private readonly ILogger<YandexMusicArtistProvider> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="YandexMusicArtistProvider"/> class.
        /// </summary>
        public YandexMusicArtistProvider(YandexMusicClient client, ILogger<YandexMusicArtistProvider> logger)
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
            ArtistInfo searchInfo,
            CancellationToken cancellationToken)
        {
            var results = new List<RemoteSearchResult>();
            try
            {
                // Any failure other than cancellation is logged, and the results gathered up to
                // that point are returned instead of an exception.
                var artists = await _client.SearchArtistsAsync(searchInfo.Name ?? string.Empty, cancellationToken).ConfigureAwait(false);
                foreach (var artist in artists)
                {
                    // The image uses the artist's cover URI and falls back to its OgImage,
                    // requested at size 300; the ID key matches the YandexMusicArtist key read by
                    // the external-ID and URL providers.
                    results.Add(new RemoteSearchResult
                    {
                        Name = artist.Name,
                        ImageUrl = YandexMusicClient.BuildCoverUrl(artist.Cover?.Uri ?? artist.OgImage, 300),
                        ProviderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["YandexMusicArtist"] = artist.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        },
                        SearchProviderName = Name,
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Yandex Music artist search failed for {Name}", searchInfo.Name);
            }

            return results;
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> GetImageResponse(string url, CancellationToken cancellationToken)
        {
            return ImageResponseFactory.FromUrlAsync(_client, url, cancellationToken);
        }

        private async Task<ArtistDto?> ResolveArtistAsync(ArtistInfo info, CancellationToken cancellationToken)
        {
            var id = Mapping.GetId(info.ProviderIds, "YandexMusicArtist");
            if (id is not null)
            {
                // When the lookup by stored ID returns null, the method goes on to a name search
                // rather than giving up.
                var direct = await _client.GetArtistAsync(id.Value, cancellationToken).ConfigureAwait(false);
                if (direct is not null)
                {
                    return direct;
                }
            }

            var artists = await _client.SearchArtistsAsync(info.Name ?? string.Empty, cancellationToken).ConfigureAwait(false);
            var match = MatchScoring.FindBestArtist(artists, info.Name);
            if (match is null)
            {
                return null;
            }

            // A search hit is fetched again by ID to get the full record; if that fetch returns
            // null, the search hit itself is returned, so a found match is not lost at this step.
            return await _client.GetArtistAsync(match.Id, cancellationToken).ConfigureAwait(false) ?? match;
        }
    }
}
