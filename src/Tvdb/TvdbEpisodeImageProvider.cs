/*
 * Supplies at most one primary image for an episode. GetImages builds the episode's lookup info
 * and asks the shared TvdbEpisodeProvider.Current for the TVDB episode record. When that record
 * has a non-empty image value, it is returned as a Primary image whose URL comes from
 * TvdbHelper.GetImageUrl. The chosen image is then downloaded through GetImageResponse using the
 * injected HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Providers;
using MediaBrowser.Common.Net;

namespace Tvdb
{
    public class TvdbEpisodeImageProvider : IRemoteImageProviderWithOptions, IRemoteImageProvider, IImageProvider
    {
        private readonly IServerConfigurationManager _config;
        private readonly IHttpClient _httpClient;
        private readonly IFileSystem _fileSystem;

        public TvdbEpisodeImageProvider(IServerConfigurationManager config, IHttpClient httpClient, IFileSystem fileSystem)
        {
            _config = config;
            _httpClient = httpClient;
            _fileSystem = fileSystem;
        }

        public string Name
        {
            // Uses the series provider's name, which is also set on each returned image as
            // ProviderName.
            get { return TvdbSeriesProvider.ProviderName; }
        }

        public bool Supports(BaseItem item)
        {
            return item is Episode;
        }

        public IEnumerable<ImageType> GetSupportedImages(BaseItem item)
        {
            return new List<ImageType> { ImageType.Primary };
        }

        public async Task<IEnumerable<RemoteImageInfo>> GetImages(RemoteImageFetchOptions options, CancellationToken cancellationToken)
        {
            // This cast depends on Supports having limited the provider to Episode items.
            var episode = (Episode)options.Item;
            var libraryOptions = options.LibraryOptions;
            var episodeLookup = episode.GetLookupInfo(libraryOptions);
            // Only the episode record is used and the second tuple element is thrown away; a null
            // record, or one without an image, gives an empty list.
            var (episodeData, _) = await TvdbEpisodeProvider.Current.GetEpisodeData(episodeLookup, false, options.DirectoryService, cancellationToken).ConfigureAwait(false);

            var list = new List<RemoteImageInfo>();

            if (episodeData != null && !string.IsNullOrEmpty(episodeData.image))
            {
                list.Add(new RemoteImageInfo
                {
                    Type = ImageType.Primary,
                    Url = NormalizeImage(episodeData.image),
                    ProviderName = Name
                });
            }

            return list;
        }

        /// <summary>
        /// Returns null for null or empty values, but the caller already skips those, so only
        /// non-empty images reach TvdbHelper.GetImageUrl.
        /// </summary>
        private string NormalizeImage(string image)
        {
            if (string.IsNullOrEmpty(image))
            {
                return null;
            }

            return TvdbHelper.GetImageUrl(image);
        }

        public int Order
        {
            get
            {
                return 0;
            }
        }

        public Task<HttpResponseInfo> GetImageResponse(string url, CancellationToken cancellationToken)
        {
            return _httpClient.GetResponse(new HttpRequestOptions()
            {
                CancellationToken = cancellationToken,
                Url = url
            });
        }
    }
}
