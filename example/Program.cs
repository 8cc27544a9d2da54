// Runs one of the plugin's jobs as Emby Server would, against the TheTVDB address in TVDB_API_URL,
// and prints what comes back as indented JSON.
// Usage: Example JOB [name=value ...]; see README.md for the jobs and the lookup's names.
using System.Globalization;
using Example;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Example JOB [name=value ...]");
    return 2;
}

try
{
    // Everything after the job name becomes the lookup, e.g. "series tvdb=70001 language=de" gives
    // {tvdb: 70001, language: de}.
    var lookup = Jobs.ParseLookup(args.Skip(1));
    // A cache=... argument picks the cache folder; otherwise every run uses the same folder under
    // the system temp path.
    var host = new Host(lookup.GetValueOrDefault("cache") ?? Path.Combine(Path.GetTempPath(), "tvdb-example-cache"));
    var result = await Jobs.Run(host, args[0], lookup);
    // StringEnumConverter writes enum values by name rather than number, e.g. an image type as
    // "Primary".
    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter()));
    return 0;
}
catch (Exception ex)
{
    // Any failure in parsing, the job or serializing ends here with exit code 1, kept apart from
    // the 2 for a missing job. args[0] exists because the empty case returned earlier.
    Console.Error.WriteLine(args[0] + " failed: " + ex.Message);
    return 1;
}

public static class Jobs
{
    public static Dictionary<string, string> ParseLookup(IEnumerable<string> args)
    {
        // Splitting at most once keeps later '=' signs in the value, so "url=a?x=1" gives key url
        // and value "a?x=1". An argument without '=' throws IndexOutOfRangeException at a[1]. Two
        // arguments that differ only in case throw ArgumentException, because keys are compared
        // case-insensitively.
        return args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Job names are matched exactly and case-sensitively. Each case turns the lookup into the
    /// inputs Emby would pass, calls the plugin part that handles that job, and returns the result
    /// untyped for serializing.
    /// </summary>
    public static async Task<object?> Run(Host host, string job, Dictionary<string, string> lookup)
    {
        var none = CancellationToken.None;
        switch (job)
        {
            case "plugin":
                var plugin = host.Part<BasePlugin>();
                // The thumb is copied out only to count its bytes, and its stream is disposed
                // before the result is built.
                var thumb = new MemoryStream();
                using (var stream = ((IHasThumbImage)plugin).GetThumbImage())
                {
                    stream.CopyTo(thumb);
                }

                return new { plugin.Name, plugin.Description, plugin.Id, ((IHasThumbImage)plugin).ThumbImageFormat, ThumbBytes = thumb.Length };
            case "links":
                // A missing tvdb argument throws KeyNotFoundException here, which ends the run
                // with exit code 1.
                var id = lookup["tvdb"];
                // One blank item of each kind, used only to ask each external id which kinds it
                // supports.
                var items = new BaseItem[] { new Series(), new Season(), new Episode(), new Movie(), new Person() };
                return host.Parts.OfType<IExternalId>().SelectMany(e => items.Where(e.Supports).Select(i => new
                {
                    Item = i.GetType().Name,
                    e.Name,
                    e.Key,
                    Url = e.UrlFormatString == null ? null : string.Format(CultureInfo.InvariantCulture, e.UrlFormatString, id),
                    ((IHasWebsite)e).Website
                }));
            case "series-search":
                return await Provider<Series, SeriesInfo>(host).GetSearchResults(Lookup<Series, SeriesInfo>(lookup), none);
            case "series":
                return await Metadata<Series, SeriesInfo>(host, lookup);
            case "episodes":
                // This job reaches the series provider through ISeriesMetadataProvider rather than
                // the generic provider interface.
                return await host.Part<ISeriesMetadataProvider>().GetAllEpisodes(Lookup<Series, SeriesInfo>(lookup), none);
            case "season":
                return await Metadata<Season, SeasonInfo>(host, lookup);
            case "episode":
                return await Metadata<Episode, EpisodeInfo>(host, lookup);
            case "episode-search":
                return await Provider<Episode, EpisodeInfo>(host).GetSearchResults(Lookup<Episode, EpisodeInfo>(lookup), none);
            case "movie-search":
                return await Provider<Movie, MovieInfo>(host).GetSearchResults(Lookup<Movie, MovieInfo>(lookup), none);
            case "movie":
                return await Metadata<Movie, MovieInfo>(host, lookup);
            case "person":
                return await Metadata<Person, PersonLookupInfo>(host, lookup);
            case "series-images":
                return await Images(host, Item<Series>(lookup));
            case "season-images":
                return await Images(host, Item<Season>(lookup));
            case "episode-images":
                return await Images(host, Item<Episode>(lookup));
            case "movie-images":
                return await Images(host, Item<Movie>(lookup));
            case "person-images":
                return await Images(host, Item<Person>(lookup));
            case "download":
                // The response is disposed when the block ends, after its content has been copied
                // and measured.
                using (var response = await host.Part<IRemoteImageProvider>().GetImageResponse(lookup["url"], none))
                {
                    var bytes = new MemoryStream();
                    await response.Content.CopyToAsync(bytes);
                    return new { Url = lookup["url"], response.ContentType, Bytes = bytes.Length };
                }
            default:
                throw new ArgumentException("Unknown job: " + job);
        }
    }

    private static IRemoteMetadataProviderWithOptions<TItem, TLookup> Provider<TItem, TLookup>(Host host)
        where TItem : BaseItem where TLookup : ItemLookupInfo
    {
        // The part is looked up by its closed generic interface, so each item and lookup pair
        // reaches its own provider.
        return host.Part<IRemoteMetadataProviderWithOptions<TItem, TLookup>>();
    }

    private static Task<MetadataResult<TItem>> Metadata<TItem, TLookup>(Host host, Dictionary<string, string> lookup)
        where TItem : BaseItem, IHasLookupInfo<TLookup>, new() where TLookup : ItemLookupInfo
    {
        // A new DirectoryService per call means nothing the providers cache in it lasts beyond
        // this job.
        return Provider<TItem, TLookup>(host).GetMetadata(new RemoteMetadataFetchOptions<TLookup>
        {
            SearchInfo = Lookup<TItem, TLookup>(lookup),
            DirectoryService = new DirectoryService(host.FileSystem)
        }, CancellationToken.None);
    }

    private static async Task<List<RemoteImageInfo>> Images(Host host, BaseItem item)
    {
        var options = new RemoteImageFetchOptions { Item = item, DirectoryService = new DirectoryService(host.FileSystem), LibraryOptions = new LibraryOptions() };
        var images = new List<RemoteImageInfo>();
        // Providers are asked one after another, in the order Host.Parts lists them, and their
        // images are joined in that order. With no supporting provider the list is empty.
        foreach (var provider in host.Parts.OfType<IRemoteImageProviderWithOptions>().Where(p => p.Supports(item)))
        {
            images.AddRange(await provider.GetImages(options, CancellationToken.None));
        }

        return images;
    }

    // The lookup that Emby makes from an item, in the library's language and country.
    private static TLookup Lookup<TItem, TLookup>(Dictionary<string, string> lookup)
        where TItem : BaseItem, IHasLookupInfo<TLookup>, new() where TLookup : ItemLookupInfo
    {
        // Language and country are set after GetLookupInfo, so they replace whatever it put there.
        // A missing argument leaves them null.
        var info = Item<TItem>(lookup).GetLookupInfo(new LibraryOptions());
        info.MetadataLanguage = lookup.GetValueOrDefault("language");
        info.MetadataCountryCode = lookup.GetValueOrDefault("country");
        if (info is SeriesInfo series)
        {
            // Only a series lookup carries an air date, taken from the aired argument.
            series.EpisodeAirDate = Date(lookup, "aired");
        }

        return info;
    }

    // An item of the library as Emby holds it: name, year, ids, numbers and air date, and its series where it has one.
    private static T Item<T>(Dictionary<string, string> lookup) where T : BaseItem, new()
    {
        // Movie and Person take only these common fields; the switch below adds the fields for
        // series, seasons and episodes.
        var item = new T { Name = lookup.GetValueOrDefault("name"), ProductionYear = Int(lookup, "year"), ProviderIds = Ids(lookup) };
        switch (item)
        {
            case Series series:
                // A series copies only the display order from Series(lookup). Its own ids come
                // from Ids, e.g. tvdb=70001, and the series argument is not used.
                series.DisplayOrder = Series(lookup).DisplayOrder;
                break;
            case Season season:
                season.Series = Series(lookup);
                season.IndexNumber = Int(lookup, "season");
                break;
            case Episode episode:
                episode.Series = Series(lookup);
                // An episode's season number goes in ParentIndexNumber and its own number in
                // IndexNumber.
                episode.ParentIndexNumber = Int(lookup, "season");
                episode.IndexNumber = Int(lookup, "episode");
                episode.PremiereDate = Date(lookup, "aired");
                break;
        }

        return item;
    }

    // The series that a season or an episode belongs to: its TheTVDB id and display order.
    private static Series Series(Dictionary<string, string> lookup)
    {
        var series = new Series();
        series.ProviderIds[MetadataProviders.Tvdb.ToString()] = lookup.GetValueOrDefault("series") ?? "";
        // The order is parsed ignoring case, so "dvd" matches the member of that name. A name that
        // no member has throws ArgumentException. Without the argument the order is Default.
        series.DisplayOrder = lookup.TryGetValue("order", out var order) ? Enum.Parse<SeriesDisplayOrder>(order, true) : SeriesDisplayOrder.Default;
        return series;
    }

    private static ProviderIdDictionary Ids(Dictionary<string, string> lookup)
    {
        var ids = new ProviderIdDictionary();
        // Each MetadataProviders name is looked up in the case-insensitive lookup, so "tvdb" finds
        // Tvdb and is stored under the enum's spelling "Tvdb". Arguments that name no provider,
        // such as season, are ignored here.
        foreach (var provider in Enum.GetValues<MetadataProviders>())
        {
            if (lookup.TryGetValue(provider.ToString(), out var value))
            {
                ids[provider.ToString()] = value;
            }
        }

        return ids;
    }

    private static int? Int(Dictionary<string, string> lookup, string name)
    {
        // A missing argument gives null. A value that is not an integer throws FormatException.
        return lookup.TryGetValue(name, out var value) ? int.Parse(value, CultureInfo.InvariantCulture) : null;
    }

    private static DateTimeOffset? Date(Dictionary<string, string> lookup, string name)
    {
        // A date with no offset, such as "2015-03-01", is parsed as midnight at the local time
        // zone's offset.
        return lookup.TryGetValue(name, out var value) ? DateTimeOffset.Parse(value, CultureInfo.InvariantCulture) : null;
    }
}
