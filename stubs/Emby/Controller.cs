// Stand-in for Emby Server: the MediaBrowser.Controller types that the plugin and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Providers;

namespace MediaBrowser.Controller.Configuration
{
    public interface IServerConfigurationManager
    {
        IApplicationPaths ApplicationPaths { get; }
    }
}

namespace MediaBrowser.Controller.Library
{
    public interface ILibraryManager
    {
    }
}

namespace MediaBrowser.Controller.Plugins
{
    public interface IServerEntryPoint
    {
        void Run();
    }
}

namespace MediaBrowser.Controller.Entities
{
    public abstract class BaseItem : IHasProviderIds
    {
        public string Name { get; set; }
        public string Overview { get; set; }
        public DateTimeOffset? PremiereDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public int? ProductionYear { get; set; }
        public long? RunTimeTicks { get; set; }
        public int? IndexNumber { get; set; }
        public int? ParentIndexNumber { get; set; }
        public string OfficialRating { get; set; }
        public string[] Genres { get; set; } = Array.Empty<string>();
        public string[] Studios { get; set; } = Array.Empty<string>();
        public string[] ProductionLocations { get; set; } = Array.Empty<string>();
        public ProviderIdDictionary ProviderIds { get; set; } = new ProviderIdDictionary();

        public void SetGenres(IEnumerable<string> genres)
        {
            Genres = genres.ToArray();
        }

        public void SetStudios(IEnumerable<string> studios)
        {
            Studios = studios.ToArray();
        }

        /// <summary>
        /// The library options are ignored here, so MetadataLanguage and MetadataCountryCode stay
        /// null, while Emby fills them from the item's preferred metadata language and country.
        /// </summary>
        protected T GetItemLookupInfo<T>() where T : ItemLookupInfo, new()
        {
            return new T
            {
                Name = Name,
                Year = ProductionYear,
                IndexNumber = IndexNumber,
                ParentIndexNumber = ParentIndexNumber,
                PremiereDate = PremiereDate,
                ProviderIds = new ProviderIdDictionary(ProviderIds)
            };
        }
    }

    public class Person : BaseItem, IHasLookupInfo<PersonLookupInfo>
    {
        public PersonLookupInfo GetLookupInfo(LibraryOptions libraryOptions) => GetItemLookupInfo<PersonLookupInfo>();
    }

    public class PersonInfo : IHasProviderIds
    {
        public string Name { get; set; }
        public string Role { get; set; }
        public PersonType Type { get; set; }
        public string ImageUrl { get; set; }
        public ProviderIdDictionary ProviderIds { get; set; } = new ProviderIdDictionary();
    }
}

namespace MediaBrowser.Controller.Entities.Movies
{
    public class Movie : BaseItem, IHasLookupInfo<MovieInfo>
    {
        public string[] RemoteTrailers { get; set; } = Array.Empty<string>();

        public MovieInfo GetLookupInfo(LibraryOptions libraryOptions) => GetItemLookupInfo<MovieInfo>();
    }
}

namespace MediaBrowser.Controller.Entities.TV
{
    public class Series : BaseItem, IHasLookupInfo<SeriesInfo>
    {
        public SeriesStatus? Status { get; set; }
        public SeriesDisplayOrder DisplayOrder { get; set; }

        public SeriesInfo GetLookupInfo(LibraryOptions libraryOptions)
        {
            var info = GetItemLookupInfo<SeriesInfo>();
            info.DisplayOrder = DisplayOrder;
            return info;
        }
    }

    public class Season : BaseItem, IHasLookupInfo<SeasonInfo>
    {
        public Series Series { get; set; }

        public SeasonInfo GetLookupInfo(LibraryOptions libraryOptions)
        {
            var info = GetItemLookupInfo<SeasonInfo>();
            info.SeriesProviderIds = new ProviderIdDictionary(Series.ProviderIds);
            info.SeriesDisplayOrder = Series.DisplayOrder;
            return info;
        }
    }

    public class Episode : BaseItem, IHasLookupInfo<EpisodeInfo>
    {
        public Series Series { get; set; }
        public int? AirsAfterSeasonNumber { get; set; }
        public int? AirsBeforeSeasonNumber { get; set; }
        public int? AirsBeforeEpisodeNumber { get; set; }

        public EpisodeInfo GetLookupInfo(LibraryOptions libraryOptions)
        {
            var info = GetItemLookupInfo<EpisodeInfo>();
            info.SeriesProviderIds = new ProviderIdDictionary(Series.ProviderIds);
            info.SeriesDisplayOrder = Series.DisplayOrder;
            return info;
        }

        public void ImportSpecialEpisodeNumbers(SpecialEpisodeNumbers numbers, LegacySpecialEpisodeNumbers legacy)
        {
            AirsAfterSeasonNumber = legacy.AirsAfterSeasonNumber;
            AirsBeforeSeasonNumber = legacy.AirsBeforeSeasonNumber;
            AirsBeforeEpisodeNumber = legacy.AirsBeforeEpisodeNumber;
        }
    }

    public class SpecialEpisodeNumbers
    {
    }

    public class LegacySpecialEpisodeNumbers
    {
        public int? AirsAfterSeasonNumber { get; set; }
        public int? AirsBeforeSeasonNumber { get; set; }
        public int? AirsBeforeEpisodeNumber { get; set; }
    }
}

namespace MediaBrowser.Controller.Providers
{
    using MediaBrowser.Controller.Entities;

    public class ItemLookupInfo : IHasProviderIds
    {
        public string Name { get; set; }
        public int? Year { get; set; }
        public int? IndexNumber { get; set; }
        public int? ParentIndexNumber { get; set; }
        public DateTimeOffset? PremiereDate { get; set; }
        public string MetadataLanguage { get; set; }
        public string MetadataCountryCode { get; set; }
        public bool EnableAdultMetadata { get; set; }
        public ProviderIdDictionary ProviderIds { get; set; } = new ProviderIdDictionary();
    }

    public class SeriesInfo : ItemLookupInfo
    {
        public DateTimeOffset? EpisodeAirDate { get; set; }
        public SeriesDisplayOrder DisplayOrder { get; set; }
    }

    public class SeasonInfo : ItemLookupInfo
    {
        public ProviderIdDictionary SeriesProviderIds { get; set; } = new ProviderIdDictionary();
        public SeriesDisplayOrder SeriesDisplayOrder { get; set; }
    }

    public class EpisodeInfo : ItemLookupInfo
    {
        public ProviderIdDictionary SeriesProviderIds { get; set; } = new ProviderIdDictionary();
        public SeriesDisplayOrder SeriesDisplayOrder { get; set; }
    }

    public class MovieInfo : ItemLookupInfo
    {
    }

    public class PersonLookupInfo : ItemLookupInfo
    {
    }

    public interface IHasLookupInfo<out TLookupInfoType> where TLookupInfoType : ItemLookupInfo
    {
        TLookupInfoType GetLookupInfo(LibraryOptions libraryOptions);
    }

    public interface IHasOrder
    {
        int Order { get; }
    }

    public interface IDirectoryService
    {
        bool TryGetFromCache<T>(string key, out T value);
        void AddOrUpdateCache<T>(string key, T value);
    }

    // Caches what the providers read for the length of one refresh.
    public class DirectoryService : IDirectoryService
    {
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>(StringComparer.Ordinal);

        // Emby's also caches folder listings through the file system; the stand-in keeps only the providers' cache.
        public DirectoryService(IFileSystem fileSystem)
        {
        }

        public bool TryGetFromCache<T>(string key, out T value)
        {
            if (_cache.TryGetValue(key, out var cached) && cached is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            return false;
        }

        public void AddOrUpdateCache<T>(string key, T value)
        {
            _cache[key] = value;
        }
    }

    public class MetadataResult<T> where T : BaseItem
    {
        public T Item { get; set; }
        public bool HasMetadata { get; set; }
        public bool QueriedById { get; set; }
        public List<PersonInfo> People { get; set; } = new List<PersonInfo>();

        public void ResetPeople()
        {
            People = new List<PersonInfo>();
        }

        public void AddPerson(PersonInfo person)
        {
            People.Add(person);
        }

        public RemoteSearchResult ToRemoteSearchResult(string providerName)
        {
            return new RemoteSearchResult
            {
                Name = Item.Name,
                Overview = Item.Overview,
                PremiereDate = Item.PremiereDate,
                ProductionYear = Item.ProductionYear,
                IndexNumber = Item.IndexNumber,
                ParentIndexNumber = Item.ParentIndexNumber,
                ProviderIds = new ProviderIdDictionary(Item.ProviderIds),
                SearchProviderName = providerName
            };
        }
    }

    public class RemoteMetadataFetchOptions<TLookupInfoType> where TLookupInfoType : ItemLookupInfo
    {
        public TLookupInfoType SearchInfo { get; set; }
        public IDirectoryService DirectoryService { get; set; }
    }

    public class RemoteImageFetchOptions
    {
        public BaseItem Item { get; set; }
        public IDirectoryService DirectoryService { get; set; }
        public LibraryOptions LibraryOptions { get; set; }
    }

    public interface IRemoteMetadataProviderWithOptions<TItemType, TLookupInfoType>
        where TItemType : BaseItem
        where TLookupInfoType : ItemLookupInfo
    {
        string Name { get; }
        Task<MetadataResult<TItemType>> GetMetadata(RemoteMetadataFetchOptions<TLookupInfoType> options, CancellationToken cancellationToken);
        Task<IEnumerable<RemoteSearchResult>> GetSearchResults(TLookupInfoType searchInfo, CancellationToken cancellationToken);
    }

    public interface ISeriesMetadataProvider
    {
        Task<RemoteSearchResult[]> GetAllEpisodes(SeriesInfo seriesInfo, CancellationToken cancellationToken);
    }

    public interface IImageProvider
    {
        string Name { get; }
        bool Supports(BaseItem item);
    }

    public interface IRemoteImageProvider : IImageProvider
    {
        IEnumerable<ImageType> GetSupportedImages(BaseItem item);
        Task<HttpResponseInfo> GetImageResponse(string url, CancellationToken cancellationToken);
    }

    public interface IRemoteImageProviderWithOptions : IRemoteImageProvider
    {
        Task<IEnumerable<RemoteImageInfo>> GetImages(RemoteImageFetchOptions options, CancellationToken cancellationToken);
    }

    public interface IHasSupportedExternalIdentifiers
    {
        string[] GetSupportedExternalIdentifiers();
    }

    public interface IExternalId
    {
        string Name { get; }
        string Key { get; }
        string UrlFormatString { get; }
        bool Supports(IHasProviderIds item);
    }

    public interface IHasWebsite
    {
        string Website { get; }
    }
}
