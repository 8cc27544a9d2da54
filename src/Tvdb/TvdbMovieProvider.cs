/*
 * Looks up a movie's TVDB record and maps it onto a Movie, with search results and images built
 * from the same data. GetSearchResults and GetMetadata resolve a TVDB id from the item's provider
 * ids or, failing that, from the first name-search hit. FetchMovieData then loads the record
 * through EnsureMovieInfo, and AddMovieInfo copies dates, ids, translated text, trailers, genres,
 * studios, rating and cast. EnsureMovieInfo tries three sources in turn: the directory-service
 * cache, a movie.json file under the cache path while it is younger than
 * EntryPoint.MetadataRefreshCacheTime, and finally the extended movie endpoint. The constructor
 * publishes the instance through the static Current so the movie image provider can share this
 * loading and caching.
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
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;

namespace Tvdb
{
    public class TvdbMovieProvider : TvdbBaseProvider<Movie, MovieInfo>,
        IRemoteMetadataProviderWithOptions<Movie, MovieInfo>, IHasOrder, IHasSupportedExternalIdentifiers
    {
        private readonly IFileSystem _fileSystem;
        private readonly IServerConfigurationManager _config;

        /// <summary>
        /// Holds whichever instance was constructed last; it stays null until the constructor has
        /// run once.
        /// </summary>
        internal static TvdbMovieProvider Current { get; private set; }

        public TvdbMovieProvider(IHttpClient httpClient, IJsonSerializer jsonSerializer, IFileSystem fileSystem, IServerConfigurationManager config)
            : base(jsonSerializer, httpClient)
        {
            _fileSystem = fileSystem;
            _config = config;
            Current = this;
        }

        public string[] GetSupportedExternalIdentifiers()
        {
            return new string[] { MetadataProviders.Tvdb.ToString() };
        }

        public int Order => 2;

        public async Task<IEnumerable<RemoteSearchResult>> GetSearchResults(MovieInfo searchInfo, CancellationToken cancellationToken)
        {
            // A fresh DirectoryService per search means cached entries are shared only by the
            // calls made inside this one search.
            var directoryService = new DirectoryService(_fileSystem);
            if (IsValidMovie(searchInfo.ProviderIds))
            {
                var movie = await GetMetadata(new RemoteMetadataFetchOptions<MovieInfo>
                {
                    SearchInfo = searchInfo,
                    DirectoryService = directoryService

                }, cancellationToken).ConfigureAwait(false);

                // A known id that yields no data falls through to the name search below instead of
                // returning nothing.
                if (movie.HasMetadata)
                {
                    return new List<RemoteSearchResult>
                    {
                        movie.ToRemoteSearchResult(Name)
                    };
                }
            }

            return await FindItem(searchInfo, "movie", directoryService, cancellationToken).ConfigureAwait(false);
        }

        public async Task<MetadataResult<Movie>> GetMetadata(RemoteMetadataFetchOptions<MovieInfo> options, CancellationToken cancellationToken)
        {
            var searchInfo = options.SearchInfo;

            var result = new MetadataResult<Movie>();
            // Starts true and is cleared only when the id has to be found by search, so callers
            // can tell a direct id lookup from a search match.
            result.QueriedById = true;

            var providerIds = new ProviderIdDictionary(searchInfo.ProviderIds);

            if (!IsValidMovie(providerIds))
            {
                result.QueriedById = false;

                // Only the first search hit is used; if there is none or it has no TVDB id,
                // providerIds stays invalid and the result is returned as created, with no item.
                var searchResult = (await FindItem(searchInfo, "movie", options.DirectoryService, cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault();

                if (searchResult != null)
                {
                    var id = searchResult.GetProviderId(MetadataProviders.Tvdb);
                    if (!string.IsNullOrEmpty(id))
                    {
                        providerIds[MetadataProviders.Tvdb.ToString()] = id;
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Example: a movie with no TVDB id whose first search hit carries id 123 reaches here
            // with 123 under the Tvdb key, is fetched by that id, and ends with QueriedById false.
            if (IsValidMovie(providerIds))
            {
                // FetchMovieData builds a new result object, so the flag is saved here and copied
                // back, and HasMetadata is derived from whether an item came back.
                var queriedById = result.QueriedById;
                result = await FetchMovieData(providerIds[MetadataProviders.Tvdb.ToString()], EntryPoint.Instance.ConvertToTvdbLanguages(searchInfo), searchInfo.MetadataCountryCode, options.DirectoryService, cancellationToken).ConfigureAwait(false);
                result.QueriedById = queriedById;
                result.HasMetadata = result.Item != null;
            }

            return result;
        }

        private async Task<MetadataResult<Movie>> FetchMovieData(string tvdbId, string[] tvdbLanguages, string country, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            var result = new MetadataResult<Movie>();

            var data = await EnsureMovieInfo(tvdbId, directoryService, cancellationToken).ConfigureAwait(false);

            // An id with no record, such as a 404 from the server, returns a result with no Item,
            // which GetMetadata reports as HasMetadata false.
            if (data == null)
            {
                return result;
            }

            result.Item = new Movie();

            AddMovieInfo(result, data, tvdbLanguages, country);

            return result;
        }

        private void AddMovieInfo(MetadataResult<Movie> metadataResult, MovieData data, string[] tvdbLanguages, string country)
        {
            var movie = metadataResult.Item;

            // Premiere date and year are both left unset when the first-release date is missing or
            // cannot be parsed.
            if (TryParseAirDate(data.first_release?.date, out var firstAired))
            {
                movie.PremiereDate = firstAired;
                movie.ProductionYear = firstAired.Year;
            }

            movie.SetProviderId(MetadataProviders.Tvdb, data.id.ToString(CultureInfo.InvariantCulture));

            if (data.remoteIds != null)
            {
                // Each remote id is written with the indexer, so a later entry replaces any value
                // already stored under the same key.
                foreach (var id in data.remoteIds)
                {
                    var nameValue = id.GetProviderId();
                    movie.ProviderIds[nameValue.Key] = nameValue.Value;
                }
            }

            var overviewTranslation = data.translations?.GetOverviewTranslation(tvdbLanguages, true);

            if (overviewTranslation != null)
            {
                movie.Overview = overviewTranslation.overview;
            }

            // The translated name is preferred and the record's own name is the fallback, whereas
            // the overview has no fallback and stays unset.
            var nameTranslation = data.translations?.GetNameTranslation(tvdbLanguages, true);

            if (nameTranslation != null)
            {
                movie.Name = nameTranslation.name;
            }
            else
            {
                movie.Name = data.name;
            }

            if (data.trailers != null)
            {
                movie.RemoteTrailers = GetRemoteTrailers(data.trailers, tvdbLanguages);
            }

            if (data.genres != null)
            {
                movie.SetGenres(data.genres.Select(i => i.name));
            }

            if (data.studios != null)
            {
                movie.SetStudios(data.studios.Select(i => i.name));
            }

            if (data.contentRatings != null)
            {
                // Picking the rating for the country is delegated to the episode provider's shared
                // instance, so TvdbEpisodeProvider.Current has to exist by this point.
                var contentRating = TvdbEpisodeProvider.Current.GetContentRating(data.contentRatings, country);

                if (contentRating != null)
                {
                    movie.OfficialRating = contentRating.name;
                }
            }

            // People are cleared before the cast is added, so the result holds only this record's
            // characters.
            metadataResult.ResetPeople();

            if (data.characters != null)
            {
                var people = GetPersonInfos(data.characters, null, false);

                foreach (var person in people)
                {
                    metadataResult.AddPerson(person);
                }
            }
        }

        internal async Task<MovieData> EnsureMovieInfo(string tvdbId, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            // Both here and in GetDataFilePath, a null or empty id throws ArgumentNullException
            // before any path is built.
            if (string.IsNullOrEmpty(tvdbId))
            {
                throw new ArgumentNullException(nameof(tvdbId));
            }

            var path = GetDataFilePath(tvdbId);

            // The cache key is the data file path, so each movie has one in-memory entry matching
            // its one file on disk.
            var cacheKey = path;


            if (!directoryService.TryGetFromCache(cacheKey, out MovieData result))
            {
                var fileInfo = _fileSystem.GetFileSystemInfo(path);

                // A file older than the refresh cache time, or one that deserializes to null, is
                // ignored and the movie is refetched, with the new download overwriting the file.
                if (fileInfo.Exists
                    && (DateTimeOffset.UtcNow - _fileSystem.GetLastWriteTimeUtc(fileInfo)) <= EntryPoint.MetadataRefreshCacheTime)
                {
                    result = await JsonSerializer.DeserializeFromFileAsync<MovieData>(path)
                            .ConfigureAwait(false);
                }

                if (result == null)
                {
                    result = await FetchMainResult(tvdbId, cancellationToken).ConfigureAwait(false);

                    if (result != null)
                    {
                        _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(path));
                        JsonSerializer.SerializeToFile(result, path);
                    }
                }

                // The result is stored under the key even when it is null.
                directoryService.AddOrUpdateCache(cacheKey, result);
            }

            return result;
        }

        private async Task<MovieData> FetchMainResult(string id, CancellationToken cancellationToken)
        {
            // For id 123 this requests BaseUrl + /movies/123/extended?meta=translations, so the
            // translations used for the name and overview come with the record.
            var url = EntryPoint.BaseUrl + "/movies/" + id + "/extended?meta=translations";

            cancellationToken.ThrowIfCancellationRequested();

            MovieData doc;

            try
            {
                using (var response = await EntryPoint.Instance.GetResponse(new HttpRequestOptions
                {
                    Url = url,
                    CancellationToken = cancellationToken

                }, "GET").ConfigureAwait(false))
                using (var json = response.Content)
                {
                    MovieResponse obj = await JsonSerializer.DeserializeFromStreamAsync<MovieResponse>(json)
                                  .ConfigureAwait(false);
                    // The response's own success check runs before its data is read.
                    obj.ThrowIfNotSuccessful();
                    doc = obj.data;
                }
            }
            catch (HttpException ex)
            {
                // Only a 404 becomes null, which also means no file is written for that id; every
                // other HTTP failure, including one with no status code, is rethrown.
                if (ex.StatusCode.HasValue)
                {
                    if (ex.StatusCode.Value == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                }

                throw;
            }

            cancellationToken.ThrowIfCancellationRequested();

            return doc;
        }

        internal static string GetMovieDataPath(IApplicationPaths appPaths)
        {
            return Path.Combine(appPaths.CachePath, "tvdb-movies");
        }

        internal static string GetMovieDataPath(IApplicationPaths appPaths, string tvdbId)
        {
            // For id 123 this gives CachePath/tvdb-movies/123, and GetDataFilePath appends
            // movie.json to it.
            return Path.Combine(GetMovieDataPath(appPaths), tvdbId);
        }

        private string GetDataFilePath(string tvdbId)
        {
            if (string.IsNullOrEmpty(tvdbId))
            {
                throw new ArgumentNullException(nameof(tvdbId));
            }

            var dataPath = GetMovieDataPath(_config.ApplicationPaths, tvdbId);

            return Path.Combine(dataPath, "movie.json");
        }

        /// <summary>
        /// True only when the Tvdb key is present with a non-blank value; a key holding an empty or
        /// whitespace string counts as missing.
        /// </summary>
        internal static bool IsValidMovie(Dictionary<string, string> providerIds)
        {
            string id;
            if (providerIds.TryGetValue(MetadataProviders.Tvdb.ToString(), out id))
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
