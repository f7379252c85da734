/*
 * Drives each provider, the controller and the settings page through the shared fixture against
 * the stub's fixed catalogue and checks the values each one produces. Two tracks titled "Маяк" by
 * different artists (tracks 301 on album 201 and one on album 203) recur, so several tests prove
 * the artist decides the match. The sign-out test signs back in before it finishes, keeping the
 * shared token for later tests.
 */
using Jellyfin.Plugin.YandexMusic.Api;
using Jellyfin.Plugin.YandexMusic.Providers;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Lyrics;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.YandexMusic.Tests;

/// <summary>One test a job, through the plugin as the host stand-in joins it.</summary>
[Collection("jellyfin")]
public class JobTests(JellyfinFixture host)
{
    [Fact]
    public async Task SongMetadataMatchesTheRightOfTwoSameTitledTracks()
    {
        // A 241-second tagged file; the song job receives both its path and the item's name and
        // artists.
        var path = host.AudioFile("lighthouse.wav", 241, "Маяк", "Северный Ветер");
        // The other "Маяк", by a different artist, sits on album 203; getting ids 301, 201 and 101
        // proves the artist chose between them.
        var result = await host.Get<YandexMusicSongProvider>().GetMetadata(new SongInfo { Name = "Маяк", Artists = ["Северный Ветер"], Path = path }, default);

        Assert.True(result.HasMetadata);
        var item = result.Item;
        Assert.Equal(("Маяк", "301", "201", "101"), (item.Name, item.GetProviderId(YandexProviderIds.Track), item.GetProviderId(YandexProviderIds.Album), item.GetProviderId(YandexProviderIds.Artist)));
        Assert.Equal(["Северный Ветер"], item.Artists);
        Assert.Equal(["Северный Ветер"], item.AlbumArtists);
        // Year, disc number and position within the disc, in that order.
        Assert.Equal((2019, 1, 1), (item.ProductionYear, item.ParentIndexNumber, item.IndexNumber));
        Assert.Equal(["Русский рок"], item.Genres);
        Assert.Equal(["Полярный звук"], item.Studios);
        // Credits are written to the overview as one line per role, with names of the same role
        // joined by commas.
        Assert.Equal("composer: Иван Седов, Мария Лед\nlyricist: Иван Седов", item.Overview);
    }

    [Fact]
    public async Task IdentifySearchesByTheFileTags()
    {
        // The item name "track01" is useless for a search, so a match on "Лёд" can only come from
        // the title and artist tags inside the file.
        var path = host.AudioFile("track01.wav", 198, "Лёд", "Северный Ветер");
        var results = await host.Get<YandexMusicSongProvider>().GetSearchResults(new SongInfo { Name = "track01", Path = path }, default);

        var first = results.First();
        Assert.Equal(("Лёд", "302"), (first.Name, first.ProviderIds[YandexProviderIds.Track]));
        // Search results carry a 300x300 cover of the track's album, built from the stub's
        // address.
        Assert.Equal($"{host.StubUrl}/covers/album-201/300x300", first.ImageUrl);
    }

    [Fact]
    public async Task AlbumMetadata()
    {
        // The album is found from its name and album artist alone, with no file path.
        var result = await host.Get<YandexMusicAlbumProvider>().GetMetadata(new AlbumInfo { Name = "Огни", AlbumArtists = ["Полярная Ночь"] }, default);

        Assert.True(result.HasMetadata);
        var album = result.Item;
        Assert.Equal(("Огни", 2021, "203", "102"), (album.Name, album.ProductionYear, album.GetProviderId(YandexProviderIds.Album), album.GetProviderId(YandexProviderIds.Artist)));
        Assert.Equal(["Полярная Ночь"], album.AlbumArtists);
        Assert.Equal(["Электроника"], album.Genres);
        // Both labels of the album become studios, in the order given.
        Assert.Equal(["Ночной эфир", "Север Рекордс"], album.Studios);
    }

    [Fact]
    public async Task AlbumSearch()
    {
        // The title "Маяк" also belongs to a track on album 203, yet only one album comes back,
        // that of the given artist.
        var results = await host.Get<YandexMusicAlbumProvider>().GetSearchResults(new AlbumInfo { Name = "Маяк", AlbumArtists = ["Северный Ветер"] }, default);

        var album = Assert.Single(results);
        Assert.Equal(("Маяк", 2019, "Северный Ветер", "201"), (album.Name, album.ProductionYear, album.Artists.Single().Name, album.ProviderIds[YandexProviderIds.Album]));
    }

    [Fact]
    public async Task ArtistMetadata()
    {
        // The lowercase query still yields the catalogue spelling, so name matching ignores case.
        var result = await host.Get<YandexMusicArtistProvider>().GetMetadata(new ArtistInfo { Name = "полярная ночь" }, default);

        Assert.True(result.HasMetadata);
        Assert.Equal(("Полярная Ночь", "Электронный дуэт из Мурманска.", "102"), (result.Item.Name, result.Item.Overview, result.Item.GetProviderId(YandexProviderIds.Artist)));
        Assert.Equal(["Электроника", "Эмбиент"], result.Item.Genres);
    }

    [Fact]
    public async Task ArtistSearch()
    {
        var artist = Assert.Single(await host.Get<YandexMusicArtistProvider>().GetSearchResults(new ArtistInfo { Name = "Moroz" }, default));

        Assert.Equal(("Moroz", "103", $"{host.StubUrl}/covers/artist-103/300x300"), (artist.Name, artist.ProviderIds[YandexProviderIds.Artist], artist.ImageUrl));
    }

    [Fact]
    public async Task CoversForTracksAlbumsAndArtists()
    {
        var images = host.Get<YandexMusicImageProvider>();

        // A track's image is its album's cover at 1000x1000, and the artist picks album 203 over
        // album 201.
        var track = Assert.Single(await images.GetImages(new Audio { Name = "Маяк", Artists = ["Полярная Ночь"] }, default));
        Assert.Equal($"{host.StubUrl}/covers/album-203/1000x1000", track.Url);
        var album = Assert.Single(await images.GetImages(new MusicAlbum { Name = "Маяк", AlbumArtists = ["Северный Ветер"] }, default));
        Assert.Equal($"{host.StubUrl}/covers/album-201/1000x1000", album.Url);
        var artist = (await images.GetImages(new MusicArtist { Name = "Северный Ветер" }, default)).ToList();
        // Artist images come as one primary cover followed by two backdrops.
        Assert.Equal([ImageType.Primary, ImageType.Backdrop, ImageType.Backdrop], artist.Select(i => i.Type));
        Assert.Equal($"{host.StubUrl}/covers/artist-101-live/1000x1000", artist[1].Url);

        // The image is fetched through the provider's HTTP path; the body is checked by the PNG
        // signature letters at bytes 1 to 3, separately from the content type header.
        using var image = await images.GetImageResponse(artist[0].Url, default);
        Assert.Equal("image/jpeg", image.Content.Headers.ContentType?.MediaType);
        Assert.Equal("PNG"u8.ToArray(), (await image.Content.ReadAsByteArrayAsync())[1..4]);
        // A missing cover comes back as a 404 response rather than an exception.
        using var missing = await host.Get<YandexMusicSongProvider>().GetImageResponse($"{host.StubUrl}/nothing", default);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task LyricsSearchPrefersSyncedAndFetchesById()
    {
        var lyrics = host.Get<YandexMusicLyricProvider>();
        // Of the lyrics the stub holds for this track, the synced LRC form is the one returned,
        // and its id is the track id.
        var found = Assert.Single(await lyrics.SearchAsync(new LyricSearchRequest { SongName = "Маяк", ArtistNames = ["Северный Ветер"] }, default));

        Assert.Equal(("301", "lrc", true), (found.Id, found.Lyrics.Format, found.Metadata.IsSynced));
        // Fetching by that id returns the same LRC text, which begins with a timestamp line.
        var byId = await lyrics.GetLyricsAsync(found.Id, default);
        Assert.StartsWith("[00:12.00]Свет маяка", new StreamReader(byId!.Stream).ReadToEnd());
    }

    [Fact]
    public async Task CustomProviderAppliesWhatTheSongJobFound()
    {
        var path = host.AudioFile("lighthouse-tagged.wav", 241, "Маяк", "Северный Ветер");
        // This call runs the song job on the file; the custom provider below then works on a fresh
        // item that shares only the path and name.
        await host.Get<YandexMusicSongProvider>().GetMetadata(new SongInfo { Name = "Маяк", Artists = ["Северный Ветер"], Path = path }, default);
        // The item starts with a reversed artist name, a placeholder album artist and a foreign
        // genre, all of which must be replaced.
        var item = new Audio { Path = path, Name = "Маяк", Artists = ["Ветер Северный"], AlbumArtists = ["Various"], Genres = ["Rock"] };

        var update = await host.Get<YandexMusicAudioCustomProvider>().FetchAsync(item, null!, default);

        // The flag reports that the item changed, so the values below were written by FetchAsync.
        Assert.True(update.HasFlag(ItemUpdateType.MetadataEdit));
        Assert.Equal(["Северный Ветер"], item.Artists);
        Assert.Equal(["Северный Ветер"], item.AlbumArtists);
        Assert.Equal(["Русский рок"], item.Genres);
        Assert.Equal(("301", "201", "101"), (item.GetProviderId(YandexProviderIds.Track), item.GetProviderId(YandexProviderIds.Album), item.GetProviderId(YandexProviderIds.Artist)));
    }

    [Fact]
    public void LinksAndIdKeys()
    {
        var links = new YandexMusicExternalUrlProvider();
        var track = new Audio();
        track.SetProviderId(YandexProviderIds.Track, "301");
        track.SetProviderId(YandexProviderIds.Album, "201");
        var artist = new MusicArtist();
        artist.SetProviderId(YandexProviderIds.Artist, "101");

        // The track link needs both the album id and the track id; the artist link needs only the
        // artist id.
        Assert.Equal(["https://music.yandex.ru/album/201/track/301"], links.GetExternalUrls(track));
        Assert.Equal(["https://music.yandex.ru/artist/101"], links.GetExternalUrls(artist));
        // Each external id type must use the same key the providers write ids under.
        Assert.Equal(
            [YandexProviderIds.Track, YandexProviderIds.Album, YandexProviderIds.Artist],
            [host.Get<YandexMusicTrackExternalId>().Key, host.Get<YandexMusicAlbumExternalId>().Key, host.Get<YandexMusicArtistExternalId>().Key]);
    }

    [Fact]
    public async Task SignInSavesTheToken()
    {
        var result = await host.SignInAsync();

        Assert.Equal("ok", result.Status);
        // The token is kept both in memory and in the configuration file on disk.
        Assert.Equal(result.Token, Plugin.Instance!.Configuration.Token);
        Assert.Contains(result.Token, File.ReadAllText(Plugin.Instance.ConfigurationFilePath));
    }

    [Fact]
    public async Task Status()
    {
        var status = (await host.Controller().Status(default)).Value!;

        // Right after the fixture's sign-in both flags are true and no error is reported.
        Assert.Equal(new StatusResult(true, true, null), status);
    }

    [Fact]
    public void RepairDeletesLibraryFoldersWithoutLocations()
    {
        // Library folders live under root/default in the data directory; a folder holding a
        // .mblink file has a location and is kept, one without is deleted.
        var views = Path.Combine(host.DataDir, "root", "default");
        Directory.CreateDirectory(Path.Combine(views, "Music"));
        File.WriteAllText(Path.Combine(views, "Music", "music.mblink"), "/srv/music");
        Directory.CreateDirectory(Path.Combine(views, "Broken"));

        var result = host.Controller().RepairLibraries().Value!;

        Assert.Equal(["Broken"], result.Deleted);
        Assert.Equal(["Music"], result.Remaining);
        Assert.False(Directory.Exists(Path.Combine(views, "Broken")));
    }

    [Fact]
    public async Task SignOutEmptiesTheTokenAndStopsTheMetadataJobs()
    {
        // The finally block signs in again so the tests after this one still have a token.
        try
        {
            Assert.IsType<NoContentResult>(host.Controller().Logout());

            Assert.Equal(string.Empty, Plugin.Instance!.Configuration.Token);
            // With the token gone the song job finds nothing, even for a track that otherwise
            // matches.
            Assert.False((await host.Get<YandexMusicSongProvider>().GetMetadata(new SongInfo { Name = "Маяк", Artists = ["Северный Ветер"] }, default)).HasMetadata);
        }
        finally
        {
            await host.SignInAsync();
        }
    }

    [Fact]
    public void SettingsPageCoversEverySettingAndButton()
    {
        var page = Plugin.Instance!.GetPages().Single();
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
        var html = new StreamReader(stream!).ReadToEnd();

        // Every configuration property except the two listed must have an element with its name as
        // id on the page.
        var settings = typeof(Configuration.PluginConfiguration).GetProperties().Select(p => p.Name).Except(["Token", "OrganizeTargetPath"]);
        Assert.All(settings, name => Assert.Contains($"id=\"{name}\"", html, StringComparison.Ordinal));
        Assert.Contains(Plugin.Instance.Id.ToString(), html, StringComparison.Ordinal);
        // The trailing quote in the first entry tells the start call apart from the poll call,
        // whose path shares the same prefix.
        Assert.All(["YandexMusic/DeviceCode'", "YandexMusic/DeviceCode/Poll", "YandexMusic/Status", "YandexMusic/Logout", "YandexMusic/RepairLibraries", "updatePluginConfiguration"], call => Assert.Contains(call, html, StringComparison.Ordinal));
    }
}
