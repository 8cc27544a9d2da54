/*
 * Checks each job's result against fixed answers: Run<T>, given a job name and name=value
 * arguments, gives that job's result as T, and Host reaches the plugin's parts directly. Most
 * tests call one job and assert names, ids, types and order in what comes back. The last one
 * chains two steps: it takes an image address from one job and downloads it through the image
 * provider.
 */
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;
using Xunit;

namespace Tvdb.Tests;

// One test per job, run as the example runs it.
public class JobTests : PluginTest
{
    public JobTests(TvdbApiFixture api) : base(api)
    {
    }

    [Fact]
    public void PluginListsItselfWithItsThumb()
    {
        var plugin = Host.Part<BasePlugin>();
        // Only the first eight bytes are read; ReadExactly throws if the stream is shorter.
        var thumb = new byte[8];
        ((IHasThumbImage)plugin).GetThumbImage().ReadExactly(thumb);

        Assert.Equal("TheTVDB", plugin.Name);
        Assert.Equal(new Guid("7FB7FF5E-5407-4F74-8990-B7AA643085D2"), plugin.Id);
        // Each byte is cast to a char so the eight bytes can be compared with the PNG file
        // signature as a string.
        Assert.Equal("\x89PNG\r\n\x1a\n", string.Concat(thumb.Select(b => (char)b)));
    }

    [Fact]
    public void ExternalIdsLinkEachItemToTheTvdb()
    {
        // Single throws unless exactly one external id supports the item, so each kind here must
        // have exactly one. The id is put in with Replace rather than string.Format.
        string? Link(BaseItem item) => Host.Parts.OfType<IExternalId>().Single(e => e.Supports(item)).UrlFormatString?.Replace("{0}", "70001");

        Assert.Equal("https://thetvdb.com/?tab=series&id=70001", Link(new Series()));
        Assert.Equal("https://thetvdb.com/?tab=episode&id=70001", Link(new Episode()));
        Assert.Equal("https://thetvdb.com/dereferrer/movie/70001", Link(new Movie()));
        Assert.Equal("https://thetvdb.com/people/70001", Link(new Person()));
        // Season still needs exactly one supporting external id for Single to succeed. That id's
        // UrlFormatString is null, so the link is null.
        Assert.Null(Link(new Season()));
    }

    [Fact]
    public async Task SeriesSearchFindsByNameInTheLookupsLanguage()
    {
        // Only part of the German name is given, and the one match is expected to carry the full
        // German title.
        var results = (await Run<IEnumerable<RemoteSearchResult>>("series-search", "name=Leuchtturmwärter", "language=de")).ToList();

        var result = Assert.Single(results);
        Assert.Equal("Die Leuchtturmwärter", result.Name);
        Assert.Equal("70001", result.GetProviderId(MetadataProviders.Tvdb));
        Assert.Equal(2015, result.ProductionYear);
    }

    [Fact]
    public async Task SeriesMetadataCarriesNamesIdsRatingAndCast()
    {
        // A language and a country are both passed, so names come in German and the rating is the
        // one for DE.
        var result = await Run<MetadataResult<Series>>("series", "tvdb=70001", "language=de", "country=DE");

        var series = result.Item;
        Assert.True(result.HasMetadata);
        Assert.Equal("Die Leuchtturmwärter", series.Name);
        Assert.StartsWith("Two siblings", series.Overview);
        Assert.Equal(SeriesStatus.Ended, series.Status);
        Assert.Equal(new DateTimeOffset(2016, 12, 21, 0, 0, 0, TimeSpan.Zero), series.EndDate);
        Assert.Equal("tt9000001", series.GetProviderId(MetadataProviders.Imdb));
        Assert.Equal("90001", series.GetProviderId(MetadataProviders.Tmdb));
        Assert.Equal("SH0011223344", series.GetProviderId(MetadataProviders.Zap2It));
        Assert.Equal("12", series.OfficialRating);
        Assert.Equal(new[] { "Drama", "Mystery" }, series.Genres);
        // Ordered by sort; the writer and the guest star of one episode are left out.
        Assert.Equal(new[] { "Elena Voss", "Jonas Hale", "Ruth Adler" }, result.People.Select(p => p.Name));
        // Types are checked in the same order as the names above, so the third person, the
        // director, sorts after the two actors.
        Assert.Equal(new[] { PersonType.Actor, PersonType.Actor, PersonType.Director }, result.People.Select(p => p.Type));

        // A series that TheTVDB gives no genre or company list.
        var unlisted = await Run<MetadataResult<Series>>("series", "tvdb=70002");
        Assert.True(unlisted.HasMetadata);
        // Empty needs Genres to be a non-null array; with no genre list the item keeps its empty
        // default.
        Assert.Empty(unlisted.Item.Genres);
    }

    [Fact]
    public async Task EpisodeListHasEveryPageInTheLookupsLanguage()
    {
        var episodes = await Run<RemoteSearchResult[]>("episodes", "tvdb=70001", "language=de");

        // Fourteen episodes over both seasons are expected, which needs every page of the list to
        // be fetched.
        Assert.Equal(14, episodes.Length);
        Assert.Equal("Ankunft", episodes.Single(e => e.ParentIndexNumber == 1 && e.IndexNumber == 1).Name);
        // Episode 1x3 is expected under an English name while its neighbours are German, so the
        // list can mix languages from one episode to the next.
        Assert.Equal("Fog Signal", episodes.Single(e => e.ParentIndexNumber == 1 && e.IndexNumber == 3).Name);
        Assert.Equal("Letzte Wache", episodes.Single(e => e.ParentIndexNumber == 2 && e.IndexNumber == 6).Name);
    }

    [Fact]
    public async Task SeasonIsFoundByItsNumberInTheDvdOrder()
    {
        // No season id is given; the season is found from the series id, the number and the DVD
        // order. Its expected id, 700021, differs from 700011, which the season-images test gets
        // for the same season in the default order.
        var result = await Run<MetadataResult<Season>>("season", "series=70001", "season=1", "order=dvd", "language=de");

        Assert.True(result.HasMetadata);
        Assert.Equal("700021", result.Item.GetProviderId(MetadataProviders.Tvdb));
        Assert.Equal("Teil Eins", result.Item.Name);
        Assert.Equal("Die ersten sechs Folgen auf DVD.", result.Item.Overview);
    }

    [Fact]
    public async Task EpisodeMetadataCarriesItsIdsAndPeople()
    {
        // The episode is looked up by series id and season and episode numbers alone.
        var result = await Run<MetadataResult<Episode>>("episode", "series=70001", "season=1", "episode=1", "language=de");

        var episode = result.Item;
        Assert.Equal("Ankunft", episode.Name);
        Assert.Equal("Mara übernimmt den Posten auf einem Felsen vor der Küste.", episode.Overview);
        // The runtime is compared as ticks: 50 minutes is 30,000,000,000 ticks.
        Assert.Equal(TimeSpan.FromMinutes(50).Ticks, episode.RunTimeTicks);
        Assert.Equal("700101", episode.GetProviderId(MetadataProviders.Tvdb));
        Assert.Equal("tt9000101", episode.GetProviderId(MetadataProviders.Imdb));
        Assert.Equal(new[] { "Ruth Adler", "Felix Brandt" }, result.People.Select(p => p.Name));
        // The second person on the episode is its guest star, after the episode's director.
        Assert.Equal(PersonType.GuestStar, result.People[1].Type);
    }

    [Fact]
    public async Task EpisodeSearchAnswersTheEpisode()
    {
        // With no language passed, the episode's name is expected in English.
        var results = await Run<IEnumerable<RemoteSearchResult>>("episode-search", "series=70001", "season=2", "episode=3");

        var result = Assert.Single(results);
        Assert.Equal("The Storm", result.Name);
        Assert.Equal("700203", result.GetProviderId(MetadataProviders.Tvdb));
    }

    [Fact]
    public async Task MovieIsSearchedAndDescribed()
    {
        var found = Assert.Single(await Run<IEnumerable<RemoteSearchResult>>("movie-search", "name=hafenlichter", "language=de"));
        // The id from the search feeds the movie job, so both jobs are checked together. The
        // lower-case search name is expected to match the capitalised title.
        var result = await Run<MetadataResult<Movie>>("movie", "tvdb=" + found.GetProviderId(MetadataProviders.Tvdb), "language=de", "country=DE");

        var movie = result.Item;
        Assert.Equal("Hafenlichter", found.Name);
        Assert.Equal("Hafenlichter", movie.Name);
        Assert.Equal(2019, movie.ProductionYear);
        Assert.Equal("12", movie.OfficialRating);
        Assert.Equal(new[] { "https://www.youtube.com/watch?v=harbour-lights-de" }, movie.RemoteTrailers);
        Assert.Equal(new[] { "North Coast Pictures" }, movie.Studios);
        Assert.Equal("tt9100001", movie.GetProviderId(MetadataProviders.Imdb));
        Assert.Equal(new[] { "Elena Voss", "Ruth Adler" }, result.People.Select(p => p.Name));
    }

    [Fact]
    public async Task PersonMetadataComesByTheTvdbId()
    {
        var result = await Run<MetadataResult<Person>>("person", "tvdb=60003");

        Assert.Equal("Ruth Adler", result.Item.Name);
        // Emby keeps a person's birth and death dates in PremiereDate and EndDate, and the
        // birthplace goes into ProductionLocations.
        Assert.Equal(new DateTimeOffset(1950, 1, 5, 0, 0, 0, TimeSpan.Zero), result.Item.PremiereDate);
        Assert.Equal(new DateTimeOffset(2020, 6, 1, 0, 0, 0, TimeSpan.Zero), result.Item.EndDate);
        Assert.Equal(new[] { "Vienna, Austria" }, result.Item.ProductionLocations);
    }

    [Fact]
    public async Task SeriesImagesHaveTheirTypes()
    {
        var images = await Run<List<RemoteImageInfo>>("series-images", "tvdb=70001");

        Assert.Equal(new[] { ImageType.Banner, ImageType.Primary, ImageType.Primary, ImageType.Backdrop, ImageType.Art, ImageType.Logo }, images.Select(i => i.Type));
        // images[1] is the first of the two Primary images in the order asserted above.
        var poster = images[1];
        Assert.EndsWith("/images/series-70001-poster.png", poster.Url);
        Assert.EndsWith("/images/series-70001-poster-thumb.png", poster.ThumbnailUrl);
        // The tuple compares width, height and rating in one assertion.
        Assert.Equal((680, 1000, 40.0), (poster.Width, poster.Height, poster.CommunityRating));
        // The backdrop alone has no language, so it gets null.
        Assert.Equal(new[] { "en", "en", "de", null, "en", "en" }, images.Select(i => i.Language));
    }

    [Fact]
    public async Task SeasonImagesAreThoseOfTheSeason()
    {
        var images = await Run<List<RemoteImageInfo>>("season-images", "series=70001", "season=1");

        Assert.Equal(new[] { ImageType.Primary, ImageType.Banner }, images.Select(i => i.Type));
        // No order is given here, so season 1 of series 70001 maps to id 700011.
        Assert.EndsWith("/images/season-700011-poster.png", images[0].Url);
    }

    [Fact]
    public async Task EpisodeImageIsTheEpisodesOwn()
    {
        var image = Assert.Single(await Run<List<RemoteImageInfo>>("episode-images", "series=70001", "season=1", "episode=2"));

        Assert.Equal(ImageType.Primary, image.Type);
        // Episode 1x2 of series 70001 maps to id 700102.
        Assert.EndsWith("/images/episode-700102.png", image.Url);
    }

    [Fact]
    public async Task MovieImagesHaveTheirTypes()
    {
        var images = await Run<List<RemoteImageInfo>>("movie-images", "tvdb=80001");

        Assert.Equal(new[] { ImageType.Primary, ImageType.Backdrop, ImageType.Banner, ImageType.Art, ImageType.Logo }, images.Select(i => i.Type));
        // images[4] is the Logo, the one image in German.
        Assert.Equal("de", images[4].Language);
    }

    [Fact]
    public async Task PersonImageComesByTheTvdbId()
    {
        var image = Assert.Single(await Run<List<RemoteImageInfo>>("person-images", "tvdb=60001"));

        Assert.Equal(ImageType.Primary, image.Type);
        Assert.EndsWith("/images/person-60001.png", image.Url);
    }

    [Fact]
    public async Task ImageIsDownloadedThroughTheProvider()
    {
        // The address comes from the person-images job, so the download depends on that job's
        // result.
        var url = (await Run<List<RemoteImageInfo>>("person-images", "tvdb=60001"))[0].Url;

        // The using declaration disposes the response, and with it its content stream, at the end
        // of the test.
        using var response = await Host.Part<IRemoteImageProvider>().GetImageResponse(url, CancellationToken.None);
        var bytes = new MemoryStream();
        await response.Content.CopyToAsync(bytes);

        Assert.Equal("image/png", response.ContentType);
        // The downloaded bytes must equal the file under images in the test's output folder, byte
        // for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "images", "person-60001.png")), bytes.ToArray());
    }
}
