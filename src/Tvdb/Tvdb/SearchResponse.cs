/*
 * Shapes for a TVDB search reply, where SearchResponseRoot wraps the list of hits that
 * ToRemoteSearchResult maps one at a time. Fields keep the reply's snake_case names, and
 * numeric-looking values such as id, tvdb_id and year stay strings for later parsing.
 */
using System.Collections.Generic;

namespace Tvdb
{
    public class SearchResponseDatum
    {
        public string objectID { get; set; }
        public List<string> aliases { get; set; }
        public string country { get; set; }
        public string id { get; set; }
        public string image_url { get; set; }
        public string name { get; set; }
        public string name_translated { get; set; }
        public string first_air_time { get; set; }
        public string overview { get; set; }
        public List<string> overview_translated { get; set; }
        public string primary_language { get; set; }
        public string status { get; set; }
        public string type { get; set; }
        public string tvdb_id { get; set; }
        public string year { get; set; }
        public string slug { get; set; }
        public string network { get; set; }
        public string thumbnail { get; set; }
        /// <summary>
        /// These three collections, like data, start empty so mapping code can loop over them or
        /// query them without null checks when the reply omits them.
        /// </summary>
        public List<RemoteId> remote_ids { get; set; } = new List<RemoteId>();
        public LocalizedStringSet overviews { get; set; } = new LocalizedStringSet();
        public LocalizedStringSet translations { get; set; } = new LocalizedStringSet();
    }

    public class SearchResponseRoot : BaseTvdbResponse
    {
        public List<SearchResponseDatum> data { get; set; } = new List<SearchResponseDatum>();
    }
}
