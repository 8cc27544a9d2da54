/*
 * Fetches and caches person metadata from the Tvdb web service, keyed by the person's Tvdb id.
 * GetMetadata resolves an id, loads the person record through EnsurePersonInfo and maps its name,
 * birthplace and birth and death dates onto a new Person. EnsurePersonInfo checks three places in
 * turn: the per-refresh directory-service cache, then a JSON file under the cache path if it is
 * recent enough, and only then the network through FetchMainResult. A "not found" reply from the
 * service yields an empty result rather than an error.
 */
#pragma warning disable CS1591

using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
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
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Tvdb
{
    public class TvdbPersonProvider : TvdbBaseProvider<Person, PersonLookupInfo>, IRemoteMetadataProviderWithOptions<Person, PersonLookupInfo>, IHasSupportedExternalIdentifiers
    {
        private readonly IFileSystem _fileSystem;
        private readonly IServerConfigurationManager _configurationManager;
        private readonly ILogger _logger;

        /// <summary>
        /// Set by the constructor, so it holds whichever instance was constructed last, and static
        /// or internal code can reach the provider through it.
        /// </summary>
        internal static TvdbPersonProvider Current { get; private set; }

        public TvdbPersonProvider(IFileSystem fileSystem, IServerConfigurationManager configurationManager, IJsonSerializer jsonSerializer, IHttpClient httpClient, ILogger logger)
            : base(jsonSerializer, httpClient)
        {
            _fileSystem = fileSystem;
            _configurationManager = configurationManager;
            _logger = logger;

            Current = this;
        }

        /// <summary>
        /// Only the Tvdb id is reported as an identifier this provider understands.
        /// </summary>
        public string[] GetSupportedExternalIdentifiers()
        {
            return new string[] { MetadataProviders.Tvdb.ToString() };
        }

        public async Task<IEnumerable<RemoteSearchResult>> GetSearchResults(PersonLookupInfo searchInfo, CancellationToken cancellationToken)
        {
            // A search runs only when the info already carries a Tvdb id; there is no name-based
            // search, so without an id the result is an empty list.
            if (searchInfo.HasProviderId(MetadataProviders.Tvdb))
            {
                // A fresh DirectoryService is used here, so a search never reuses cache entries
                // from an earlier refresh.
                var directoryService = new DirectoryService(_fileSystem);

                var result = await GetMetadata(new RemoteMetadataFetchOptions<PersonLookupInfo>
                {
                    SearchInfo = searchInfo,
                    DirectoryService = directoryService

                }, cancellationToken).ConfigureAwait(false);

                // A single hit at most: the fetched person becomes one search result labelled with
                // this provider's Name.
                if (result.HasMetadata)
                {
                    return new List<RemoteSearchResult>()
                    {
                        result.ToRemoteSearchResult(Name)
                    };
                }
            }

            return new List<RemoteSearchResult>();
        }

        public async Task<MetadataResult<Person>> GetMetadata(RemoteMetadataFetchOptions<PersonLookupInfo> options, CancellationToken cancellationToken)
        {
            var info = options.SearchInfo;

            // An id stored on the lookup info wins; GetTvdbId is only a fallback when the id is
            // missing or empty.
            var tvdbId = info.GetProviderId(MetadataProviders.Tvdb);

            if (string.IsNullOrEmpty(tvdbId))
            {
                tvdbId = await GetTvdbId(info, cancellationToken).ConfigureAwait(false);
            }

            var result = new MetadataResult<Person>();

            // When no id can be resolved, the returned result has HasMetadata false and no Item.
            if (!string.IsNullOrEmpty(tvdbId))
            {
                PersonData personInfo;

                try
                {
                    personInfo = await EnsurePersonInfo(tvdbId, options.DirectoryService, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpException ex)
                {
                    // A 404 from the service means the person does not exist there, so an empty
                    // result is returned; any other HTTP failure is rethrown to the caller.
                    if (ex.StatusCode.HasValue && ex.StatusCode.Value == HttpStatusCode.NotFound)
                    {
                        return result;
                    }
                    throw;
                }

                // EnsurePersonInfo can still return null, for example when FetchMainResult got a
                // 404, so this is a second "not found" path.
                if (personInfo == null)
                {
                    return result;
                }

                var person = new Person();


                result.HasMetadata = true;

                person.Name = personInfo.name;

                // The birthplace is stored as the only entry of ProductionLocations, and only when
                // it has visible text.
                if (!string.IsNullOrWhiteSpace(personInfo.birthPlace))
                {
                    person.ProductionLocations = new string[] { personInfo.birthPlace };
                }

                // Birth maps to PremiereDate and death to EndDate; a value that TryParseAirDate
                // cannot parse leaves the date unset instead of failing.
                if (TryParseAirDate(personInfo.birth, out DateTimeOffset premiereOffset))
                {
                    person.PremiereDate = premiereOffset;
                }

                if (TryParseAirDate(personInfo.death, out DateTimeOffset endOffset))
                {
                    person.EndDate = endOffset;
                }

                // The id is taken from the fetched record rather than the request and formatted
                // with the invariant culture, so it reads the same on every server locale.
                person.SetProviderId(MetadataProviders.Tvdb, personInfo.id.ToString(CultureInfo.InvariantCulture));

                result.HasMetadata = true;

                result.Item = person;
            }

            return result;
        }

        private async Task<string> GetTvdbId(PersonLookupInfo info, CancellationToken cancellationToken)
        {
            // GetSearchResults calls GetMetadata only when HasProviderId reports a Tvdb id;
            // otherwise it returns an empty list and FirstOrDefault gives null, which GetMetadata
            // treats as "no id".
            var results = await GetSearchResults(info, cancellationToken).ConfigureAwait(false);

            return results.Select(i => i.GetProviderId(MetadataProviders.Tvdb)).FirstOrDefault();
        }

        internal async Task<PersonData> EnsurePersonInfo(string id, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            // The id becomes part of a file path, and GetDataPath takes its first character, so an
            // empty id is rejected before either happens.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            var dataFilePath = GetDataFilePath(_configurationManager.ApplicationPaths, id);
            // The full data file path doubles as the in-memory cache key, so the memory cache and
            // the disk cache refer to the same entry.
            var cacheKey = dataFilePath;

            if (!directoryService.TryGetFromCache(cacheKey, out PersonData personInfo))
            {
                var fileSystemInfo = _fileSystem.GetFileSystemInfo(dataFilePath);

                // The disk copy is used only while its last write is no older than
                // EntryPoint.MetadataRefreshCacheTime; an older or missing file falls through to a
                // network fetch.
                if (fileSystemInfo.Exists && (DateTimeOffset.UtcNow - _fileSystem.GetLastWriteTimeUtc(fileSystemInfo) <= EntryPoint.MetadataRefreshCacheTime))
                {
                    personInfo = await JsonSerializer.DeserializeFromFileAsync<PersonData>(dataFilePath).ConfigureAwait(false);
                }

                // Reaching here with null means either no fresh file existed or it deserialized to
                // null; the fetched record is then written back to disk, creating the folder
                // first.
                if (personInfo == null)
                {
                    personInfo = await FetchMainResult(id, cancellationToken).ConfigureAwait(false);

                    if (personInfo != null)
                    {
                        _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(dataFilePath));
                        JsonSerializer.SerializeToFile(personInfo, dataFilePath);
                    }
                }

                // Whatever was found, null included, is stored under the cache key, so later
                // lookups in the same directory service skip the disk check.
                directoryService.AddOrUpdateCache(cacheKey, personInfo);
            }

            return personInfo;
        }

        internal async Task<PersonData> FetchMainResult(string id, CancellationToken cancellationToken)
        {
            // The extended people endpoint is requested; the id is appended as given, for example
            // "123" gives BaseUrl + "/people/123/extended".
            var url = EntryPoint.BaseUrl + "/people/" + id + "/extended";

            // Cancellation is checked before the request and again after parsing, so a cancelled
            // token never returns data.
            cancellationToken.ThrowIfCancellationRequested();

            PersonData personData;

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
                        var result = await JsonSerializer.DeserializeFromStreamAsync<PersonResponse>(json).ConfigureAwait(false);

                        // The service wraps the record in a response envelope; an unsuccessful
                        // envelope throws here before data is read.
                        result.ThrowIfNotSuccessful();

                        personData = result.data;
                    }
                }
            }
            catch (HttpException ex)
            {
                // A 404 returns null so callers can treat a missing person as no data; other HTTP
                // errors propagate.
                if (ex.StatusCode.HasValue && ex.StatusCode.Value == HttpStatusCode.NotFound)
                {
                    return null;
                }
                throw;
            }

            cancellationToken.ThrowIfCancellationRequested();

            return personData;
        }

        private static string GetDataPath(IApplicationPaths appPaths, string tvdbId)
        {
            var personsDataPath = GetPersonsDataPath(appPaths);

            // The first character of the id groups people into subfolders; for id "81189" the file
            // is CachePath/tvdb-people/8/81189/info.json.
            var prefix = tvdbId.Substring(0, 1);

            return Path.Combine(personsDataPath, prefix, tvdbId);
        }

        internal static string GetDataFilePath(IApplicationPaths appPaths, string tvdbId)
        {
            var dataPath = GetDataPath(appPaths, tvdbId);
            var filename = "info.json";

            return Path.Combine(dataPath, filename);
        }

        private static string GetPersonsDataPath(IApplicationPaths appPaths)
        {
            // All person data files live under a "tvdb-people" folder in the server cache path.
            return Path.Combine(appPaths.CachePath, "tvdb-people");
        }
    }
}
