/*
 * Provides season metadata from Tvdb by first matching the season inside the series record and
 * then loading the season's own extended record. GetTvdbSeason (async) loads the series data
 * through TvdbSeriesProvider.Current. The static GetTvdbSeason then picks the season by its Tvdb
 * id or by number and season type. EnsureSeasonInfo fetches the detailed season, caching it in the
 * directory service and in a JSON file next to the series data. GetMetadata maps translated name
 * and overview, index number and id onto a new Season. The static matcher is also used by
 * TvdbSeasonImageProvider.
 */
#pragma warning disable CS1591

using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;

namespace Tvdb
{
    public class TvdbSeasonProvider :  TvdbBaseProvider<Season, SeasonInfo>, IRemoteMetadataProviderWithOptions<Season, SeasonInfo>
    {
        private readonly IFileSystem _fileSystem;
        private readonly IServerConfigurationManager _config;
        private readonly ILogger _logger;

        /// <summary>
        /// Set by the constructor, so it refers to the instance constructed last.
        /// </summary>
        internal static TvdbSeasonProvider Current { get; private set; }

        public TvdbSeasonProvider(IFileSystem fileSystem, IServerConfigurationManager configurationManager, IJsonSerializer jsonSerializer, IHttpClient httpClient, ILogger logger)
            : base(jsonSerializer, httpClient)
        {
            _fileSystem = fileSystem;
            _config = configurationManager;
            _logger = logger;

            Current = this;
        }

        public async Task<IEnumerable<RemoteSearchResult>> GetSearchResults(SeasonInfo searchInfo, CancellationToken cancellationToken)
        {
            // Search just runs a full metadata fetch with a fresh DirectoryService and wraps a hit
            // as a single result, so it returns at most one entry.
            var result = await GetMetadata(new RemoteMetadataFetchOptions<SeasonInfo>
            {
                SearchInfo = searchInfo,
                DirectoryService = new DirectoryService(_fileSystem)
            }, cancellationToken).ConfigureAwait(false);

            if (result.HasMetadata)
            {
                return new List<RemoteSearchResult>()
                {
                    result.ToRemoteSearchResult(Name)
                };
            }

            return new List<RemoteSearchResult>();
        }

        public async Task<MetadataResult<Season>> GetMetadata(RemoteMetadataFetchOptions<SeasonInfo> options, CancellationToken cancellationToken)
        {
            var info = options.SearchInfo;

            // The language list derived from the lookup info decides which translation is
            // preferred for the name and overview.
            var tvdbLanguages = EntryPoint.Instance.ConvertToTvdbLanguages(info);

            var tvdbSeason = await GetTvdbSeason(info, options.DirectoryService, cancellationToken).ConfigureAwait(false);

            var result = new MetadataResult<Season>();
            if (tvdbSeason != null)
            {
                var item = new Season();

                result.HasMetadata = true;

                // The false argument is passed through to the translation lookup; when no usable
                // overview translation exists, Overview stays unset, with no fallback.
                var overviewTranslation = tvdbSeason.translations?.GetOverviewTranslation(tvdbLanguages, false);
                if (!string.IsNullOrEmpty(overviewTranslation?.overview))
                {
                    item.Overview = overviewTranslation.overview;
                }

                var nameTranslation = tvdbSeason.translations?.GetNameTranslation(tvdbLanguages, false);
                // The name falls back to the untranslated Tvdb season name when no translation
                // gives a non-empty name.
                if (!string.IsNullOrEmpty(nameTranslation?.name))
                {
                    item.Name = nameTranslation.name;
                }
                else
                {
                    item.Name = tvdbSeason.name;
                }

                // IndexNumber is taken from Tvdb's season number, which may differ from the
                // requested number when the match came from the aired-order fallback.
                item.IndexNumber = tvdbSeason.number;

                // The detailed season's own id is stored, so later refreshes can match by id
                // instead of by number.
                item.SetProviderId(MetadataProviders.Tvdb, tvdbSeason.id.ToString(CultureInfo.InvariantCulture));

                result.Item = item;
            }

            return result;
        }

        private string GetDataFilePath(string seriesTvdbId, string seasonTvdbId)
        {
            if (string.IsNullOrEmpty(seriesTvdbId))
            {
                throw new ArgumentNullException("seriesTvdbId");
            }

            if (string.IsNullOrEmpty(seasonTvdbId))
            {
                throw new ArgumentNullException("seasonTvdbId");
            }

            // Season files sit in the series data folder; season id 42 gives
            // SeriesDataPath/season-42.json.
            var seriesDataPath = TvdbSeriesProvider.GetSeriesDataPath(_config.ApplicationPaths, seriesTvdbId);

            var filename = string.Format("season-{0}.json", seasonTvdbId);

            return Path.Combine(seriesDataPath, filename);
        }

        private async Task<TvdbSeason> EnsureSeasonInfo(string seriesTvdbId, string seasonTvdbId, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(seriesTvdbId))
            {
                throw new ArgumentNullException("seriesTvdbId");
            }

            if (string.IsNullOrEmpty(seasonTvdbId))
            {
                throw new ArgumentNullException("seasonTvdbId");
            }

            var dataFilePath = GetDataFilePath(seriesTvdbId, seasonTvdbId);

            var cacheKey = dataFilePath;

            // The lookup order is the memory cache, then a disk file no older than
            // MetadataRefreshCacheTime, then the network. Whatever results, null included, goes
            // back into the directory-service cache under the file path.
            if (!directoryService.TryGetFromCache(cacheKey, out TvdbSeason seasonInfo))
            {
                var fileSystemInfo = _fileSystem.GetFileSystemInfo(dataFilePath);

                if (fileSystemInfo.Exists && (DateTimeOffset.UtcNow - _fileSystem.GetLastWriteTimeUtc(fileSystemInfo) <= EntryPoint.MetadataRefreshCacheTime))
                {
                    seasonInfo = await JsonSerializer.DeserializeFromFileAsync<TvdbSeason>(dataFilePath).ConfigureAwait(false);
                }

                // A null here means no fresh file or an empty deserialization; a fetched season is
                // written to disk, creating the series folder if it is not there yet.
                if (seasonInfo == null)
                {
                    seasonInfo = await FetchMainResult(seasonTvdbId, cancellationToken).ConfigureAwait(false);

                    if (seasonInfo != null)
                    {
                        _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(dataFilePath));
                        JsonSerializer.SerializeToFile(seasonInfo, dataFilePath);
                    }
                }

                directoryService.AddOrUpdateCache(cacheKey, seasonInfo);
            }

            return seasonInfo;
        }

        private async Task<TvdbSeason> FetchMainResult(string id, CancellationToken cancellationToken)
        {
            // Translations are requested with the season so GetMetadata can pick a localized name
            // and overview from the same record.
            var url = EntryPoint.BaseUrl + "/seasons/" + id + "/extended?meta=translations&short=false";

            // Cancellation is checked before the request is sent.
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
                        var result = await JsonSerializer.DeserializeFromStreamAsync<TvdbResponse<TvdbSeason>>(json).ConfigureAwait(false);

                        // An unsuccessful response envelope throws before its data is returned.
                        result.ThrowIfNotSuccessful();

                        return result.data;
                    }
                }
            }
            catch (HttpException ex)
            {
                // Only a 404 is turned into null, meaning "no such season"; other HTTP errors and
                // exceptions with no status code are rethrown.
                if (ex.StatusCode.HasValue)
                {
                    if (ex.StatusCode.Value == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                }

                throw;
            }
        }

        public async Task<TvdbSeason> GetTvdbSeason(SeasonInfo searchInfo, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            // Matching needs either a season number or a season Tvdb id; without both, null is
            // returned at once.
            if (searchInfo.IndexNumber.HasValue || searchInfo.HasProviderId(MetadataProviders.Tvdb))
            {
                if (TvdbSeriesProvider.IsValidSeries(searchInfo.SeriesProviderIds))
                {
                    try
                    {
                        var seriesProviderIds = searchInfo.SeriesProviderIds;

                        // The series Tvdb id is read directly from SeriesProviderIds; if it is
                        // absent nothing is fetched and null is returned.
                        if (seriesProviderIds.TryGetValue(MetadataProviders.Tvdb.ToString(), out string seriesId))
                        {
                            var data = await TvdbSeriesProvider.Current.EnsureSeriesInfo(seriesId, directoryService, cancellationToken).ConfigureAwait(false);

                            if (data != null)
                            {
                                var displayOrder = searchInfo.SeriesDisplayOrder;

                                // This finds the season entry inside the series record, which
                                // carries an id but is then used to request the fuller season
                                // record.
                                var seasonInfo = GetTvdbSeason(searchInfo, displayOrder, data);
                                if (seasonInfo!=null)
                                {
                                    // If the detailed fetch returns null, such as after a 404, the
                                    // summary entry from the series data is returned so the match
                                    // is not lost.
                                    return await EnsureSeasonInfo(seriesId, seasonInfo.id.ToString(CultureInfo.InvariantCulture), directoryService, cancellationToken).ConfigureAwait(false) ?? seasonInfo;
                                }

                                return null;
                            }
                        }
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            return null;
        }

        public static TvdbSeason GetTvdbSeason(SeasonInfo searchInfo, SeriesDisplayOrder seriesDisplayOrder, SeriesData seriesData)
        {
            // A stored season Tvdb id takes precedence; when that id is not in the series data,
            // null is returned without trying the season number.
            if (searchInfo.ProviderIds.TryGetValue(MetadataProviders.Tvdb.ToString(), out string seasonId))
            {
                return GetSeason(seriesData, seasonId);
            }

            if (searchInfo.IndexNumber.HasValue)
            {
                var seasonNumber = searchInfo.IndexNumber.Value;
                // The number is first matched against the season type for the series' display
                // order, then against the aired-order type. For example, season 2 under a
                // non-aired order that lacks a season 2 falls back to aired season 2.
                var season = GetSeason(seriesData, TvdbEpisodeProvider.GetSeasonType(seriesDisplayOrder), seasonNumber) ??
                    GetSeason(seriesData, TvdbEpisodeProvider.GetSeasonType(SeriesDisplayOrder.Aired), seasonNumber);

                return season;
            }

            return null;
        }
        private static TvdbSeason GetSeason(SeriesData data, string seasonId)
        {
            // A season id that is not an integer under the invariant culture matches nothing;
            // otherwise the first season with that id is returned.
            if (data.seasons != null && int.TryParse(seasonId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            {
                foreach (var season in data.seasons)
                {
                    if (id == season.id)
                    {
                        return season;
                    }
                }
            }

            return null;
        }

        private static TvdbSeason GetSeason(SeriesData data, string seasonType, int seasonNumber)
        {
            if (data.seasons != null)
            {
                foreach (var season in data.seasons)
                {
                    if (seasonNumber == season.number)
                    {
                        // Both number and type must match, and the type comparison ignores case; a
                        // season whose type is null only matches when the requested type string is
                        // also null.
                        if (string.Equals(season.type?.type, seasonType, StringComparison.OrdinalIgnoreCase))
                        {
                            return season;
                        }
                    }
                }
            }

            return null;
        }
    }
}
