using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// External ID for artist links (YandexMusicArtist).
    /// </summary>
    public class YandexMusicArtistExternalId : IExternalId
    {
        /// <inheritdoc />
        public string ProviderName => "Yandex Music";

        /// <inheritdoc />
        public string Key => "YandexMusicArtist";

        /// <inheritdoc />
        public ExternalIdMediaType? Type => ExternalIdMediaType.Artist;

        /// <inheritdoc />
        public bool Supports(IHasProviderIds item) => item is MediaBrowser.Controller.Entities.Audio.MusicArtist;
    }
}
