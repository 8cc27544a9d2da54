/*
 * Exercises the plugin's language, search, episode-matching, ordering, rating, cache and login
 * rules by running its jobs through Run, which PluginTest wires to a local TVDB API server started
 * by the collection fixture. Each test gets a fresh Host and cache folder from the base
 * constructor, so cached files and tokens from one test do not reach another. The last two tests
 * change TVDB_API_KEY or TVDB_API_URL and restore them in finally blocks, because the fixture sets
 * these once for the whole collection and later tests depend on them.
 */
using System.Net;
using Example;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using Xunit;

namespace Tvdb.Tests;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests : PluginTest
{
    /// <summary>
    /// The base constructor gives this test its own cache folder and Host.
    /// </summary>
    public RuleTests(TvdbApiFixture api) : base(api)
    {
    }

    [Fact]
    public async Task LanguagesAndTheirFallbacks()
    {
        var entryPoint = Host.Part<EntryPoint>();
        // Worked case: "de" becomes "deu" with "eng" appended as a fallback. "en" gives a single
        // "eng" with no duplicate, and an empty MetadataLanguage gives "eng" alone.
        Assert.Equal(new[] { "deu", "eng" }, entryPoint.ConvertToTvdbLanguages(new SeriesInfo { MetadataLanguage = "de" }));
        Assert.Equal(new[] { "eng" }, entryPoint.ConvertToTvdbLanguages(new SeriesInfo { MetadataLanguage = "en" }));
        Assert.Equal(new[] { "eng" }, entryPoint.ConvertToTvdbLanguages(new SeriesInfo()));
        Assert.Equal("de", entryPoint.ConvertToServerLanguage("deu"));

        var translations = new Translations
        {
            nameTranslations =
            {
                new Translation { language = "eng", name = "Alias", isAlias = true },
                new Translation { language = "eng", name = "English" },
                new Translation { language = "deu", name = "Deutsch" }
            },
            overviewTranslations = { new Translation { language = "eng", overview = "Overview" } }
        };
        // With false, only the first language counts: "deu" matches here, but "fra" first gives
        // null on the third line. With true, later languages are tried, and the aliased "eng"
        // entry is passed over for the plain name.
        Assert.Equal("Deutsch", translations.GetNameTranslation(new[] { "deu", "eng" }, false)?.name);
        Assert.Equal("English", translations.GetNameTranslation(new[] { "fra", "eng" }, true)?.name);
        Assert.Null(translations.GetNameTranslation(new[] { "fra", "eng" }, false));
        Assert.Equal("Overview", translations.GetOverviewTranslation(new[] { "deu", "eng" }, true)?.overview);

        var set = new LocalizedStringSet { ["eng"] = "English" };
        // Languages are tried in list order; when none is present, the result is null rather than
        // an arbitrary value.
        Assert.Equal("English", set.GetValue(new[] { "deu", "eng" }));
        Assert.Null(set.GetValue(new[] { "fra" }));

        // A season takes no fallback: without a German name it keeps its own.
        var season = await Run<MetadataResult<Season>>("season", "series=70001", "season=2", "language=de");
        Assert.Equal("Season 2", season.Item.Name);
    }

    [Fact]
    public async Task SeriesSearchTriesRemoteIdsBeforeTheName()
    {
        // Single makes the test fail unless the search returns exactly one series.
        async Task<string?> Found(params string[] lookup) =>
            (await Run<IEnumerable<RemoteSearchResult>>("series-search", lookup)).Single().GetProviderId(MetadataProviders.Tvdb);

        // The name matches no series, so these hits can only come from the IMDb or TMDb id.
        Assert.Equal("70002", await Found("name=Nothing like it", "imdb=tt9000002"));
        Assert.Equal("70001", await Found("name=Nothing like it", "tmdb=90001"));
        // TheTVDB holds the show's SH id; the lookup has its episode's EP id.
        Assert.Equal("70002", await Found("name=Nothing like it", "zap2it=EP0099887766"));
        // Parentheses and punctuation are dropped when the whole name finds nothing.
        Assert.Equal("70001", await Found("name=Die Leuchtturmwärter (2015)"));
    }

    [Fact]
    public async Task SeriesFoundByNameMustHaveRunWhenTheEpisodeAired()
    {
        async Task<string[]> Found(params string[] lookup) =>
            (await Run<IEnumerable<RemoteSearchResult>>("series-search", lookup)).Select(r => r.GetProviderId(MetadataProviders.Tvdb)!).ToArray();

        // Without an air date, both series sharing the name come back in this order. A date keeps
        // only the series running then, and a date outside both runs leaves none.
        Assert.Equal(new[] { "70001", "70002" }, await Found("name=The Lighthouse Keepers"));
        Assert.Equal(new[] { "70002" }, await Found("name=The Lighthouse Keepers", "aired=2022-03-01"));
        Assert.Equal(new[] { "70001" }, await Found("name=The Lighthouse Keepers", "aired=2016-10-12"));
        Assert.Empty(await Found("name=The Lighthouse Keepers", "aired=2019-01-01"));
    }

    [Fact]
    public async Task EpisodeIsFoundByIdNumberAirDateAndName()
    {
        // Every lookup here is scoped to series 70001.
        async Task<string> Found(params string[] lookup) =>
            (await Run<MetadataResult<Episode>>("episode", lookup.Append("series=70001").ToArray())).Item.Name;

        Assert.Equal("Wreckers", await Found("tvdb=700204"));
        Assert.Equal("Salt", await Found("season=2", "episode=2"));
        Assert.Equal("The Storm", await Found("aired=2016-10-19"));
        // The series name and " - " prefix in front of the episode title must still match
        // "Wreckers".
        Assert.Equal("Wreckers", await Found("name=The Lighthouse Keepers - Wreckers", "season=2"));
        // A season and episode the series lacks gives a result without metadata, not an exception.
        Assert.False((await Run<MetadataResult<Episode>>("episode", "series=70001", "season=3", "episode=1")).HasMetadata);
    }

    [Fact]
    public async Task DvdAndAbsoluteOrdersFallBackToTheOfficialOne()
    {
        var dvd = await Run<MetadataResult<Episode>>("episode", "series=70001", "order=dvd", "season=1", "episode=1");
        var absolute = await Run<MetadataResult<Episode>>("episode", "series=70001", "order=absolute", "season=1", "episode=8");
        var notOnDvd = await Run<MetadataResult<Episode>>("episode", "series=70001", "order=dvd", "season=2", "episode=6");

        Assert.Equal(("The Logbook", 1, 1), (dvd.Item.Name, dvd.Item.ParentIndexNumber, dvd.Item.IndexNumber));
        // "Salt" is season 2 episode 2 in the aired order, yet the absolute lookup keeps the
        // numbers it asked for, 1 and 8.
        Assert.Equal(("Salt", 1, 8), (absolute.Item.Name, absolute.Item.ParentIndexNumber, absolute.Item.IndexNumber));
        // This episode has no DVD placement, so it is found by its aired numbers.
        Assert.Equal(("Last Watch", 2, 6), (notOnDvd.Item.Name, notOnDvd.Item.ParentIndexNumber, notOnDvd.Item.IndexNumber));
    }

    [Fact]
    public async Task SpecialIsPlacedOnlyWhenItsTagsSaySo()
    {
        var critical = (await Run<MetadataResult<Episode>>("episode", "series=70001", "season=0", "episode=1")).Item;
        var extra = (await Run<MetadataResult<Episode>>("episode", "series=70001", "season=0", "episode=2")).Item;

        // The tagged special is placed before season 2 episode 1. The untagged one gets no
        // placement at all.
        Assert.Equal((null, 2, 1), (critical.AirsAfterSeasonNumber, critical.AirsBeforeSeasonNumber, critical.AirsBeforeEpisodeNumber));
        Assert.Equal("Behind the Light", extra.Name);
        Assert.Equal((null, null, null), (extra.AirsAfterSeasonNumber, extra.AirsBeforeSeasonNumber, extra.AirsBeforeEpisodeNumber));
    }

    [Fact]
    public async Task ContentRatingIsChosenByCountry()
    {
        Assert.Equal("TV-14", (await Run<MetadataResult<Series>>("series", "tvdb=70001", "country=US")).Item.OfficialRating);
        Assert.Equal("12", (await Run<MetadataResult<Series>>("series", "tvdb=70001", "country=DE")).Item.OfficialRating);
        // A country with no rating of its own gets the same rating as US.
        Assert.Equal("TV-14", (await Run<MetadataResult<Series>>("series", "tvdb=70001", "country=FR")).Item.OfficialRating);
        Assert.Equal("15", (await Run<MetadataResult<Series>>("series", "tvdb=70002", "country=DE")).Item.OfficialRating);
    }

    [Fact]
    public async Task CachedAnswerIsUsedWithinTheRefreshTime()
    {
        // The first run fetches and writes series.json under this test's cache folder.
        await Run<MetadataResult<Series>>("series", "tvdb=70001");
        var cached = Path.Combine(CacheFolder, "tvdb", "70001", "series.json");
        // Changing the cached name shows whether the next run reads the file or the server.
        File.WriteAllText(cached, File.ReadAllText(cached).Replace("\"name\":\"The Lighthouse Keepers\"", "\"name\":\"From the cache\""));
        var fromCache = await Run<MetadataResult<Series>>("series", "tvdb=70001", "language=fr");

        // Backdating the file past MetadataRefreshCacheTime by an hour makes it stale, so the next
        // run must fetch again.
        File.SetLastWriteTimeUtc(cached, DateTime.UtcNow - EntryPoint.MetadataRefreshCacheTime - TimeSpan.FromHours(1));
        var refetched = await Run<MetadataResult<Series>>("series", "tvdb=70001", "language=fr");

        Assert.Equal("From the cache", fromCache.Item.Name);
        Assert.Equal("The Lighthouse Keepers", refetched.Item.Name);
    }

    [Fact]
    public async Task UnknownIdGivesNoMetadata()
    {
        // Unknown ids leave HasMetadata false. The series and person results also have no item.
        var series = await Run<MetadataResult<Series>>("series", "tvdb=79999");
        var movie = await Run<MetadataResult<Movie>>("movie", "tvdb=89999");
        var person = await Run<MetadataResult<Person>>("person", "tvdb=99999");

        Assert.False(series.HasMetadata);
        Assert.Null(series.Item);
        Assert.False(movie.HasMetadata);
        Assert.False(person.HasMetadata);
        Assert.Null(person.Item);
    }

    [Fact]
    public async Task RefusedLoginFailsTheLookup()
    {
        // Without a key the login is refused, and the 401 surfaces as an HttpException from
        // Jobs.Run.
        Environment.SetEnvironmentVariable("TVDB_API_KEY", null);
        try
        {
            // A new Host and cache folder ensure that no token or cached answer from earlier runs
            // is reused.
            var host = new Host(Api.NewCacheFolder());
            var error = await Assert.ThrowsAsync<HttpException>(() => Jobs.Run(host, "series", Jobs.ParseLookup(new[] { "tvdb=70001" })));
            Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        }
        finally
        {
            // Restores the value the fixture set, which later tests need.
            Environment.SetEnvironmentVariable("TVDB_API_KEY", "test-key");
        }
    }

    [Fact]
    public async Task RefusedTokenIsRenewedByLoggingInAgain()
    {
        // This run logs in and leaves a token in this Host.
        await Run<MetadataResult<Series>>("series", "tvdb=70001");

        // TheTVDB started anew refuses the token issued before, as it refuses one that has expired.
        var restarted = TvdbApiServer.Create("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "tvdb-data.json"));
        await restarted.StartAsync();
        var url = Environment.GetEnvironmentVariable("TVDB_API_URL");
        // The same Host now sends its old token to a server that never issued it, so success
        // proves it logs in again.
        Environment.SetEnvironmentVariable("TVDB_API_URL", restarted.Urls.First());
        try
        {
            Assert.True((await Run<MetadataResult<Series>>("series", "tvdb=70002")).HasMetadata);
        }
        finally
        {
            // Points later tests back at the fixture's server before this one is disposed.
            Environment.SetEnvironmentVariable("TVDB_API_URL", url);
            await restarted.DisposeAsync();
        }
    }
}
