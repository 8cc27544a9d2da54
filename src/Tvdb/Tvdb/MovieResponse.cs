/*
 * Shapes for TheTVDB's extended movie answer: MovieResponse wraps the movie's data with the
 * inherited status check, and first_release keeps the release date as the text the service sent,
 * to be parsed by whoever reads it.
 */
using System.Collections.Generic;

namespace Tvdb
{
    public class MovieData
    {
        public int id { get; set; }
        public string name { get; set; }
        public TvdbRelease first_release { get; set; }
        public List<RemoteId> remoteIds { get; set; }
        public Translations translations { get; set; }
        public List<TvdbTrailer> trailers { get; set; }
        public List<TvdbGenre> genres { get; set; }
        public List<Company> studios { get; set; }
        public List<TvdbContentRating> contentRatings { get; set; }
        public List<Character> characters { get; set; }
        public List<Artwork> artworks { get; set; }
    }

    public class TvdbRelease
    {
        public string date { get; set; }
    }

    public class MovieResponse : BaseTvdbResponse
    {
        public MovieData data { get; set; }
    }
}
