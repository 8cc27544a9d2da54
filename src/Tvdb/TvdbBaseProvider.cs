/*
 * Finds TVDB search results for a lookup item and turns TVDB payloads into server metadata.
 * FindItem tries remote ids first (IMDb, TMDb, Zap2It), then the item name, then a cleaned-up
 * name, and passes the resulting list to the overridable FilterSearchResults. FindItemInternal and
 * FindItemByRemoteId both send a GET to EntryPoint's /search endpoint, deserialize a
 * SearchResponseRoot and map each hit through ToRemoteSearchResult. Static helpers turn character
 * lists into people and complete relative artwork paths.
 */
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Tvdb
{
    /// <summary>
    /// Base for item-specific providers, where TItemType is the library item and TLookupInfoType
    /// the lookup info it supplies. Derived classes pass their search type string into FindItem and
    /// may override FilterSearchResults.
    /// </summary>
    public abstract class TvdbBaseProvider<TItemType, TLookupInfoType>
     where TItemType : BaseItem, IHasLookupInfo<TLookupInfoType>
     where TLookupInfoType : ItemLookupInfo, new()
    {
        protected IJsonSerializer JsonSerializer { get; private set; }
        protected IHttpClient HttpClient { get; private set; }

        /// <summary>
        /// Search requests go through EntryPoint.Instance; the HttpClient stored here is used only
        /// by GetImageResponse.
        /// </summary>
        protected TvdbBaseProvider(IJsonSerializer jsonSerializer, IHttpClient httpClient)
        {
            JsonSerializer = jsonSerializer;
            HttpClient = httpClient;
        }

        /// <summary>
        /// Gets the name of the provider
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            // Also stamped on each search result as SearchProviderName.
            get { return Plugin.StaticName; }
        }

        /// <summary>
        /// Finds the series ID.
        /// </summary>
        /// <param name="searchInfo">The search information.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task{List{System.String}}.</returns>
        protected async Task<IEnumerable<RemoteSearchResult>> FindItem(TLookupInfoType searchInfo, string searchType, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            // Each lookup below runs only while the list is still empty, so the first source that
            // yields hits wins, in this order: IMDb id, TMDb id, Zap2It id, name, cleaned name.
            var name = searchInfo.Name;
            var year = searchInfo.Year;

            var providerIds = searchInfo.ProviderIds;

            var list = new List<RemoteSearchResult>();

            // Resolved once and reused by every search, so titles and overviews are picked by the
            // same language order.
            var tvdbLanguages = EntryPoint.Instance.ConvertToTvdbLanguages(searchInfo);

            if (list.Count == 0)
            {
                // try with imdb id
                if (providerIds.TryGetValue(MetadataProviders.Imdb.ToString(), out string imdbId))
                {
                    list = await FindItemByRemoteId(searchType, imdbId, tvdbLanguages, cancellationToken).ConfigureAwait(false);
                }
            }

            if (list.Count == 0)
            {
                // try with tmdb id
                if (providerIds.TryGetValue(MetadataProviders.Tmdb.ToString(), out string tmdbId))
                {
                    list = await FindItemByRemoteId(searchType, tmdbId, tvdbLanguages, cancellationToken).ConfigureAwait(false);
                }
            }

            if (list.Count == 0)
            {
                // Zap2It ids go through their own helper, which can retry with the EP/SH prefix
                // swapped.
                if (providerIds.TryGetValue(MetadataProviders.Zap2It.ToString(), out string zapId))
                {
                    list = await FindItemInternalByZap2ItId(searchType, zapId, tvdbLanguages, cancellationToken)
                    .ConfigureAwait(false);
                }
            }

            // Becomes true as soon as a name search is attempted, even if it returns nothing, so
            // FilterSearchResults can tell id hits from name hits.
            bool foundByName = false;

            if (list.Count == 0 && !string.IsNullOrEmpty(name))
            {
                foundByName = true;
                list = await FindItemInternal(searchType, name, tvdbLanguages, year, cancellationToken).ConfigureAwait(false);
            }

            // Second try for names: punctuation becomes spaces and everything from the first '('
            // onward is dropped, e.g. "Doctor Who (2005)" becomes "Doctor Who " and then "Doctor
            // Who" after trimming; the year is still sent separately.
            if (list.Count == 0 && !string.IsNullOrEmpty(name))
            {
                foundByName = true;

                var originalName = name;

                name = name.Replace(',', ' ');
                name = name.Replace('.', ' ');
                name = name.Replace('_', ' ');
                name = name.Replace('-', ' ');
                name = name.Replace('!', ' ');
                name = name.Replace('?', ' ');

                // Remove everything in parenthesis
                var index = name.IndexOf('(');
                if (index != -1)
                {
                    name = name.Substring(0, index);
                }

                name = name.Trim();

                // Retries only when cleaning changed the name (ignoring case); otherwise it would
                // repeat the request that just returned nothing.
                if (!string.Equals(name, originalName, StringComparison.OrdinalIgnoreCase))
                {
                    list = await FindItemInternal(searchType, name, tvdbLanguages, year, cancellationToken)
                    .ConfigureAwait(false);
                }
            }

            // Receives whatever list the last attempted step produced, which may be empty.
            return await FilterSearchResults(list, searchInfo, foundByName, directoryService, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The base version returns the hits unchanged; foundByName tells overrides whether the
        /// list came from a title search rather than an id.
        /// </summary>
        protected virtual Task<List<RemoteSearchResult>> FilterSearchResults(List<RemoteSearchResult> results, TLookupInfoType searchInfo, bool foundByName, IDirectoryService directoryService, CancellationToken cancellationToken)
        {
            return Task.FromResult(results);
        }

        /// <summary>
        /// Finds the series id.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="year">The year.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task{System.String}.</returns>
        private async Task<List<RemoteSearchResult>> FindItemInternal(string searchType, string name, string[] tvdbLanguages, int? year, CancellationToken cancellationToken)
        {
            // Builds /search?type=<searchType>&q=<url-encoded name> and adds &year only when a
            // year is known, e.g. "The Office" with 2005 gives q=The+Office&year=2005.
            var url = EntryPoint.BaseUrl + "/search?type=" + searchType;

            url += "&q=" + WebUtility.UrlEncode(name);

            if (year.HasValue)
            {
                url += "&year=" + year.Value.ToString(CultureInfo.InvariantCulture);
            }
            using (var response = await EntryPoint.Instance.GetResponse(new HttpRequestOptions
            {
                Url = url,
                CancellationToken = cancellationToken,
                BufferContent = false
            }, "GET").ConfigureAwait(false))
            {
                using (var stream = response.Content)
                {
                    var searchResults = await JsonSerializer.DeserializeFromStreamAsync<SearchResponseRoot>(stream).ConfigureAwait(false);

                    // Checked before data is mapped, so an unsuccessful reply is handled here
                    // rather than producing a mapped list.
                    searchResults.ThrowIfNotSuccessful();

                    return searchResults.data.Select(i => ToRemoteSearchResult(i, tvdbLanguages)).ToList();
                }
            }
        }

        /// <summary>
        /// Looks up the Zap2It id as given; if nothing matches and it starts with EP or SH (any
        /// case), it retries once with that prefix swapped, e.g. EP012345670001 becomes
        /// SH012345670001. Otherwise the first, empty result is returned.
        /// </summary>
        protected async Task<List<RemoteSearchResult>> FindItemInternalByZap2ItId(string searchType, string zap2ItId, string[] tvdbLanguages, CancellationToken cancellationToken)
        {
            var result = await FindItemByRemoteId(searchType, zap2ItId, tvdbLanguages, cancellationToken)
                .ConfigureAwait(false);

            if (result.Count > 0)
            {
                return result;
            }

            if (zap2ItId.StartsWith("EP", StringComparison.OrdinalIgnoreCase))
            {
                // The replacement ignores case and changes every EP in the id, not only the
                // prefix.
                zap2ItId = zap2ItId.Replace("EP", "SH", StringComparison.OrdinalIgnoreCase);

                return await FindItemByRemoteId(searchType, zap2ItId, tvdbLanguages, cancellationToken)
                    .ConfigureAwait(false);
            }
            if (zap2ItId.StartsWith("SH", StringComparison.OrdinalIgnoreCase))
            {
                zap2ItId = zap2ItId.Replace("SH", "EP", StringComparison.OrdinalIgnoreCase);

                return await FindItemByRemoteId(searchType, zap2ItId, tvdbLanguages, cancellationToken)
                    .ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Sends the id both as the query text and as remote_id, without URL encoding, and maps
        /// hits the same way FindItemInternal does; the IMDb, TMDb and Zap2It paths all use it.
        /// </summary>
        protected async Task<List<RemoteSearchResult>> FindItemByRemoteId(string searchType, string remoteId, string[] tvdbLanguages, CancellationToken cancellationToken)
        {
            var url = EntryPoint.BaseUrl + "/search?type=" + searchType;

            url += "&q=" + remoteId;
            url += "&remote_id=" + remoteId;

            using (var response = await EntryPoint.Instance.GetResponse(new HttpRequestOptions
            {
                Url = url,
                CancellationToken = cancellationToken,
                BufferContent = false
            }, "GET").ConfigureAwait(false))
            {
                using (var stream = response.Content)
                {
                    var searchResults = await JsonSerializer.DeserializeFromStreamAsync<SearchResponseRoot>(stream).ConfigureAwait(false);

                    searchResults.ThrowIfNotSuccessful();

                    return searchResults.data.Select(i => ToRemoteSearchResult(i, tvdbLanguages)).ToList();
                }
            }
        }

        /// <summary>
        /// Tries the strict yyyy-MM-dd form first, then falls back to a general invariant-culture
        /// parse; a null or unparseable string returns false.
        /// </summary>
        protected bool TryParseAirDate(string date, out DateTimeOffset parsedDate)
        {
            if (DateTimeOffset.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                return true;
            }

            return DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate);
        }

        /// <summary>
        /// Name and overview come from the translation sets for the requested languages and fall
        /// back to the untranslated fields when GetValue returns null.
        /// </summary>
        protected RemoteSearchResult ToRemoteSearchResult(SearchResponseDatum data, string[] tvdbLanguages)
        {
            var remoteResult = new RemoteSearchResult()
            {
                Name = data.translations.GetValue(tvdbLanguages) ?? data.name,
                Overview = data.overviews.GetValue(tvdbLanguages) ?? data.overview,
                SearchProviderName = Name
            };

            // first_air_time supplies the premiere date and a provisional year, and a parseable
            // year field below overrides that year, e.g. "2005-09-13" with year "2004" ends with
            // ProductionYear 2004.
            if (TryParseAirDate(data.first_air_time, out var parsedDate))
            {
                remoteResult.PremiereDate = parsedDate;
                remoteResult.ProductionYear = parsedDate.Year;
            }

            if (int.TryParse(data.year, NumberStyles.Any, CultureInfo.InvariantCulture, out var year))
            {
                remoteResult.ProductionYear = year;
            }

            remoteResult.ImageUrl = data.image_url;

            // The TVDB id is set first, then each remote id is written through the indexer, so a
            // later entry with the same key replaces an earlier one.
            remoteResult.SetProviderId(MetadataProviders.Tvdb, data.tvdb_id);

            foreach (var id in data.remote_ids)
            {
                var pair = id.GetProviderId();
                remoteResult.ProviderIds[pair.Key] = pair.Value;
            }

            return remoteResult;
        }

        /// <summary>
        /// Returns the trailers for the first language in tvdbLanguages that has any (language
        /// codes compared ignoring case), or every trailer if no language matches, e.g. [deu, eng]
        /// with only eng trailers gives the eng URLs. A null list gives an empty array.
        /// </summary>
        protected string[] GetRemoteTrailers(List<TvdbTrailer> trailers, string[] tvdbLanguages)
        {
            if (trailers == null)
            {
                return Array.Empty<string>();
            }

            List<TvdbTrailer> remoteTrailerUrls = new List<TvdbTrailer>();

            foreach (var language in tvdbLanguages)
            {
                remoteTrailerUrls = trailers.Where(i => string.Equals(i.language, language, StringComparison.OrdinalIgnoreCase)).ToList();
                if (remoteTrailerUrls.Count > 0)
                {
                    break;
                }
            }
            if (remoteTrailerUrls.Count == 0)
            {
                remoteTrailerUrls = trailers;
            }

            return remoteTrailerUrls.Select(i => i.url).ToArray();
        }

        /// <summary>
        /// Sorts characters by sort, keeping ties in input order through each entry's original
        /// index. With an episodeId, filterOnEpisodeId true keeps only that episode's characters
        /// and false keeps them all; with no episodeId, only characters without an episodeId are
        /// kept. Entries with no person name, or whose type is not actor, director or guest star,
        /// are skipped.
        /// </summary>
        public static List<PersonInfo> GetPersonInfos(List<Character> characters, int? episodeId, bool filterOnEpisodeId)
        {
            var persons = new List<PersonInfo>();

            var originalCharacters = characters.ToList();
            characters = characters.OrderBy(i => i.sort).ThenBy(originalCharacters.IndexOf).ToList();

            foreach (var actor in characters)
            {
                if (string.IsNullOrEmpty(actor.personName))
                {
                    continue;
                }

                if (episodeId.HasValue)
                {
                    if (filterOnEpisodeId && episodeId != actor.episodeId)
                    {
                        continue;
                    }
                }
                else if (actor.episodeId != null)
                {
                    continue;
                }

                var person = new PersonInfo();

                if (string.Equals(actor.peopleType, "actor", StringComparison.OrdinalIgnoreCase))
                {
                    person.Type = PersonType.Actor;
                }
                else if (string.Equals(actor.peopleType, "director", StringComparison.OrdinalIgnoreCase))
                {
                    person.Type = PersonType.Director;
                }
                else if (string.Equals(actor.peopleType, "guest star", StringComparison.OrdinalIgnoreCase))
                {
                    person.Type = PersonType.GuestStar;
                }
                else
                {
                    continue;
                }

                person.Name = actor.personName;
                person.Role = actor.name;
                person.SetProviderId(MetadataProviders.Tvdb, actor.peopleId.ToString(CultureInfo.InvariantCulture));

                // personImgURL is preferred, and image is used only when personImgURL is null.
                person.ImageUrl = NormalizeImageUrl(actor.personImgURL ?? actor.image);

                persons.Add(person);
            }

            return persons;
        }

        public static string NormalizeImageUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            if (url.Contains("://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            return "https://artworks.thetvdb.com/" + url.TrimStart('/');
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task{Stream}.</returns>
        public Task<HttpResponseInfo> GetImageResponse(string url, CancellationToken cancellationToken)
        {
            // Image downloads go straight through the injected HttpClient, with only the URL and
            // cancellation token set.
            return HttpClient.GetResponse(new HttpRequestOptions()
            {
                CancellationToken = cancellationToken,
                Url = url
            });
        }
    }
}
