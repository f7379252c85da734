using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// External ID for album links (YandexMusicAlbum).
    /// </summary>
    public class YandexMusicAlbumExternalId : IExternalId
    {
        /// <inheritdoc />
        public string ProviderName => "Yandex Music";

        /// <inheritdoc />
        public string Key => "YandexMusicAlbum";

        /// <inheritdoc />
        public ExternalIdMediaType? Type => ExternalIdMediaType.Album;

        /// <inheritdoc />
        public bool Supports(IHasProviderIds item) => item is MediaBrowser.Controller.Entities.Audio.MusicAlbum;
    }
}
