/*
 * Supplies series metadata from Tvdb. A lookup starts from the series' provider ids, or from a
 * name search when there is no Tvdb id. Series records are loaded through EnsureSeriesInfo, which
 * checks the directory service's cache, then a recent series.json on disk under the cache path,
 * and only then the extended series endpoint. AddSeriesInfo maps the record onto a new Series.
 * When an episode air date is given, name-search results are narrowed by AiredWithin, which
 * re-runs GetMetadata for each candidate. The image and episode code reach this instance through
 * the static Current property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;

namespace Tvdb
{
    public partial class TvdbSeriesProvider : TvdbBaseProvider<Series, SeriesInfo>, IRemoteMetadataProviderWithOptions<Series, SeriesInfo>, IHasOrder, ISeriesMetadataProvider, IHasSupportedExternalIdentifiers
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance and is
        /// null until one exists.
        /// </summary>
        internal static TvdbSeriesProvider Current { get; private set; }
        private readonly IZipClient _zipClient;
        private readonly IFileSystem _fileSystem;
        private readonly IServerConfigurationManager _config;
        private readonly ILogger _logger;
        private readonly ILibraryManager _libraryManager;
        private readonly ILocalizationManager _localizationManager;


        public TvdbSeriesProvider(IZipClient zipClient, IJsonSerializer jsonSerializer, IHttpClient httpClient, IFileSystem fileSystem, IServerConfigurationManager config, ILogger logger,
            ILibraryManager libraryManager, ILocalizationManager localizationManager) : base(jsonSerializer, httpClient)
        {
            _zipClient = zipClient;
            _fileSystem = fileSystem;
            _config = config;
            _logger = logger;
            _libraryManager = libraryManager;
            _localizationManager = localizationManager;
            Current = this;
        }

        public string[] GetSupportedExternalIdentifiers()
        {
            return new string[] {
                MetadataProviders.Tvdb.ToString()
            };
        }

        /// <summary>
        /// A valid Tvdb id that yields metadata returns that one series as the only result.
        /// Otherwise, including when the id leads to no data, it falls back to a name search.
        /// </summary>
        public async Task<IEnumerable<RemoteSearchResult>> GetSearchResults(SeriesInfo searchInfo, CancellationToken cancellationToken)
        {
            var seriesProviderIds = searchInfo.ProviderIds;
            var directoryService = new DirectoryService(_fileSystem);

            if (IsValidSeries(seriesProviderIds))
            {
                var metadataResult = await GetMetadata(new RemoteMetadataFetchOptions<SeriesInfo>
                {
                    SearchInfo = searchInfo,
                    DirectoryService = directoryService
                }, cancellationToken).ConfigureAwait(false);

                if (metadataResult.HasMetadata)
                {
                    return new List<RemoteSearchResult> { metadataResult.ToRemoteSearchResult(Name) };
                }
            }

            return await FindItem(searchInfo, "series", directoryService, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a result whose QueriedById tells whether the Tvdb id came from the caller rather
        /// than from a search. HasMetadata is set only when an id was known or found.
        /// </summary>
        public async Task<MetadataResult<Series>> GetMetadata(RemoteMetadataFetchOptions<SeriesInfo> options, CancellationToken cancellationToken)
        {
            var searchInfo = options.SearchInfo;
            MetadataResult<Series> result = new MetadataResult<Series>();
            result.QueriedById = true;
            // The id found by a search is written into this dictionary, which the rest of the
            // method reads.
            ProviderIdDictionary seriesProviderIds = new ProviderIdDictionary(searchInfo.ProviderIds);

            // If there is no Tvdb ID specified, automatically search
            // Not much real data to go on since SeriesInfo is lean
            if (!IsValidSeries(seriesProviderIds))
            {
                result.QueriedById = false;
                var searchResults = await FindItem(searchInfo, "series", options.DirectoryService, cancellationToken).ConfigureAwait(false);

                // Only the first search result is used; an empty list or a result without a Tvdb
                // id leaves the dictionary unchanged, and the method returns the empty result.
                var resultId = searchResults.FirstOrDefault()?.GetProviderId(MetadataProviders.Tvdb);
                if (!string.IsNullOrEmpty(resultId))
                {
                    seriesProviderIds[MetadataProviders.Tvdb.ToString()] = resultId;
                }
            }

            // Checked between the search and the fetch, so a cancelled call does not go on to
            // download series data.
            cancellationToken.ThrowIfCancellationRequested();

            // Only fetch data from Tvdb once an Id is known
            if (IsValidSeries(seriesProviderIds))
            {
                // FetchSeriesData builds a fresh result, so the flag is saved here and written
                // back afterwards; otherwise the search-versus-id distinction would be lost.
                var queriedById = result.QueriedById;
                result = await FetchSeriesData(
                    seriesProviderIds[MetadataProviders.Tvdb.ToString()],
                    EntryPoint.Instance.ConvertToTvdbLanguages(searchInfo),
                    searchInfo.MetadataCountryCode,
                    options.DirectoryService,
                    cancellationToken).ConfigureAwait(false);

                result.QueriedById = queriedById;
                // A series record that was not found leaves Item null, which is reported as no
                // metadata instead of an error.
                result.HasMetadata = result.Item != null;
            }
            return result;
        }

        /// <summary>
        /// Filters only when the results came from a name search and an episode air date is known.
        /// Candidates are checked one after another, and each check may fetch metadata, so a long
        /// list means that many sequential lookups.
        /// </summary>
        protected override async Task<List<RemoteSearchResult>> FilterSearchResults(List<RemoteSearchResult> results, SeriesInfo searchInfo, bool foundByName, MediaBrowser.Controller.Providers.IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            var episodeAirDate = searchInfo.EpisodeAirDate;
            if (episodeAirDate != null && foundByName)
            {
                var newResults = new List<RemoteSearchResult>();
                foreach (var result in results)
                {
                    if (await AiredWithin(result, episodeAirDate.Value, searchInfo, directoryService, cancellationToken).ConfigureAwait(false))
                    {
                        newResults.Add(result);
                    }
                }

                results = newResults;
            }

            return results;
        }

        internal static string GetSeriesDataPath(IApplicationPaths appPaths, string tvdbId)
        {
            return Path.Combine(GetSeriesDataPath(appPaths), tvdbId);
        }

        /// <summary>
        /// Every series gets a single series.json inside its Tvdb-id folder under the cache path;
        /// an empty id throws, since it would collapse the path onto the shared folder.
        /// </summary>
        private string GetDataFilePath(string tvdbId)
        {
            if (string.IsNullOrEmpty(tvdbId))
            {
                throw new ArgumentNullException("tvdbId");
            }

            var seriesDataPath = GetSeriesDataPath(_config.ApplicationPaths, tvdbId);

            var filename = "series.json";

            return Path.Combine(seriesDataPath, filename);
        }

        /// <summary>
        /// Lookup order is the directory service's cache, then the file on disk if its last write
        /// is no older than MetadataRefreshCacheTime, then the network. A fresh network result is
        /// written back to disk, so later calls can skip the request.
        /// </summary>
        internal async Task<SeriesData> EnsureSeriesInfo(string tvdbId, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(tvdbId))
            {
                throw new ArgumentNullException("tvdbId");
            }

            var seriesDataPath = GetDataFilePath(tvdbId);
            var cacheKey = seriesDataPath;

            // The full file path is the cache key, so different series never share an entry.
            if (directoryService.TryGetFromCache<SeriesData>(cacheKey, out var seriesDataInfo))
                return seriesDataInfo;

            var fileInfo = _fileSystem.GetFileSystemInfo(seriesDataPath);

            // A stale or missing file leaves seriesDataInfo null, which forces a network fetch
            // below.
            if (fileInfo.Exists && DateTimeOffset.UtcNow - _fileSystem.GetLastWriteTimeUtc(fileInfo) <= EntryPoint.MetadataRefreshCacheTime)
            {
                seriesDataInfo = await JsonSerializer.DeserializeFromFileAsync<SeriesData>(seriesDataPath).ConfigureAwait(false);
            }

            if (seriesDataInfo == null)
            {
                seriesDataInfo = await FetchMainResult(tvdbId, cancellationToken).ConfigureAwait(false);

                // A not-found series (null) is never written to disk, so the next call asks the
                // network again.
                if (seriesDataInfo != null)
                {
                    // The series folder may not exist yet on a first fetch, so it is created
                    // before writing.
                    _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(seriesDataPath));

                    JsonSerializer.SerializeToFile(seriesDataInfo, seriesDataPath);
                }
            }

            directoryService.AddOrUpdateCache(cacheKey, seriesDataInfo);

            return seriesDataInfo;
        }

        /// <summary>
        /// Requests the extended series record with translations included. A 404 is turned into
        /// null, and any other HTTP error propagates to the caller.
        /// </summary>
        private async Task<SeriesData> FetchMainResult(string id, CancellationToken cancellationToken)
        {
            var url = EntryPoint.BaseUrl + "/series/" + id + "/extended?meta=translations&short=false";

            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                using (var response = await EntryPoint.Instance.GetResponse(new HttpRequestOptions
                {
                    Url = url,
                    CancellationToken = cancellationToken
                }, "GET").ConfigureAwait(false))
                {
                    using (var json = response.Content)
                    {
                        var obj = await JsonSerializer.DeserializeFromStreamAsync<TvdbResponse<SeriesData>>(json).ConfigureAwait(false);
                        // A response that parses but reports failure is raised as an error here
                        // instead of returning partial data.
                        obj.ThrowIfNotSuccessful();

                        return obj.data;
                    }
                }
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode.HasValue && ex.StatusCode.Value == HttpStatusCode.NotFound)
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// An unknown series gives a result whose Item is null; otherwise a new Series is filled
        /// from the record.
        /// </summary>
        private async Task<MetadataResult<Series>> FetchSeriesData(string tvdbId, string[] tvdbLanguages, string country, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            var result = new MetadataResult<Series>();

            var data = await EnsureSeriesInfo(tvdbId, directoryService, cancellationToken).ConfigureAwait(false);
            if (data == null)
            {
                return result;
            }

            result.Item = new Series();
            AddSeriesInfo(result, data, tvdbLanguages, country);

            return result;
        }

        /// <summary>
        /// Fields missing from the record are left at their Series defaults, except Name, which
        /// falls back to the untranslated name.
        /// </summary>
        private void AddSeriesInfo(MetadataResult<Series> metadataResult, SeriesData data, string[] tvdbLanguages, string country)
        {
            var series = metadataResult.Item;

            if (TryParseAirDate(data.firstAired, out var firstAired))
            {
                series.PremiereDate = firstAired;
                series.ProductionYear = firstAired.Year;
            }

            if (data.averageRuntime > 0)
            {
                // Minutes are converted to ticks, so an average runtime of 45 becomes 45 × 60 ×
                // 10,000,000 = 27,000,000,000 ticks; zero or negative leaves RunTimeTicks unset.
                series.RunTimeTicks = TimeSpan.FromMinutes(data.averageRuntime).Ticks;
            }

            // Status names are compared ignoring case; any other name leaves Status unchanged.
            if (string.Equals(data.status?.name, "Continuing", StringComparison.OrdinalIgnoreCase))
            {
                series.Status = SeriesStatus.Continuing;
            }
            else if (string.Equals(data.status?.name, "Ended", StringComparison.OrdinalIgnoreCase))
            {
                series.Status = SeriesStatus.Ended;
            }

            // Depends on Status having been set just above, so an EndDate is recorded only for
            // series marked Ended.
            if (series.Status == SeriesStatus.Ended && TryParseAirDate(data.lastAired, out var lastAired))
            {
                series.EndDate = lastAired;
            }

            // The record's own id is written last-wins over the id the caller supplied, and remote
            // ids below can add ids for other providers.
            series.SetProviderId(MetadataProviders.Tvdb, data.id.ToString(CultureInfo.InvariantCulture));

            if (data.remoteIds != null)
            {
                foreach (var id in data.remoteIds)
                {
                    var pair = id.GetProviderId();
                    series.ProviderIds[pair.Key] = pair.Value;
                }
            }

            // Both translation lookups use the same language order and allow fallback
            // translations.
            var translation = data.translations?.GetOverviewTranslation(tvdbLanguages, includeFallbackTranslations: true);
            if (translation != null)
            {
                series.Overview = translation.overview;
            }

            var nameTranslation = data.translations?.GetNameTranslation(tvdbLanguages, includeFallbackTranslations: true);
            if (nameTranslation != null)
            {
                series.Name = nameTranslation.name;
            }
            else
            {
                series.Name = data.name;
            }

            if (data.genres != null)
            {
                series.SetGenres(data.genres.Select(i => i.name));
            }

            if (data.companies != null)
            {
                series.SetStudios(data.companies.Select(i => i.name));
            }

            if (data.contentRatings != null)
            {
                var ratings = data.contentRatings;

                // The rating is picked for the caller's country by the episode provider, so series
                // and episodes share the same choice rule.
                var contentRating = TvdbEpisodeProvider.Current.GetContentRating(ratings, country);
                if (contentRating != null)
                {
                    series.OfficialRating = contentRating.name;
                }
            }

            // Clears people from any earlier fill before adding the characters from this record.
            metadataResult.ResetPeople();
            if (data.characters != null)
            {
                foreach (var person in GetPersonInfos(data.characters, null, false))
                {
                    metadataResult.AddPerson(person);
                }
            }
        }

        /// <summary>
        /// A missing key, an empty id or a whitespace-only id all count as invalid.
        /// </summary>
        internal static bool IsValidSeries(Dictionary<string, string> seriesProviderIds)
        {
            if (seriesProviderIds.TryGetValue(MetadataProviders.Tvdb.ToString(), out string tvdbId) && !string.IsNullOrWhiteSpace(tvdbId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares years only, not full dates. Candidates without a premiere date, or whose
        /// metadata cannot be loaded, are rejected. For example, an episode from 2010 fails against
        /// a premiere in 2012 or an end year of 2008, but passes against 2009 to 2011.
        /// </summary>
        private async Task<bool> AiredWithin(RemoteSearchResult remoteSearchResult, DateTimeOffset episodeAirDate, SeriesInfo seriesSearchInfo, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            _logger.Info("Checking AiredWithin for {0}. episodeAirDate: {1}", remoteSearchResult.Name, episodeAirDate.UtcDateTime.ToShortDateString());

            // This first check uses only the search result's own premiere date, so unlikely
            // candidates are dropped before any metadata fetch.
            if (remoteSearchResult.PremiereDate != null)
            {
                if (episodeAirDate.Year < remoteSearchResult.PremiereDate.Value.Year)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            var seriesInfo = new SeriesInfo
            {
                ProviderIds = remoteSearchResult.ProviderIds,
                MetadataLanguage = seriesSearchInfo.MetadataLanguage,
                MetadataCountryCode = seriesSearchInfo.MetadataCountryCode,
                EnableAdultMetadata = seriesSearchInfo.EnableAdultMetadata,
                DisplayOrder = seriesSearchInfo.DisplayOrder,
                Name = remoteSearchResult.Name,
                Year = remoteSearchResult.ProductionYear,
                PremiereDate = remoteSearchResult.PremiereDate
            };

            // This may start its own name search if the candidate has no Tvdb id, because
            // GetMetadata searches whenever the id is missing.
            var result = await GetMetadata(new RemoteMetadataFetchOptions<SeriesInfo>
            {
                SearchInfo = seriesInfo,
                DirectoryService = directoryService
            }, cancellationToken).ConfigureAwait(false);

            if (result.HasMetadata)
            {
                _logger.Info("AiredWithin for {0} Item.PremiereDate: {1}, Item.EndDate: {2}",
                    seriesInfo.Name,
                    result.Item.PremiereDate?.UtcDateTime.ToShortDateString(),
                    result.Item.EndDate?.UtcDateTime.ToShortDateString());

                if (result.Item.PremiereDate != null)
                {
                    if (episodeAirDate.Year < result.Item.PremiereDate.Value.Year)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // A series with no end date is treated as still airing, so any year from the
                // premiere on passes.
                if (result.Item.EndDate != null)
                {
                    if (episodeAirDate.Year > result.Item.EndDate.Value.Year)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the folder from the first non-empty id in the order Tvdb, Imdb, Zap2It, and
        /// returns null when none is present.
        /// </summary>
        internal static string GetSeriesDataPath(IApplicationPaths appPaths, Dictionary<string, string> seriesProviderIds)
        {
            if (seriesProviderIds.TryGetValue(MetadataProviders.Tvdb.ToString(), out var id) && !string.IsNullOrEmpty(id))
            {
                return Path.Combine(GetSeriesDataPath(appPaths), id);
            }

            if (seriesProviderIds.TryGetValue(MetadataProviders.Imdb.ToString(), out id) && !string.IsNullOrEmpty(id))
            {
                return Path.Combine(GetSeriesDataPath(appPaths), id);
            }

            if (seriesProviderIds.TryGetValue(MetadataProviders.Zap2It.ToString(), out id) && !string.IsNullOrEmpty(id))
            {
                return Path.Combine(GetSeriesDataPath(appPaths), id);
            }

            return null;
        }

        /// <summary>
        /// Root folder shared by all series data, inside the application cache path.
        /// </summary>
        internal static string GetSeriesDataPath(IApplicationPaths appPaths)
        {
            var dataPath = Path.Combine(appPaths.CachePath, "tvdb");

            return dataPath;
        }
    }
}
