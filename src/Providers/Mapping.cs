using System.Globalization;
using Jellyfin.Plugin.YandexMusic.Configuration;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.YandexMusic.Providers;

/// <summary>
/// Reads stored service ids, and turns service DTOs into Jellyfin items as the settings allow.
/// </summary>
public static class Mapping
{
    private static PluginConfiguration Config => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    /// <summary>The id stored under <paramref name="key"/>, or null when it is missing or not a number.</summary>
    public static long? GetId(IReadOnlyDictionary<string, string>? providerIds, string key)
        => providerIds is not null
           && providerIds.TryGetValue(key, out var value)
           && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : null;

    public static long? GetId(IHasProviderIds item, string key) => GetId(item.ProviderIds, key);

    /// <summary>The song job's result; the album details, when given, win over the track's first album.</summary>
    public static Audio ToAudio(TrackDto track, int? discNumber, int? trackNumber, AlbumDto? albumDetails, List<CreditDto>? credits)
    {
        var config = Config;
        var album = albumDetails ?? track.Albums.FirstOrDefault();
        var audio = new Audio
        {
            Name = track.Title,
            Artists = Names(track.Artists),
            AlbumArtists = Names(album?.Artists is { Count: > 0 } ? album.Artists : track.Artists),
            IndexNumber = trackNumber,
            ParentIndexNumber = discNumber
        };

        if (config.UseYandexAlbumName)
        {
            audio.Album = album?.Title;
        }

        ApplyRelease(audio, album, config);

        // One "role: name, name" line a role; the song job fetches credits only when they are enabled.
        if (credits is { Count: > 0 })
        {
            audio.Overview = string.Join('\n', credits.GroupBy(c => c.Role).Select(g => $"{g.Key}: {string.Join(", ", g.Select(c => c.Name))}"));
        }

        SetId(audio, YandexProviderIds.Track, track.Id);
        SetId(audio, YandexProviderIds.Album, album?.Id);
        SetId(audio, YandexProviderIds.Artist, track.Artists.FirstOrDefault()?.Id);
        return audio;
    }

    public static MusicAlbum ToMusicAlbum(AlbumDto album)
    {
        var item = new MusicAlbum { Name = album.Title, AlbumArtists = Names(album.Artists) };
        ApplyRelease(item, album, Config);
        SetId(item, YandexProviderIds.Album, album.Id);
        SetId(item, YandexProviderIds.Artist, album.Artists.FirstOrDefault()?.Id);
        return item;
    }

    public static MusicArtist ToMusicArtist(ArtistDto artist)
    {
        var item = new MusicArtist { Name = artist.Name, Overview = artist.Description?.Text };
        if (Config.EnableGenres)
        {
            item.Genres = GenreNameMap.NormalizeAll(artist.Genres);
        }

        SetId(item, YandexProviderIds.Artist, artist.Id);
        return item;
    }

    /// <summary>Year, genre and labels of a release, each as its setting allows.</summary>
    private static void ApplyRelease(BaseItem item, AlbumDto? album, PluginConfiguration config)
    {
        if (album is null)
        {
            return;
        }

        if (config.UseYandexYear)
        {
            item.ProductionYear = album.Year;
        }

        if (config.EnableGenres && !string.IsNullOrWhiteSpace(album.Genre))
        {
            item.Genres = GenreNameMap.NormalizeAll([album.Genre]);
        }

        if (config.EnableLabels)
        {
            item.Studios = album.Labels.Select(l => l.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
        }
    }

    private static string[] Names(IEnumerable<ArtistDto> artists)
        => artists.Select(a => a.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();

    private static void SetId(BaseItem item, string key, long? id)
    {
        if (id is not null)
        {
            item.SetProviderId(key, id.Value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
