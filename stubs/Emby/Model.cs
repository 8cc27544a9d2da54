// Stand-in for Emby Server: the MediaBrowser.Model types that the plugin calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace MediaBrowser.Model.Configuration
{
    /// <summary>
    /// An empty class here, while Emby's LibraryOptions carries a library's settings.
    /// </summary>
    public class LibraryOptions
    {
    }
}

namespace MediaBrowser.Model.Drawing
{
    public enum ImageFormat
    {
        Png
    }
}

namespace MediaBrowser.Model.Dto
{
    public enum RatingType
    {
        Score,
        Likes
    }
}

namespace MediaBrowser.Model.Entities
{
    public enum MetadataProviders
    {
        Tvdb,
        Imdb,
        Tmdb,
        Zap2It
    }

    public enum ImageType
    {
        Primary,
        Art,
        Backdrop,
        Banner,
        Logo
    }

    public enum SeriesStatus
    {
        Continuing,
        Ended
    }

    public enum PersonType
    {
        Actor,
        Director,
        GuestStar
    }

    public enum SeriesDisplayOrder
    {
        Default,
        Aired,
        Absolute,
        DVD
    }

    public class ProviderIdDictionary : Dictionary<string, string>
    {
        public ProviderIdDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public ProviderIdDictionary(IDictionary<string, string> ids) : base(ids, StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public interface IHasProviderIds
    {
        ProviderIdDictionary ProviderIds { get; }
    }

    public static class ProviderIdsExtensions
    {
        public static string GetProviderId(this IHasProviderIds instance, MetadataProviders provider)
        {
            return instance.ProviderIds.TryGetValue(provider.ToString(), out var id) ? id : null;
        }

        public static bool HasProviderId(this IHasProviderIds instance, MetadataProviders provider)
        {
            return !string.IsNullOrEmpty(instance.GetProviderId(provider));
        }

        public static void SetProviderId(this IHasProviderIds instance, MetadataProviders provider, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                instance.ProviderIds.Remove(provider.ToString());
            }
            else
            {
                instance.ProviderIds[provider.ToString()] = value;
            }
        }
    }
}

namespace MediaBrowser.Model.Globalization
{
    public class CountryInfo
    {
        public string TwoLetterISORegionName { get; set; }
    }

    public interface ILocalizationManager
    {
        CountryInfo FindCountryInfo(ReadOnlySpan<char> country);
    }
}

namespace MediaBrowser.Model.IO
{
    public class FileSystemMetadata
    {
        public string FullName { get; set; }
        public bool Exists { get; set; }
    }

    public interface IFileSystem
    {
        FileSystemMetadata GetFileSystemInfo(string path);
        DateTimeOffset GetLastWriteTimeUtc(FileSystemMetadata info);
        void CreateDirectory(string path);
        string GetDirectoryName(string path);
    }

    public interface IZipClient
    {
    }
}

namespace MediaBrowser.Model.Logging
{
    /// <summary>
    /// Only Info and Debug are declared here; Emby's ILogger also has Error, Warn and further
    /// methods.
    /// </summary>
    public interface ILogger
    {
        void Info(string message, params object[] paramList);
        void Debug(string message, params object[] paramList);
    }
}

namespace MediaBrowser.Model.Net
{
    public class HttpException : Exception
    {
        public HttpException(string message) : base(message)
        {
        }

        public HttpStatusCode? StatusCode { get; set; }
    }
}

namespace MediaBrowser.Model.Providers
{
    using MediaBrowser.Model.Dto;
    using MediaBrowser.Model.Entities;

    public class RemoteSearchResult : IHasProviderIds
    {
        public string Name { get; set; }
        public string Overview { get; set; }
        public string SearchProviderName { get; set; }
        public DateTimeOffset? PremiereDate { get; set; }
        public int? ProductionYear { get; set; }
        public int? IndexNumber { get; set; }
        public int? ParentIndexNumber { get; set; }
        public string ImageUrl { get; set; }
        public ProviderIdDictionary ProviderIds { get; set; } = new ProviderIdDictionary();
    }

    public class RemoteImageInfo
    {
        public string ProviderName { get; set; }
        public ImageType Type { get; set; }
        public string Url { get; set; }
        public string ThumbnailUrl { get; set; }
        public int? Height { get; set; }
        public int? Width { get; set; }
        public double? CommunityRating { get; set; }
        public RatingType RatingType { get; set; }
        public string Language { get; set; }
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IJsonSerializer
    {
        Task<T> DeserializeFromStreamAsync<T>(Stream stream);
        Task<T> DeserializeFromFileAsync<T>(string file);
        void SerializeToFile(object obj, string file);
    }
}
