/*
 * Keeps the plugin's one connection to TheTVDB: Emby builds the entry point with its HTTP client,
 * JSON serializer and logger, and Run stores it in the static Instance, which stays null until
 * then. GetResponse puts a bearer token on each request. The token comes from one login task held
 * in _token and shared by all requests; the login is redone when that task failed or when the
 * service answers 401. Two helpers convert between Emby's culture codes and TheTVDB's three-letter
 * language codes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Serialization;

namespace Tvdb
{
    public class EntryPoint : IServerEntryPoint
    {
        private readonly IHttpClient _httpClient;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly ILogger _logger;
        /// <summary>
        /// Holding the task rather than the string lets requests that start during a login await
        /// that same login instead of each logging in again.
        /// </summary>
        private Task<string> _token;

        public static EntryPoint Instance { get; private set; }

        /// <summary>
        /// TheTVDB's v4 address, unless the TVDB_API_URL setting names another.
        /// </summary>
        public static string BaseUrl
        {
            // The variable is read on every get, so a changed TVDB_API_URL applies from the next
            // request on.
            get { return Environment.GetEnvironmentVariable("TVDB_API_URL") ?? "https://api4.thetvdb.com/v4"; }
        }

        /// <summary>
        /// How long an answer cached in the cache folder is used before it is fetched again.
        /// </summary>
        public static TimeSpan MetadataRefreshCacheTime
        {
            get { return TimeSpan.FromDays(2); }
        }

        public EntryPoint(IHttpClient httpClient, IJsonSerializer jsonSerializer, ILogger logger)
        {
            _httpClient = httpClient;
            _jsonSerializer = jsonSerializer;
            _logger = logger;
        }

        public void Run()
        {
            Instance = this;
        }

        public async Task<HttpResponseInfo> GetResponse(HttpRequestOptions options, string method)
        {
            // A successful or still-running login is reused. A failed or canceled one is replaced
            // here, so a bad login is retried on the next request rather than failing every later
            // call.
            if (_token == null || _token.IsFaulted || _token.IsCanceled)
            {
                _token = Login();
            }

            // A login that fails throws here, before the request itself is sent.
            options.RequestHeaders["Authorization"] = "Bearer " + await _token.ConfigureAwait(false);

            try
            {
                return await _httpClient.SendAsync(options, method).ConfigureAwait(false);
            }
            catch (HttpException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The token has expired: log in for a new one and send the call once more.
                _token = Login();
                options.RequestHeaders["Authorization"] = "Bearer " + await _token.ConfigureAwait(false);
                // The indexer above replaced the old header on the same options object. A second
                // 401 is not caught here and reaches the caller.
                return await _httpClient.SendAsync(options, method).ConfigureAwait(false);
            }
        }

        private async Task<string> Login()
        {
            _logger.Info("Logging in to TheTVDB at {0}", BaseUrl);

            var options = new HttpRequestOptions
            {
                Url = BaseUrl + "/login",
                CancellationToken = CancellationToken.None,
                RequestContent = "{\"apikey\":\"" + (Environment.GetEnvironmentVariable("TVDB_API_KEY") ?? string.Empty) + "\"}",
                RequestContentType = "application/json"
            };

            using (var response = await _httpClient.SendAsync(options, "POST").ConfigureAwait(false))
            {
                using (var stream = response.Content)
                {
                    // The JSON is deserialized into TvdbResponse<LoginData>, and the token is read
                    // from its data.
                    var result = await _jsonSerializer.DeserializeFromStreamAsync<TvdbResponse<LoginData>>(stream).ConfigureAwait(false);

                    result.ThrowIfNotSuccessful();

                    return result.data.token;
                }
            }
        }

        /// <summary>
        /// TheTVDB's three-letter codes for the lookup's language, then English as the fallback.
        /// </summary>
        public string[] ConvertToTvdbLanguages(ItemLookupInfo searchInfo)
        {
            // The list is built in that order, e.g. "de" gives
            // CultureInfo("de").ThreeLetterISOLanguageName "deu", so the result is ["deu", "eng"].
            // "en" gives "eng", which Distinct folds into ["eng"]. A null or empty language gives
            // ["eng"], and a name CultureInfo does not know throws CultureNotFoundException.
            var languages = new[] { "eng" };

            if (!string.IsNullOrEmpty(searchInfo.MetadataLanguage))
            {
                var language = new CultureInfo(searchInfo.MetadataLanguage).ThreeLetterISOLanguageName;
                languages = new[] { language }.Concat(languages).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }

            return languages;
        }

        public string ConvertToServerLanguage(string tvdbLanguage)
        {
            // The first neutral culture whose three-letter code matches wins, case-insensitively,
            // e.g. "deu" gives "de". A code that no culture has comes back unchanged.
            var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .FirstOrDefault(i => string.Equals(i.ThreeLetterISOLanguageName, tvdbLanguage, StringComparison.OrdinalIgnoreCase));

            return culture == null ? tvdbLanguage : culture.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// The lower-case property name matches the "token" field of the login answer's data.
        /// </summary>
        private class LoginData
        {
            public string token { get; set; }
        }
    }
}
