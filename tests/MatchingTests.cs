/*
 * Exercises the matching functions directly, without the fixture: the floors that reject a
 * candidate whatever its other scores, the inclusive threshold, the duration windows that scale
 * with the tolerance, and the text rules beneath them. Expected confidences are compared to three
 * decimal places, so these tests pin the scoring weights exactly.
 */
using Jellyfin.Plugin.YandexMusic.Matching;
using Jellyfin.Plugin.YandexMusic.Yandex;

namespace Jellyfin.Plugin.YandexMusic.Tests;

/// <summary>The scoring floors, threshold and duration windows, and the text rules under them.</summary>
public class MatchingTests
{
    private static readonly string[] Wanted = ["Северный Ветер"];

    /// <summary>
    /// Builds a one-artist track; leaving the duration null lets a test leave duration out of the
    /// score.
    /// </summary>
    private static TrackDto Track(string title, string artist, long? durationMs = null)
        => new() { Title = title, DurationMs = durationMs, Artists = [new ArtistDto { Name = artist }] };

    [Fact]
    public void TitleAndArtistFloorsRejectWhateverElseMatches()
    {
        // Both runs have an exact duration and threshold 0, yet a wrong title or a wrong artist
        // alone still gives no match.
        Assert.Null(MatchScoring.FindBestTrack([Track("Берег", "Северный Ветер", 241000)], "Маяк", Wanted, 241000, 0, 12));
        Assert.Null(MatchScoring.FindBestTrack([Track("Маяк", "Moroz", 241000)], "Маяк", Wanted, 241000, 0, 12));
    }

    [Fact]
    public void WithoutArtistsTheTitleMustBeCloser()
    {
        var near = Track("Леди", "Северный Ветер");

        // "Леди" against "Лёд" passes at threshold 0.72 when the artist matches, but with no
        // artists given it fails even at threshold 0.
        Assert.NotNull(MatchScoring.FindBestTrack([near], "Лёд", Wanted, 0, 0.72, 12));
        Assert.Null(MatchScoring.FindBestTrack([near], "Лёд", [], 0, 0, 12));
    }

    [Fact]
    public void OnlyAWinnerAtTheThresholdIsReturned()
    {
        var track = Track("Маяк", "Северный Ветер");

        // An exact title and artist with no duration scores 0.901, which meets a threshold of
        // 0.901 but not 0.902, so the threshold is inclusive.
        Assert.Equal(0.901, MatchScoring.FindBestTrack([track], "Маяк", Wanted, 0, 0.901, 12)!.Value.Confidence, 3);
        Assert.Null(MatchScoring.FindBestTrack([track], "Маяк", Wanted, 0, 0.902, 12));
    }

    [Theory]
    [InlineData(246000, 12, 0.951)]
    [InlineData(251000, 12, 0.921)]
    [InlineData(261000, 12, 0.841)]
    [InlineData(271000, 12, 0.751)]
    [InlineData(242500, 1, 0.921)]
    public void DurationWindowsScaleWithTheTolerance(long localMs, int toleranceSeconds, double confidence)
    {
        var match = MatchScoring.FindBestTrack([Track("Маяк", "Северный Ветер", 241000)], "Маяк", Wanted, localMs, 0, toleranceSeconds);

        Assert.Equal(confidence, match!.Value.Confidence, 3);
    }

    [Fact]
    public void AlbumNeedsItsTitleAndYearDecidesATie()
    {
        AlbumDto Album(long id, string title, int year) => new() { Id = id, Title = title, Year = year, Artists = [new ArtistDto { Name = "Северный Ветер" }] };

        // A wrong album title gives no match even at threshold 0.4.
        Assert.Null(MatchScoring.FindBestAlbum([Album(1, "Огни", 2019)], "Маяк", Wanted, 2019, 0.4));
        // Two albums share title and artist, and the wanted year 2020 picks the second.
        Assert.Equal(2, MatchScoring.FindBestAlbum([Album(1, "Маяк", 2019), Album(2, "Маяк", 2020)], "Маяк", Wanted, 2020, 0.72)!.Value.Album.Id);
    }

    [Fact]
    public void ArtistNeedsACloseName()
    {
        ArtistDto[] artists = [new() { Id = 1, Name = "Северные Ветры" }, new() { Id = 2, Name = "СЕВЕРНЫЙ ВЕТЕР" }];

        // Case differences still match exactly, while the plural "Северные Ветры" is too far off
        // to match even as the only candidate.
        Assert.Equal(2, MatchScoring.FindBestArtist(artists, "Северный ветер").Id);
        Assert.Null(MatchScoring.FindBestArtist(artists[..1], "Северный ветер"));
        Assert.Null(MatchScoring.FindBestArtist(artists, " "));
    }

    [Fact]
    public void NormalizationDropsDecorationsAndFoldsYo()
    {
        // Case, punctuation, repeated spaces, bracketed parts and a "feat" credit with whatever
        // follows are all dropped, and ё becomes е.
        Assert.Equal("don t stop", TextMatch.Normalize("Don't  Stop! (feat. X) [Remastered]"));
        Assert.Equal("елка", TextMatch.Normalize("Ёлка feat Кто-то"));
        Assert.Equal(1.0, TextMatch.Similarity("Лёд", "ЛЕД"));
        // Two empty strings score 0, not 1.
        Assert.Equal(0, TextMatch.Similarity(string.Empty, string.Empty));
        // The inputs share two of three distinct words and score 2/3.
        Assert.Equal(2.0 / 3, TextMatch.Similarity("a b", "a b c"), 3);
    }

    [Fact]
    public void ArtistCreditsSplitOnJoinersButCommaSplittingKeepsBandNames()
    {
        Assert.Equal(["A", "B", "C", "D"], TextMatch.SplitArtists("A & B feat. C AND D"));
        // Comma splitting leaves an ampersand inside a name intact and drops the empty entry.
        Assert.Equal(["Flint & Steel", "X"], TextMatch.SplitCommaSeparated("Flint & Steel, , X"));
        // A wanted artist found anywhere in a comma-separated credit scores 1.0.
        Assert.Equal(1.0, TextMatch.ArtistSimilarity(["Nightwish"], ["Tarja, Floor Jansen, Nightwish"]));
    }
}
