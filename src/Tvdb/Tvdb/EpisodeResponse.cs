/*
 * Shapes that TheTVDB's episode answers are read into: a page of episodes with its page size, or
 * one extended episode. Both answers inherit the status check, which callers run before reading
 * data.
 */
using System.Collections.Generic;

namespace Tvdb
{
    public class TvdbEpisode
    {
        public TvdbEpisode()
        {
        }

        /// <summary>
        /// The lists and translations are assigned, not cloned, so the copy and the original share
        /// them, and a change to a list through one shows through the other.
        /// </summary>
        public TvdbEpisode(TvdbEpisode other)
        {
            id = other.id;
            name = other.name;
            overview = other.overview;
            aired = other.aired;
            runtime = other.runtime;
            number = other.number;
            seasonNumber = other.seasonNumber;
            image = other.image;
            remoteIds = other.remoteIds;
            airsAfterSeason = other.airsAfterSeason;
            airsBeforeEpisode = other.airsBeforeEpisode;
            airsBeforeSeason = other.airsBeforeSeason;
            tagOptions = other.tagOptions;
            contentRatings = other.contentRatings;
            characters = other.characters;
            translations = other.translations;
        }

        public int id { get; set; }
        public string name { get; set; }
        public string overview { get; set; }
        public string aired { get; set; }
        /// <summary>
        /// Nullable fields stay null when the answer omits them, while number and seasonNumber fall
        /// back to 0, which cannot be told apart from a real 0.
        /// </summary>
        public int? runtime { get; set; }
        public int number { get; set; }
        public int seasonNumber { get; set; }
        public string image { get; set; }
        public List<RemoteId> remoteIds { get; set; }
        public int? airsAfterSeason { get; set; }
        public int? airsBeforeEpisode { get; set; }
        public int? airsBeforeSeason { get; set; }
        public List<TvdbTagOptions> tagOptions { get; set; }
        public List<TvdbContentRating> contentRatings { get; set; }
        public List<Character> characters { get; set; }
        public Translations translations { get; set; }
    }

    public class EpisodesData
    {
        /// <summary>
        /// Starts as an empty list, so an answer whose data has no episodes key still gives a list
        /// to iterate.
        /// </summary>
        public List<TvdbEpisode> episodes { get; set; } = new List<TvdbEpisode>();
    }

    public class TvdbLinks
    {
        /// <summary>
        /// Only the page size is read from the paging links.
        /// </summary>
        public int page_size { get; set; }
    }

    public class EpisodesResponse : BaseTvdbResponse
    {
        public EpisodesData data { get; set; }
        public TvdbLinks links { get; set; }
    }

    public class ExtendedEpisodeInfoResponse : BaseTvdbResponse
    {
        public TvdbEpisode data { get; set; }
    }
}
