/*
 * Builds Episode metadata from a remote episode service by loading a series' whole episode list
 * for one season order and finding the one requested episode in it. Each list is read from the
 * per-refresh DirectoryService cache first, then from a JSON file on disk that is still younger
 * than the cache time, and otherwise fetched page by page over HTTP and written back to disk.
 * GetEpisodeData matches the episode in the base list and overlays name and overview from
 * language-specific lists. It can also call the extended per-episode endpoint for cast, tags and
 * special-episode placement. GetMetadata then maps the merged record onto an Episode. The static
 * Current instance, set by the constructor, serves the language lists.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tvdb.Common;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.IO;
using System.Globalization;

namespace Tvdb
{
    /// <summary>
    /// Remote metadata provider for Episode items; every public entry point funnels into
    /// GetMetadata(options), which relies on GetEpisodeData for lookup, caching and language
    /// merging.
    /// </summary>
    internal class TvdbEpisodeProvider : TvdbBaseProvider<Episode, EpisodeInfo>, IRemoteMetadataProviderWithOptions<Episode, EpisodeInfo>
    {
        /// <summary>
        /// Assigned by each constructor call, so it holds the most recently built instance;
        /// GetEpisodeData reaches the language-specific EnsureEpisodesInfo through it rather than
        /// through this.
        /// </summary>
        internal static TvdbEpisodeProvider Current;
        private readonly IFileSystem _fileSystem;
        private readonly IServerConfigurationManager _config;
        private readonly ILogger _logger;
        private readonly ILocalizationManager _localizationManager;

        /// <summary>
        /// The serializer and HTTP client go to the base class, which exposes JsonSerializer to
        /// this class; the remaining services are kept for caching, logging and rating lookup.
        /// </summary>
        public TvdbEpisodeProvider(IFileSystem fileSystem, ILocalizationManager localizationManager, IJsonSerializer jsonSerializer, IServerConfigurationManager config, IHttpClient httpClient, ILogger logger) : base(jsonSerializer, httpClient)
        {
            _fileSystem = fileSystem;
            _config = config;
            _logger = logger;
            _localizationManager = localizationManager;

            Current = this;
        }

        /// <summary>
        /// A new DirectoryService is created per call, so cached episode lists live only for this
        /// search; the result list holds one entry when metadata was found and is empty otherwise.
        /// </summary>
        public async Task<IEnumerable<RemoteSearchResult>> GetSearchResults(EpisodeInfo searchInfo, CancellationToken cancellationToken)
        {
            var result = await GetMetadata(new RemoteMetadataFetchOptions<EpisodeInfo>
            {
                SearchInfo = searchInfo,
                DirectoryService = new DirectoryService(_fileSystem)
            }, cancellationToken).ConfigureAwait(false);

            if (result.HasMetadata)
            {
                return new List<RemoteSearchResult> { result.ToRemoteSearchResult(Name) };
            }

            return new List<RemoteSearchResult>();
        }

        /// <summary>
        /// Returns an empty result with HasMetadata false when no episode matches, otherwise a new
        /// Episode filled from the merged remote record, including dates, runtime, ids, special
        /// placement and people.
        /// </summary>
        public async Task<MetadataResult<Episode>> GetMetadata(RemoteMetadataFetchOptions<EpisodeInfo> options, CancellationToken cancellationToken)
        {
            var result = new MetadataResult<Episode>();

            var searchInfo = options.SearchInfo;

            // Passing true lets GetEpisodeData call the extended endpoint when cast, translations
            // or special tags are missing from the list data.
            var tuple = await GetEpisodeData(searchInfo, true, options.DirectoryService, cancellationToken).ConfigureAwait(false);
            var data = tuple.Item1;

            // A null record covers both an unidentified series and an episode that no lookup
            // strategy matched.
            if (data == null)
            {
                return result;
            }

            List<EpisodesData> dataFiles = tuple.Item2;

            result.QueriedById = true;
            result.Item = new Episode();
            result.HasMetadata = true;

            var item = result.Item;

            // Premiere date and production year are set together and only when the aired text
            // parses; otherwise both stay unset.
            var hasAirDate = TryParseAirDate(data.aired, out DateTimeOffset airDate);

            if (hasAirDate)
            {
                item.PremiereDate = airDate;
                item.ProductionYear = airDate.Year;
            }

            // Runtime arrives in minutes: 45 becomes TimeSpan.FromMinutes(45).Ticks, which is
            // 27,000,000,000 ticks; zero or missing values leave RunTimeTicks untouched.
            if (data.runtime.HasValue)
            {
                if (data.runtime.Value > 0)
                {
                    item.RunTimeTicks = TimeSpan.FromMinutes(data.runtime.Value).Ticks;
                }
            }

            var id = data.id;
            // Invariant formatting keeps the stored id free of locale-specific digits or
            // separators, matching how FindEpisode compares ids.
            item.SetProviderId(MetadataProviders.Tvdb, id.ToString(CultureInfo.InvariantCulture));

            item.Overview = data.overview;
            item.Name = data.name;

            var episodeNumber = data.number;
            var seasonNumber = data.seasonNumber;

            // Absolute-order lists are looked up as season 1, so any season above 1 is collapsed
            // to 1, for example 3 becomes 1; season 0 is left alone so the specials handling below
            // still runs.
            if (searchInfo.SeriesDisplayOrder == SeriesDisplayOrder.Absolute && seasonNumber > 1)
            {
                seasonNumber = 1;
            }

            item.IndexNumber = episodeNumber;
            item.ParentIndexNumber = seasonNumber;

            // Indexer assignment overwrites any existing id with the same key instead of throwing,
            // so a later remote id wins over an earlier one.
            if (data.remoteIds != null)
            {
                foreach (var remoteId in data.remoteIds)
                {
                    var providerId = remoteId.GetProviderId();
                    item.ProviderIds[providerId.Key] = providerId.Value;
                }
            }

            // Season 0 records may carry placement numbers; they are copied into the legacy
            // structure but imported only when a tag marks the special as story-relevant.
            if (seasonNumber == 0)
            {
                var legacy = new LegacySpecialEpisodeNumbers
                {
                    AirsAfterSeasonNumber = data.airsAfterSeason,
                    AirsBeforeEpisodeNumber = data.airsBeforeEpisode,
                    AirsBeforeSeasonNumber = data.airsBeforeSeason
                };

                bool isSpecial = false;

                if (data.tagOptions != null)
                {
                    // The loop logs each tag it inspects and stops at the first of the two
                    // qualifying tag and value pairs, compared without regard to case.
                    foreach (var tag in data.tagOptions)
                    {
                        _logger.Info("episode tag option {0}:{1}", tag.tagName, tag.name);

                        if (string.Equals(tag.tagName, "Special is Critical to Show's Story", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(tag.name, "Yes", StringComparison.OrdinalIgnoreCase))
                        {
                            isSpecial = true;
                            break;
                        }

                        if (string.Equals(tag.tagName, "Special Category", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(tag.name, "Episodic Special", StringComparison.OrdinalIgnoreCase))
                        {
                            isSpecial = true;
                            break;
                        }
                    }
                }

                if (isSpecial)
                {
                    // Importing needs at least one placement number; a qualifying special with
                    // none keeps plain season 0 numbering.
                    if (legacy.AirsAfterSeasonNumber.HasValue || legacy.AirsBeforeEpisodeNumber.HasValue || legacy.AirsBeforeSeasonNumber.HasValue)
                    {
                        item.ImportSpecialEpisodeNumbers(new SpecialEpisodeNumbers(), legacy);
                    }
                }
            }

            // People are reset first so the result's cast comes only from this episode's
            // characters.
            result.ResetPeople();

            if (data.characters != null)
            {
                // Cast conversion reuses the series provider's static helper, passing the episode
                // id with the flag as false.
                foreach (var person in TvdbBaseProvider<Series, SeriesInfo>.GetPersonInfos(data.characters, id, false))
                {
                    result.AddPerson(person);
                }
            }

            return result;
        }

        /// <summary>
        /// Convenience overload that wraps the search info with a new DirectoryService, so caching
        /// is scoped to this one call.
        /// </summary>
        public Task<MetadataResult<Episode>> GetMetadata(EpisodeInfo searchInfo, CancellationToken cancellationToken)
        {
            return GetMetadata(new RemoteMetadataFetchOptions<EpisodeInfo>
            {
                SearchInfo = searchInfo,
                DirectoryService = new DirectoryService(_fileSystem)
            }, cancellationToken);
        }

        /// <summary>
        /// With zero or one rating the first entry or null is returned without any country lookup;
        /// otherwise the first rating whose country resolves to a region matching preferredCountry,
        /// ignoring case, wins, and the first rating is the fallback when none match.
        /// </summary>
        internal TvdbContentRating GetContentRating(List<TvdbContentRating> ratings, string preferredCountry)
        {
            if (ratings.Count < 2)
            {
                return ratings.FirstOrDefault();
            }

            foreach (var rating in ratings)
            {
                // Ratings whose country the localization manager cannot resolve are skipped rather
                // than matched.
                var countryInfo = _localizationManager.FindCountryInfo(rating.country.AsSpan());

                if (countryInfo != null && string.Equals(preferredCountry, countryInfo.TwoLetterISORegionName, StringComparison.OrdinalIgnoreCase))
                {
                    return rating;
                }
            }

            return ratings.FirstOrDefault();
        }

        /// <summary>
        /// Searches the supplied season-order list first and, for non-default orders, retries in
        /// the official list; returns null when the list is missing or nothing matches.
        /// </summary>
        private async Task<TvdbEpisode> GetEpisode(EpisodeInfo searchInfo, EpisodesData episodesData, TimeSpan cacheTime, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            string tvdbId = searchInfo.SeriesProviderIds[MetadataProviders.Tvdb.ToString()];

            int? seasonNumber = searchInfo.ParentIndexNumber;
            // Absolute numbering has no real seasons, so every lookup uses season 1 whatever the
            // item's parent index says.
            if (searchInfo.SeriesDisplayOrder == SeriesDisplayOrder.Absolute)
            {
                // absolute order is looked up based on the season 1 data
                seasonNumber = 1;
            }

            if (episodesData == null)
            {
                return null;
            }

            // FindEpisode tries remote id, season and episode number, air date and name, in that
            // order.
            var data = FindEpisode(episodesData, searchInfo, seasonNumber);

            if (data != null)
            {
                return data;
            }

            // GetSeasonType maps Default to "official", so the list just searched already was the
            // official one and a retry could find nothing new.
            if (searchInfo.SeriesDisplayOrder == SeriesDisplayOrder.Default)
            {
                // not found in the query and only dvd/alt stuff is left at this point
                return null;
            }

            // nothing was found so try the official order data
            episodesData = await EnsureEpisodesInfo(tvdbId, "official", cacheTime, directoryService, cancellationToken).ConfigureAwait(false);

            // Reaching the official list keeps the same season number, so an absolute-order search
            // still matches on season 1 there.
            if (episodesData == null)
            {
                return null;
            }

            return FindEpisode(episodesData, searchInfo, seasonNumber);
        }

        /// <summary>
        /// Placement numbers and characters are always taken from the extended response; tag
        /// options, content ratings and remote ids are filled only when missing; name and overview
        /// come from translations for the requested languages only when empty.
        /// </summary>
        private async Task AddExtendedInfo(TvdbEpisode data, string[] tvdbLanguages, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            var result = await GetExtendedEpisodeInfo(data, tvdbLanguages, directoryService, cancellationToken).ConfigureAwait(false);

            // A failed extended response throws here, so GetMetadata fails instead of returning
            // partial data.
            result.ThrowIfNotSuccessful();

            var extendedData = result.data;
            data.airsAfterSeason = extendedData.airsAfterSeason;
            data.airsBeforeEpisode = extendedData.airsBeforeEpisode;
            data.airsBeforeSeason = extendedData.airsBeforeSeason;
            data.airsBeforeSeason = extendedData.airsBeforeSeason;
            data.tagOptions = data.tagOptions ?? extendedData.tagOptions;
            data.contentRatings = data.contentRatings ?? extendedData.contentRatings;
            data.remoteIds = data.remoteIds ?? extendedData.remoteIds;
            data.characters = extendedData.characters;

            if (string.IsNullOrEmpty(data.name))
            {
                // The null-conditional chain leaves name null when the response has no
                // translations or none in the requested languages.
                data.name = extendedData.translations?.GetNameTranslation(tvdbLanguages, true)?.name;
            }

            if (string.IsNullOrEmpty(data.overview))
            {
                data.overview = extendedData.translations?.GetOverviewTranslation(tvdbLanguages, true)?.overview;
            }
        }

        /// <summary>
        /// The key is built from the episode id alone, so within one DirectoryService the extended
        /// endpoint is called at most once per episode and later callers share the stored response.
        /// </summary>
        private async Task<ExtendedEpisodeInfoResponse> GetExtendedEpisodeInfo(TvdbEpisode data, string[] tvdbLanguages, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            var cacheKey = "extendedepisode_" + data.id.ToString(CultureInfo.InvariantCulture);

            if (!directoryService.TryGetFromCache(cacheKey, out ExtendedEpisodeInfoResponse result))
            {
                if (result == null)
                {
                    result = await FetchExtendedEpisodeInfo(data, tvdbLanguages, directoryService, cancellationToken).ConfigureAwait(false);
                }

                directoryService.AddOrUpdateCache(cacheKey, result);
            }

            return result;
        }

        private async Task<ExtendedEpisodeInfoResponse> FetchExtendedEpisodeInfo(TvdbEpisode data, string[] tvdbLanguages, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            // The meta=translations query asks the extended endpoint to include translations,
            // which AddExtendedInfo reads for missing name and overview.
            var url = EntryPoint.BaseUrl + "/episodes/" + data.id.ToString(CultureInfo.InvariantCulture) + "/extended?meta=translations";

            var requestOptions = new HttpRequestOptions
            {
                Url = url,
                CancellationToken = cancellationToken
            };

            // Both the response and its content stream are disposed once deserialization finishes,
            // on success or on exception.
            using (var response = await EntryPoint.Instance.GetResponse(requestOptions, "GET").ConfigureAwait(false))
            {
                using (Stream json = response.Content)
                {
                    var result = await JsonSerializer.DeserializeFromStreamAsync<ExtendedEpisodeInfoResponse>(json).ConfigureAwait(false);

                    result.ThrowIfNotSuccessful();

                    return result;
                }
            }
        }

        /// <summary>
        /// Returns the merged episode together with the language lists it was built from, or two
        /// nulls when the series has no valid id, the item has no identifying data, or no episode
        /// matches.
        /// </summary>
        public async Task<Tuple<TvdbEpisode, List<EpisodesData>>> GetEpisodeData(EpisodeInfo searchInfo, bool fillExtendedInfo, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            // Lookup needs a valid series id and at least one of episode number, premiere date,
            // own remote id or name; with none of these nothing could be matched.
            if (TvdbSeriesProvider.IsValidSeries(searchInfo.SeriesProviderIds) && !(searchInfo.IndexNumber == null && searchInfo.PremiereDate == null && !searchInfo.HasProviderId(MetadataProviders.Tvdb) && string.IsNullOrEmpty(searchInfo.Name)))
            {
                string seriesId = searchInfo.SeriesProviderIds[MetadataProviders.Tvdb.ToString()];
                // The season type picks which list file and URL are used: absolute, dvd or
                // official.
                string seasonType = GetSeasonType(searchInfo);

                var cacheTime = EntryPoint.MetadataRefreshCacheTime;

                var episodesData = await EnsureEpisodesInfo(seriesId, seasonType, cacheTime, directoryService, cancellationToken).ConfigureAwait(false);
                // This base list match decides the episode id that every language list is later
                // searched by.
                var nonTranslatedEpisode = await GetEpisode(searchInfo, episodesData, cacheTime, directoryService, cancellationToken).ConfigureAwait(false);

                if (nonTranslatedEpisode == null)
                {
                    return new Tuple<TvdbEpisode, List<EpisodesData>>(null, null);
                }

                string episodeId = nonTranslatedEpisode.id.ToString(CultureInfo.InvariantCulture);

                // Languages are kept in their returned order, which sets their priority in the
                // loops below.
                var tvdbLanguages = EntryPoint.Instance.ConvertToTvdbLanguages(searchInfo);

                var translatedEpisodesDatas = new List<EpisodesData>();

                // One list is loaded per language through Current; a list that could not be
                // fetched is added as null, which the static FindEpisode tolerates.
                foreach (var tvdbLanguage in tvdbLanguages)
                {
                    var result = await Current.EnsureEpisodesInfo(seriesId, seasonType, tvdbLanguage, cacheTime, directoryService, cancellationToken).ConfigureAwait(false);
                    translatedEpisodesDatas.Add(result);
                }

                TvdbEpisode translatedEpisode = null;
                // The first language list that contains the episode id supplies the working
                // record, copied so that the cached list entry is not modified by the merging
                // below.
                foreach (var result in translatedEpisodesDatas)
                {
                    translatedEpisode = FindEpisode(result, episodeId);
                    if (translatedEpisode != null)
                    {
                        // Clone so that it doesn't alter the original object in case we need to use it for fallback
                        translatedEpisode = new TvdbEpisode(translatedEpisode);
                        break;
                    }
                }

                bool needsExtendedInfo = false;

                // With no language match the base record is copied instead, and extended info is
                // requested so translations can still fill name and overview.
                if (translatedEpisode == null)
                {
                    if (nonTranslatedEpisode != null)
                    {
                        translatedEpisode = new TvdbEpisode(nonTranslatedEpisode);
                    }
                    needsExtendedInfo = true;
                }

                // List data without characters means the cast can only come from the extended
                // endpoint.
                if (nonTranslatedEpisode.characters == null || nonTranslatedEpisode.characters.Count == 0)
                {
                    needsExtendedInfo = true;
                }

                if (translatedEpisode == null)
                {
                    return new Tuple<TvdbEpisode, List<EpisodesData>>(translatedEpisode, translatedEpisodesDatas);
                }

                // If there are no translations at all, fall back to the non-transalted episode
                if (string.IsNullOrEmpty(translatedEpisode.name))
                {
                    // If the chosen language record has no name, the other language lists are
                    // scanned in priority order for the first non-empty name.
                    foreach (var result in translatedEpisodesDatas)
                    {
                        var translations = FindEpisode(result, episodeId);
                        if (translations != null && !string.IsNullOrEmpty(translations.name))
                        {
                            translatedEpisode.name = translations.name;
                            break;
                        }
                    }
                }
                // Last resort for the name is the base list's own text.
                if (string.IsNullOrEmpty(translatedEpisode.name))
                {
                    translatedEpisode.name = nonTranslatedEpisode.name;
                }

                // If there are no translations at all, fall back to the non-transalted episode
                if (string.IsNullOrEmpty(translatedEpisode.overview))
                {
                    // Overview follows the same order as name: chosen record, other languages in
                    // order, then the base list.
                    foreach (var result in translatedEpisodesDatas)
                    {
                        var translations = FindEpisode(result, episodeId);
                        if (translations != null && !string.IsNullOrEmpty(translations.overview))
                        {
                            translatedEpisode.overview = translations.overview;
                            break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(translatedEpisode.overview))
                {
                    translatedEpisode.overview = nonTranslatedEpisode.overview;
                }

                // Tag options from the base list fill in when the language record has none.
                if (translatedEpisode.tagOptions == null)
                {
                    translatedEpisode.tagOptions = nonTranslatedEpisode.tagOptions;
                }

                // A season 0 episode still without tags needs the extended call, because
                // GetMetadata reads tags to decide special placement.
                if (translatedEpisode.seasonNumber == 0 && (translatedEpisode.tagOptions == null))
                {
                    needsExtendedInfo = true;
                }


                // Callers passing false for fillExtendedInfo get list data only, without the extra
                // request.
                if (needsExtendedInfo && fillExtendedInfo)
                {
                    await AddExtendedInfo(translatedEpisode, tvdbLanguages, directoryService, cancellationToken).ConfigureAwait(false);
                }

                return new Tuple<TvdbEpisode, List<EpisodesData>>(translatedEpisode, translatedEpisodesDatas ?? new List<EpisodesData>());
            }

            // Logged when the identity guard above fails.
            _logger.Debug("No series identity found for {0}", searchInfo.Name);

            return new Tuple<TvdbEpisode, List<EpisodesData>>(null, null);
        }

        /// <summary>
        /// Strategies run from most to least exact and the first one that yields an episode wins;
        /// returns null when all fail.
        /// </summary>
        private TvdbEpisode FindEpisode(EpisodesData data, EpisodeInfo searchInfo, int? seasonNumber)
        {
            // lookup by the remote id
            var remoteId = searchInfo.GetProviderId(MetadataProviders.Tvdb);

            if (!string.IsNullOrEmpty(remoteId))
            {
                // The item's own remote id is matched against list ids before any numbering is
                // considered.
                var result = FindEpisode(data, remoteId);

                if (result != null)
                {
                    return result;
                }
            }

            // lookup by season episode
            if (searchInfo.IndexNumber.HasValue && seasonNumber.HasValue && data.episodes != null)
            {
                var episodeNumber = searchInfo.IndexNumber.Value;
                var season = seasonNumber.Value;

                // The first episode whose number and season both equal the requested ones is
                // returned.
                foreach (var ep in data.episodes)
                {
                    if (ep.number == episodeNumber && ep.seasonNumber == season)
                    {
                        return ep;
                    }
                }
            }

            // lookup by air date
            if (searchInfo.PremiereDate.HasValue && data.episodes != null)
            {
                // Only the calendar date is compared; the time of day on both sides is dropped,
                // and episodes whose aired text does not parse are skipped.
                var episodeAirDate = searchInfo.PremiereDate.Value.Date;
                foreach (var ep in data.episodes)
                {
                    if (TryParseAirDate(ep.aired, out DateTimeOffset airDate) && episodeAirDate == airDate.Date)
                    {
                        return ep;
                    }
                }
            }

            // lookup by name
            if (!string.IsNullOrEmpty(searchInfo.Name) && data.episodes != null)
            {
                // only match by name when there is no index number
                // avoid some poor short name matches as well
                if (!searchInfo.IndexNumber.HasValue)
                {
                    // Name matching runs only without an episode number, checks only names longer
                    // than three characters, limits to the given season or otherwise to non-zero
                    // seasons, and requires that the search name contains the episode name; it
                    // succeeds only with exactly one candidate, so searching "Pilot Part 2" that
                    // contains both "Pilot" and "Pilot Part 2" returns null.
                    var compareName = searchInfo.Name.AsComparableName();
                    var result = data.episodes.Where(e => seasonNumber.HasValue ? seasonNumber.Value == e.seasonNumber : e.seasonNumber != 0)
                                              .Where(e => e.name?.Length > 3)
                                              .Where(e => StringCompatibility.Contains(compareName, e.name.AsComparableName(), StringComparison.OrdinalIgnoreCase)).ToList();

                    if (result.Count == 1)
                    {
                        return result.First();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first episode whose invariant id text equals episodeId, ignoring case; a
        /// null or empty id, null data or null episode list gives null.
        /// </summary>
        internal static TvdbEpisode FindEpisode(EpisodesData data, string episodeId)
        {
            if (!string.IsNullOrEmpty(episodeId))
            {
                if (data != null && data.episodes != null)
                {
                    foreach (var ep in data.episodes)
                    {
                        if (string.Equals(episodeId, ep.id.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))
                        {
                            return ep;
                        }
                    }
                }
            }

            return null;
        }

        private string GetSeasonType(EpisodeInfo searchInfo)
        {
            return GetSeasonType(searchInfo.SeriesDisplayOrder);
        }

        /// <summary>
        /// Maps display order to the path segment and file suffix: Absolute gives "absolute", DVD
        /// gives "dvd", and every other order gives "official".
        /// </summary>
        internal static string GetSeasonType(SeriesDisplayOrder order)
        {
            if (order == SeriesDisplayOrder.Absolute)
            {
                return "absolute";
            }
            if (order == SeriesDisplayOrder.DVD)
            {
                return "dvd";
            }
            return "official";
        }

        /// <summary>
        /// Throws on an empty series id; otherwise it checks the DirectoryService cache, then a
        /// fresh disk file, then the network, and stores whatever it ends with, including null,
        /// under the file path key.
        /// </summary>
        internal async Task<EpisodesData> EnsureEpisodesInfo(string id, string seasonType, TimeSpan cacheTime,
            IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            string dataFilePath = GetDataFilePath(_config.ApplicationPaths, id, seasonType);
            var cacheKey = dataFilePath;

            if (!directoryService.TryGetFromCache(cacheKey, out EpisodesData episodesInfo))
            {
                var fileInfo = _fileSystem.GetFileSystemInfo(dataFilePath);
                // A file counts as fresh when its last write lies within cacheTime: with two days
                // allowed, a file written three days ago is ignored and refetched.
                if (fileInfo.Exists && (DateTimeOffset.UtcNow - _fileSystem.GetLastWriteTimeUtc(fileInfo)) <= cacheTime)
                {
                    episodesInfo = await JsonSerializer.DeserializeFromFileAsync<EpisodesData>(dataFilePath).ConfigureAwait(false);
                }

                if (episodesInfo == null)
                {
                    episodesInfo = await FetchMainResult(id, seasonType, cancellationToken).ConfigureAwait(false);

                    if (episodesInfo != null)
                    {
                        // The series folder is created before writing, since it may not exist for
                        // a series seen for the first time; a null fetch writes nothing.
                        _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(dataFilePath));
                        JsonSerializer.SerializeToFile(episodesInfo, dataFilePath);
                    }
                }

                directoryService.AddOrUpdateCache(cacheKey, episodesInfo);
            }

            return episodesInfo;
        }

        /// <summary>
        /// Same tiers as the overload above, but the file name and URL include the language, so
        /// each language gets its own cache entry and file.
        /// </summary>
        internal async Task<EpisodesData> EnsureEpisodesInfo(string id, string seasonType, string language, TimeSpan cacheTime,
            IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            string dataFilePath = GetDataFilePath(_config.ApplicationPaths, id, seasonType, language);
            var cacheKey = dataFilePath;

            if (!directoryService.TryGetFromCache(cacheKey, out EpisodesData episodesInfo))
            {
                var fileInfo = _fileSystem.GetFileSystemInfo(dataFilePath);
                if (fileInfo.Exists && (DateTimeOffset.UtcNow - _fileSystem.GetLastWriteTimeUtc(fileInfo)) <= cacheTime)
                {
                    episodesInfo = await JsonSerializer.DeserializeFromFileAsync<EpisodesData>(dataFilePath).ConfigureAwait(false);
                }

                if (episodesInfo == null)
                {
                    episodesInfo = await FetchMainResult(id, seasonType, language, cancellationToken).ConfigureAwait(false);

                    if (episodesInfo != null)
                    {
                        _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(dataFilePath));
                        JsonSerializer.SerializeToFile(episodesInfo, dataFilePath);
                    }
                }

                directoryService.AddOrUpdateCache(cacheKey, episodesInfo);
            }

            return episodesInfo;
        }

        /// <summary>
        /// Fetches one page by appending its number as a query string; a 404 yields null, while any
        /// other HTTP error and any unsuccessful response body throw.
        /// </summary>
        private async Task<EpisodesResponse> FetchEpisodes(string url, int page, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                url = url + "?page=" + page.ToString(CultureInfo.InvariantCulture);

                var requestOptions = new HttpRequestOptions
                {
                    Url = url,
                    CancellationToken = cancellationToken
                };

                using (var response = await EntryPoint.Instance.GetResponse(requestOptions, "GET").ConfigureAwait(false))
                {
                    using (Stream json = response.Content)
                    {
                        var result = await JsonSerializer.DeserializeFromStreamAsync<EpisodesResponse>(json).ConfigureAwait(false);

                        result.ThrowIfNotSuccessful();

                        return result;
                    }
                }
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode.HasValue)
                {
                    if (ex.StatusCode.Value == System.Net.HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Pages start at 0 and episodes from later pages are appended to the first page's list;
        /// fetching stops on a null or empty page, a page shorter than page_size, or after 100
        /// pages. With a page size of 500 and 1200 episodes, pages 0 and 1 hold 500 each, and page
        /// 2 returns 200 and stops the loop.
        /// </summary>
        private async Task<EpisodesData> FetchEpisodesWithAllPages(string url, CancellationToken cancellationToken)
        {
            int page = 0;
            EpisodesResponse totalResult = null;

            do
            {
                var result = await FetchEpisodes(url, page, cancellationToken).ConfigureAwait(false);
                if (result == null)
                {
                    break;
                }

                if (totalResult == null)
                {
                    totalResult = result;
                }
                else
                {
                    if (result == null)
                    {
                        break;
                    }
                    else
                    {
                        totalResult.data.episodes.AddRange(result.data.episodes);
                    }
                }

                if (result.data.episodes.Count == 0)
                {
                    break;
                }

                if (result.data.episodes.Count < result.links.page_size)
                {
                    break;
                }

                page++;
            }
            // Just in case this somehow gets stuck in an infinite loop, don't continue forever
            while (page < 100);

            // Null when even the first page was not found.
            return totalResult?.data;
        }

        /// <summary>
        /// Language-specific list URL; a 404 anywhere in the paging ends in null rather than an
        /// exception.
        /// </summary>
        private async Task<EpisodesData> FetchMainResult(string seriesId, string seasonType, string tvdbLanguage, CancellationToken cancellationToken)
        {
            try
            {
                string url = EntryPoint.BaseUrl + "/series/" + seriesId + "/episodes/" + seasonType + "/" + tvdbLanguage;

                return await FetchEpisodesWithAllPages(url, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode.HasValue)
                {
                    if (ex.StatusCode.Value == System.Net.HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Base list URL without a language segment, with the same 404 handling.
        /// </summary>
        private async Task<EpisodesData> FetchMainResult(string seriesId, string seasonType, CancellationToken cancellationToken)
        {
            try
            {
                string url = EntryPoint.BaseUrl + "/series/" + seriesId + "/episodes/" + seasonType;
                return await FetchEpisodesWithAllPages(url, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode.HasValue)
                {
                    if (ex.StatusCode.Value == System.Net.HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// For seasonType "dvd" this gives "episodes-dvd.json" inside the series data folder.
        /// </summary>
        internal static string GetDataFilePath(IApplicationPaths appPaths, string seriesId, string seasonType)
        {
            string filename = string.Format("episodes-{0}.json", seasonType);

            return Path.Combine(TvdbSeriesProvider.GetSeriesDataPath(appPaths, seriesId), filename);
        }

        /// <summary>
        /// Adds the language to the file name, so "dvd" with language L becomes
        /// "episodes-dvd-L.json" next to the base file.
        /// </summary>
        internal static string GetDataFilePath(IApplicationPaths appPaths, string seriesId, string seasonType, string language)
        {
            string filename = string.Format("episodes-{0}-{1}.json", seasonType, language);

            return Path.Combine(TvdbSeriesProvider.GetSeriesDataPath(appPaths, seriesId), filename);
        }

        /// <summary>
        /// Fixed ordering value of 0 for this provider.
        /// </summary>
        public int Order
        {
            get
            {
                return 0;
            }
        }
    }
}
