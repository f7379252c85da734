/*
 * Fills a Jellyfin album from Yandex Music. GetMetadata returns an empty result, with HasMetadata
 * false and no item, when album metadata is switched off or no token is set. Otherwise it asks
 * ResolveAlbumAsync for a match, logs and returns empty when there is none, and maps a found album
 * through Mapping.ToMusicAlbum.
 */
using Jellyfin.Plugin.YandexMusic.Configuration;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Providers;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// Album metadata: the setting and token checks, then the resolved album mapped.
    /// </summary>
    public partial class YandexMusicAlbumProvider
    {
        /// <inheritdoc />
        public async Task<MetadataResult<MusicAlbum>> GetMetadata(AlbumInfo info, CancellationToken cancellationToken)
        {
            var result = new MetadataResult<MusicAlbum>();
            // With no loaded plugin instance, the defaults of a fresh PluginConfiguration decide
            // the switch.
            var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
            if (!config.EnableAlbumMetadata || !YandexMusicClient.HasToken)
            {
                return result;
            }

            var album = await ResolveAlbumAsync(info, config, cancellationToken).ConfigureAwait(false);
            if (album is null)
            {
                _logger.LogDebug("No Yandex Music album match for \"{Name}\"", info.Name);
                return result;
            }

            result.HasMetadata = true;
            result.Item = Mapping.ToMusicAlbum(album);
            return result;
        }
    }
}
