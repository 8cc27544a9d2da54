/*
 * Records for the parts of TheTVDB answers that the plugin reads: remote ids, characters, artwork,
 * ratings, tags, trailers, companies, genres, statuses, aliases, lists and air days. Only RemoteId
 * has behaviour, turning TheTVDB's source name into the provider id key used on the server side.
 */
using System;
using System.Collections.Generic;
using MediaBrowser.Model.Entities;

namespace Tvdb
{
    public class RemoteId
    {
        public string id { get; set; }
        public string sourceName { get; set; }

        /// <summary>
        /// Three source names, compared ignoring case, become MetadataProviders names; any other
        /// passes through unchanged. For sourceName "imdb" and id "tt0000001" the result is
        /// ("Imdb", "tt0000001"), while a null sourceName gives a null key.
        /// </summary>
        public KeyValuePair<string, string> GetProviderId()
        {
            var key = sourceName;

            if (string.Equals(sourceName, "IMDB", StringComparison.OrdinalIgnoreCase))
            {
                key = MetadataProviders.Imdb.ToString();
            }
            else if (string.Equals(sourceName, "TheMovieDB.com", StringComparison.OrdinalIgnoreCase))
            {
                key = MetadataProviders.Tmdb.ToString();
            }
            else if (string.Equals(sourceName, "TMS (Zap2It)", StringComparison.OrdinalIgnoreCase))
            {
                key = MetadataProviders.Zap2It.ToString();
            }

            return new KeyValuePair<string, string>(key, id);
        }
    }

    public class Character
    {
        public string name { get; set; }
        public int peopleId { get; set; }
        public string personName { get; set; }
        public string peopleType { get; set; }
        public int? episodeId { get; set; }
        public int sort { get; set; }
        public string image { get; set; }
        public string personImgURL { get; set; }
    }

    public class Artwork
    {
        public string image { get; set; }
        public string thumbnail { get; set; }
        /// <summary>
        /// The numeric artwork type read by BaseImageProvider's switch to choose the image type.
        /// </summary>
        public int type { get; set; }
        public int? seasonId { get; set; }
        public string language { get; set; }
        /// <summary>
        /// Width, height and score are 0 when the answer omits them, and BaseImageProvider treats 0
        /// as not given.
        /// </summary>
        public int width { get; set; }
        public int height { get; set; }
        public double score { get; set; }
    }

    public class TvdbContentRating
    {
        public string name { get; set; }
        public string country { get; set; }
    }

    public class TvdbTagOptions
    {
        public string tagName { get; set; }
        public string name { get; set; }
    }

    public class TvdbTrailer
    {
        public string language { get; set; }
        public string url { get; set; }
    }

    public class Company
    {
        public string name { get; set; }
    }

    public class TvdbGenre
    {
        public string name { get; set; }
    }

    public class TvdbStatus
    {
        public string name { get; set; }
    }

    public class TvdbAlias
    {
        public string language { get; set; }
        public string name { get; set; }
    }

    public class TvdbList
    {
        public int id { get; set; }
        public string name { get; set; }
        public string overview { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// One flag per weekday, each false unless the answer sets it.
    /// </summary>
    public class TvdbAirsDays
    {
        public bool sunday { get; set; }
        public bool monday { get; set; }
        public bool tuesday { get; set; }
        public bool wednesday { get; set; }
        public bool thursday { get; set; }
        public bool friday { get; set; }
        public bool saturday { get; set; }
    }
}
