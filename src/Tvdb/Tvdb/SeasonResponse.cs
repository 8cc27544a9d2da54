/*
 * JSON shape for a TVDB season: TvdbSeason carries the season number, owning series id, artwork,
 * companies and translations, and TvdbSeasonType describes the type the season belongs to.
 */
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;
using System.Collections.Generic;

namespace Tvdb
{
    public class TvdbSeason
    {
        public int id { get; set; }
        public int seriesId { get; set; }
        public TvdbSeasonType type { get; set; }
        public string name { get; set; }
        public int number { get; set; }
        public List<string> nameTranslations { get; set; }
        public List<string> overviewTranslations { get; set; }
        public string image { get; set; }
        /// <summary>
        /// Nullable, so a reply without an image type leaves it null rather than 0.
        /// </summary>
        public int? imageType { get; set; }
        public List<Company> companies { get; set; }
        public Translations translations { get; set; }
    }

    public class TvdbSeasonType
    {
        public int id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string alternateName { get; set; }
    }
}
