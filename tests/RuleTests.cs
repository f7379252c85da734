/*
 * Covers the branches behind the jobs: disc-relative track positions, settings that switch single
 * parts or whole jobs off, search fallbacks, lyric fallbacks, each device poll outcome, an
 * unreachable service, tag normalization without cached values, and the client's null answers.
 * Tests that change shared state restore it in finally blocks, since every class in the collection
 * shares one fixture.
 */
using Jellyfin.Plugin.YandexMusic.Api;
using Jellyfin.Plugin.YandexMusic.Configuration;
using Jellyfin.Plugin.YandexMusic.Providers;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Lyrics;

namespace Jellyfin.Plugin.YandexMusic.Tests;

/// <summary>The rules, branches and error paths the jobs rest on, through the joined plugin.</summary>
[Collection("jellyfin")]
public class RuleTests(JellyfinFixture host)
{
    [Fact]
    public async Task SongPositionCountsWithinTheDiscItIsOn()
    {
        // Track 304 is the second track on disc 2, so its position counts within that disc rather
        // than across the album.
        var result = await host.Get<YandexMusicSongProvider>().GetMetadata(new SongInfo { Name = "Дорога домой", Artists = ["Северный Ветер", "Moroz"] }, default);

        Assert.Equal(("304", 2, 2), (result.Item.GetProviderId(YandexProviderIds.Track), result.Item.ParentIndexNumber, result.Item.IndexNumber));
    }

    [Fact]
    public async Task SettingsSwitchTheSongJobsParts()
    {
        // Only the album name stays on; the year and credits (and so the overview), genres and
        // labels are all switched off.
        var item = await WithSettings(
            c => (c.UseYandexAlbumName, c.UseYandexYear, c.EnableGenres, c.EnableLabels, c.EnableCredits) = (true, false, false, false, false),
            async () => (await host.Get<YandexMusicSongProvider>().GetMetadata(new SongInfo { Name = "Маяк", Artists = ["Северный Ветер"] }, default)).Item);

        Assert.Equal(("Маяк", null, null), (item.Album, item.ProductionYear, item.Overview));
        Assert.Empty(item.Genres);
        Assert.Empty(item.Studios);
    }

    [Fact]
    public async Task EachEnableSettingSwitchesItsJobOff()
    {
        // All five enable switches are off together, and each job must then yield nothing on input
        // that otherwise matches.
        await WithSettings(
            c => (c.EnableSongMetadata, c.EnableAlbumMetadata, c.EnableArtistMetadata, c.EnableImages, c.EnableLyrics) = (false, false, false, false, false),
            async () =>
            {
                Assert.False((await host.Get<YandexMusicSongProvider>().GetMetadata(new SongInfo { Name = "Маяк", Artists = ["Северный Ветер"] }, default)).HasMetadata);
                Assert.False((await host.Get<YandexMusicAlbumProvider>().GetMetadata(new AlbumInfo { Name = "Огни" }, default)).HasMetadata);
                Assert.False((await host.Get<YandexMusicArtistProvider>().GetMetadata(new ArtistInfo { Name = "Moroz" }, default)).HasMetadata);
                Assert.Empty(await host.Get<YandexMusicImageProvider>().GetImages(new MusicArtist { Name = "Moroz" }, default));
                Assert.Empty(await host.Get<YandexMusicLyricProvider>().SearchAsync(new LyricSearchRequest { SongName = "Snow", ArtistNames = ["Moroz"] }, default));
                // The value is discarded; it only satisfies WithSettings's result type.
                return 0;
            });
    }

    [Fact]
    public async Task IdentifyFallsBackToTheFileNameThenTheItemNames()
    {
        var songs = host.Get<YandexMusicSongProvider>();
        // An untagged file named in "artist - title" form, so only its file name can identify it.
        var untagged = host.AudioFile("Полярная Ночь - Маяк.wav", 305);

        // The item name "01" is useless, so track 305 can only come from the file name.
        var byFileName = await songs.GetSearchResults(new SongInfo { Name = "01", Path = untagged }, default);
        var byItem = await songs.GetSearchResults(new SongInfo { Name = "Snow", Artists = ["Moroz"] }, default);

        Assert.Equal("305", byFileName.First().ProviderIds[YandexProviderIds.Track]);
        // Without a path, the item's own name and artists are searched.
        Assert.Equal("306", byItem.First().ProviderIds[YandexProviderIds.Track]);
    }

    [Fact]
    public async Task LyricsFallBackToTextThenTheSupplementAndSkipTracksWithoutAny()
    {
        var lyrics = host.Get<YandexMusicLyricProvider>();
        async Task<string?> Find(string song)
        {
            var found = (await lyrics.SearchAsync(new LyricSearchRequest { SongName = song, ArtistNames = ["Северный Ветер"] }, default)).SingleOrDefault();
            return found is null ? null : $"{found.Lyrics.Format}: {new StreamReader(found.Lyrics.Stream).ReadLine()}";
        }

        // "Лёд" has only plain text lyrics, "Берег" gets its lyrics from the supplement, and
        // "Дорога домой" has none, so no result comes back.
        Assert.Equal("txt: Лёд на реке", await Find("Лёд"));
        Assert.Equal("txt: Берег в тумане", await Find("Берег"));
        Assert.Null(await Find("Дорога домой"));
        // A non-numeric id gives null rather than an exception.
        Assert.Null(await lyrics.GetLyricsAsync("not-a-number", default));
    }

    [Fact]
    public async Task DevicePollAnswersBlankUnknownPendingRefusedAndExpiredCodes()
    {
        var controller = host.Controller();
        var token = Plugin.Instance!.Configuration.Token;
        async Task<DevicePollResult> Poll(string code) => (await controller.PollDeviceCode(new DevicePollRequest(code), default)).Value!;

        // Blank and unknown codes both read as expired.
        Assert.Equal("expired", (await Poll(" ")).Status);
        Assert.Equal("expired", (await Poll("unknown")).Status);
        var refused = (await controller.StartDeviceCode(default)).Value!;
        // Before anyone answers on the verification page the code is still pending.
        Assert.Equal("pending", (await Poll(refused.DeviceCode)).Status);
        await host.ConfirmAsync(refused.UserCode, "refuse");
        // A refusal gives an error with the stub's message and no token.
        Assert.Equal(new DevicePollResult("error", null!, "Пользователь отказал в доступе"), await Poll(refused.DeviceCode));
        var late = (await controller.StartDeviceCode(default)).Value!;
        // 2100 ms outlasts the two-second lifetime the fixture gives the stub.
        await Task.Delay(2100);
        Assert.Equal("expired", (await Poll(late.DeviceCode)).Status);
        // None of these outcomes may overwrite the saved token.
        Assert.Equal(token, Plugin.Instance.Configuration.Token);
    }

    [Fact]
    public async Task StatusReportsAnUnreachableService()
    {
        // Changed after the services were built, so the status call takes the service address at
        // call time; nothing listens on this loopback port.
        Environment.SetEnvironmentVariable("YANDEX_MUSIC_API_URL", "http://127.0.0.1:9");
        try
        {
            var status = (await host.Controller().Status(default)).Value!;

            Assert.False(status.Connected);
            Assert.NotNull(status.Error);
        }
        finally
        {
            // Restored so that later tests reach the stub again.
            Environment.SetEnvironmentVariable("YANDEX_MUSIC_API_URL", host.StubUrl);
        }
    }

    [Fact]
    public async Task CustomProviderWithoutCachedValuesNormalizesTheTags()
    {
        // The path was never matched by the song job, so only normalization can change these tags.
        var item = new Audio { Path = Path.Combine(host.DataDir, "never-matched.wav"), Artists = ["Moroz, Полярная Ночь", "moroz"], Genres = ["rusrock", "Русский рок"] };

        await host.Get<YandexMusicAudioCustomProvider>().FetchAsync(item, null!, default);

        // The comma-joined credit is split and the duplicate "moroz" is dropped, keeping the first
        // spelling.
        Assert.Equal(["Moroz", "Полярная Ночь"], item.Artists);
        Assert.Equal(["Moroz"], item.AlbumArtists);
        // "rusrock" is mapped to "Русский рок" and then collapses with the existing entry.
        Assert.Equal(["Русский рок"], item.Genres);
        // No ids are set when nothing was matched.
        Assert.Empty(item.ProviderIds);
    }

    [Fact]
    public async Task ClientAnswersNullForWhatTheCatalogueLacksAndBuildsCoverUrls()
    {
        var client = host.Get<YandexMusicClient>();

        // Id 999 is absent from the stub's catalogue, and track 304 has no text lyrics, so each
        // lookup answers null.
        Assert.Null(await client.GetTrackAsync(999, default));
        Assert.Null(await client.GetAlbumWithTracksAsync(999, default));
        Assert.Null(await client.GetArtistAsync(999, default));
        Assert.Null(await client.GetLyricsTextAsync(304, "TEXT", default));
        // The "%%" in the template becomes the size twice, joined by "x", and the https scheme is
        // prefixed; a blank template gives null.
        Assert.Equal("https://avatars.example/get/1/200x200", YandexMusicClient.BuildCoverUrl("avatars.example/get/1/%%", 200));
        Assert.Null(YandexMusicClient.BuildCoverUrl(" ", 200));
    }

    /// <summary>
    /// Swaps in a fresh configuration that keeps only the token, so every setting the change leaves
    /// alone is at its default, and puts the saved one back even when run throws.
    /// </summary>
    private static async Task<T> WithSettings<T>(Action<PluginConfiguration> change, Func<Task<T>> run)
    {
        var plugin = Plugin.Instance!;
        var saved = plugin.Configuration;
        var changed = new PluginConfiguration { Token = saved.Token };
        change(changed);
        plugin.UpdateConfiguration(changed);
        try
        {
            return await run();
        }
        finally
        {
            plugin.UpdateConfiguration(saved);
        }
    }
}
