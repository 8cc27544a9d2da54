/*
 * Declares five external-id descriptors that tie the same "Tvdb" provider-id key to series,
 * movies, seasons, episodes and people. Each class answers Supports with a type check on the item,
 * reports the plugin's static name and the TVDB website, and supplies a URL template whose {0} is
 * filled with the stored id. All five share the key from MetadataProviders.Tvdb, so one stored id
 * value is turned into a different link depending on the type of item it is attached to.
 */
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;

namespace Tvdb
{
    public class TvdbExternalId : IExternalId, IHasWebsite
    {
        public string Name
        {
            get { return Plugin.StaticName; }
        }

        public string Key
        {
            // Enum ToString yields the member name, so every descriptor here reports the same key
            // and they are told apart only by Supports.
            get { return MetadataProviders.Tvdb.ToString(); }
        }

        public string UrlFormatString
        {
            get
            {
                return TvdbHelper.WebsiteBaseUrl + "?tab=series&id={0}";
            }
        }

        public bool Supports(IHasProviderIds item)
        {
            return item is Series;
        }

        public string Website
        {
            get { return "https://www.thetvdb.com"; }
        }
    }

    public class TvdbMovieExternalId : IExternalId, IHasWebsite
    {
        public string Name
        {
            get { return Plugin.StaticName; }
        }

        public string Key
        {
            get { return MetadataProviders.Tvdb.ToString(); }
        }

        public string UrlFormatString
        {
            get
            {
                return TvdbHelper.WebsiteBaseUrl + "dereferrer/movie/{0}";
            }
        }

        public bool Supports(IHasProviderIds item)
        {
            return item is Movie;
        }

        public string Website
        {
            get { return "https://www.thetvdb.com"; }
        }
    }

    public class TvdbSeasonExternalId : IExternalId, IHasWebsite
    {
        public string Name => Plugin.StaticName;

        public string Key
        {
            get { return MetadataProviders.Tvdb.ToString(); }
        }

        public string UrlFormatString
        {
            get
            {
                // Seasons get no template; null is returned in place of a format string.
                return null;
            }
        }

        public bool Supports(IHasProviderIds item)
        {
            return item is Season;
        }

        public string Website
        {
            get { return "https://www.thetvdb.com"; }
        }
    }

    public class TvdbEpisodeExternalId : IExternalId, IHasWebsite
    {
        public string Name => Plugin.StaticName;

        public string Key
        {
            get { return MetadataProviders.Tvdb.ToString(); }
        }

        public string UrlFormatString
        {
            get
            {
                return TvdbHelper.WebsiteBaseUrl + "?tab=episode&id={0}";
            }
        }

        public bool Supports(IHasProviderIds item)
        {
            return item is Episode;
        }

        public string Website
        {
            get { return "https://www.thetvdb.com"; }
        }
    }

    public class TvdbPersonExternalId : IExternalId, IHasWebsite
    {
        public string Name
        {
            get { return Plugin.StaticName; }
        }

        public string Key
        {
            get { return MetadataProviders.Tvdb.ToString(); }
        }

        public string UrlFormatString
        {
            get
            {
                return TvdbHelper.WebsiteBaseUrl + "people/{0}";
            }
        }

        public bool Supports(IHasProviderIds item)
        {
            return item is MediaBrowser.Controller.Entities.Person;
        }

        public string Website
        {
            get { return "https://www.thetvdb.com"; }
        }
    }
}
