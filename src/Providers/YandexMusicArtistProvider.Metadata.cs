/*
 * Fills a Jellyfin artist from Yandex Music in the same steps as the album provider. Nothing is
 * returned while artist metadata is off or no token is set, and an unmatched name is logged at
 * debug level and gives an empty result. A match is mapped through Mapping.ToMusicArtist.
 */
using Jellyfin.Plugin.YandexMusic.Configuration;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Providers;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// Artist metadata: the setting and token checks, then the resolved artist mapped.
    /// </summary>
    public partial class YandexMusicArtistProvider
    {
        /// <inheritdoc />
        public async Task<MetadataResult<MusicArtist>> GetMetadata(ArtistInfo info, CancellationToken cancellationToken)
        {
            var result = new MetadataResult<MusicArtist>();
            var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
            if (!config.EnableArtistMetadata || !YandexMusicClient.HasToken)
            {
                return result;
            }

            // Unlike the album resolver, the artist resolver takes only the lookup info and no
            // configuration.
            var artist = await ResolveArtistAsync(info, cancellationToken).ConfigureAwait(false);
            if (artist is null)
            {
                _logger.LogDebug("No Yandex Music artist match for \"{Name}\"", info.Name);
                return result;
            }

            result.HasMetadata = true;
            result.Item = Mapping.ToMusicArtist(artist);
            return result;
        }
    }
}
