/*
 * Provides the primary photo for people that have a TVDB id. GetImages asks
 * TvdbPersonProvider.Current for the person's data, passing the refresh's directory service, and
 * turns its image field into at most one RemoteImageInfo. GetImageResponse then downloads a
 * selected URL with the injected HTTP client.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Providers;

namespace Tvdb
{
    public class TvdbPersonImageProvider : IRemoteImageProviderWithOptions, IHasOrder
    {
        private readonly IServerConfigurationManager _config;
        private readonly ILibraryManager _libraryManager;
        private readonly IHttpClient _httpClient;
        private readonly IFileSystem _fileSystem;

        public TvdbPersonImageProvider(IServerConfigurationManager config, ILibraryManager libraryManager, IHttpClient httpClient, IFileSystem fileSystem)
        {
            _config = config;
            _libraryManager = libraryManager;
            _httpClient = httpClient;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Reports the series provider's name, and GetImages stamps the same value as ProviderName
        /// on each image it returns.
        /// </summary>
        public string Name => TvdbSeriesProvider.ProviderName;

        public bool Supports(BaseItem item)
        {
            return item is Person;
        }

        public IEnumerable<ImageType> GetSupportedImages(BaseItem item)
        {
            return new List<ImageType>
            {
                ImageType.Primary
            };
        }

        public async Task<IEnumerable<RemoteImageInfo>> GetImages(
            RemoteImageFetchOptions options,
            CancellationToken cancellationToken)
        {
            var id = options.Item.GetProviderId(MetadataProviders.Tvdb);

            // A person with a missing or empty TVDB id gets an empty list without any lookup; a
            // whitespace-only id still triggers the lookup, since only null and empty are checked.
            if (!string.IsNullOrEmpty(id))
            {
                var data = await TvdbPersonProvider.Current.EnsurePersonInfo(id, options.DirectoryService, cancellationToken)
                        .ConfigureAwait(false);

                return GetImages(data);
            }

            return new List<RemoteImageInfo>();
        }

        private List<RemoteImageInfo> GetImages(PersonData data)
        {
            var images = new List<RemoteImageInfo>();

            // The stored image value is used as the URL exactly as given, without going through
            // TvdbHelper.GetImageUrl, and an empty value yields no image.
            if (!string.IsNullOrEmpty(data.image))
            {
                images.Add(new RemoteImageInfo
                {
                    Type = ImageType.Primary,
                    Url = data.image,
                    ProviderName = Name
                });
            }

            return images;
        }

        /// <summary>
        /// Order value reported to the host through IHasOrder.
        /// </summary>
        public int Order => 1;

        public Task<HttpResponseInfo> GetImageResponse(string url, CancellationToken cancellationToken)
        {
            return _httpClient.GetResponse(new HttpRequestOptions
            {
                CancellationToken = cancellationToken,
                Url = url
            });
        }
    }
}
