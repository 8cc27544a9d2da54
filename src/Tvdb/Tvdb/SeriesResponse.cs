/*
 * JSON shape for a TVDB series record with its nested artwork, companies, genres, remote ids,
 * characters and seasons. The collections that are initialized start empty, so a reply that omits
 * them still yields usable lists, while the other lists and objects stay null when absent. Dates
 * such as firstAired, nextAired and lastUpdated are kept as raw strings for callers to parse.
 */
using System.Collections.Generic;

namespace Tvdb
{
    public class SeriesData
    {
        public int id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        /// <summary>
        /// Only these six lists default to empty; aliases, trailers, lists, tags, contentRatings,
        /// seasonTypes and the translation lists are null when the reply omits them.
        /// </summary>
        public List<Artwork> artworks { get; set; } = new List<Artwork>();
        public List<Company> companies { get; set; } = new List<Company>();
        public List<TvdbGenre> genres { get; set; } = new List<TvdbGenre>();
        public List<RemoteId> remoteIds { get; set; } = new List<RemoteId>();
        public List<Character> characters { get; set; } = new List<Character>();
        public List<TvdbSeason> seasons { get; set; } = new List<TvdbSeason>();
        public string image { get; set; }
        public List<string> nameTranslations { get; set; }
        public List<string> overviewTranslations { get; set; }
        public List<TvdbAlias> aliases { get; set; }
        public string firstAired { get; set; }
        public string lastAired { get; set; }
        public string nextAired { get; set; }
        public double score { get; set; }
        public TvdbStatus status { get; set; }
        public string originalCountry { get; set; }
        public string originalLanguage { get; set; }
        public int defaultSeasonType { get; set; }
        public bool isOrderRandomized { get; set; }
        public string lastUpdated { get; set; }
        public int averageRuntime { get; set; }
        public List<object> trailers { get; set; }
        public List<TvdbList> lists { get; set; }
        public TvdbAirsDays airsDays { get; set; }
        public string airsTime { get; set; }
        public Translations translations { get; set; }
        public List<TvdbTagOptions> tags { get; set; }
        public List<TvdbContentRating> contentRatings { get; set; }
        public List<TvdbSeasonType> seasonTypes { get; set; }
    }
}
