/*
 * Supplies remote images for series items. Image lists come from the series record that
 * TvdbSeriesProvider.Current loads through its cached EnsureSeriesInfo, and the artworks in that
 * record are converted into image entries. Downloading a chosen image URL goes through the
 * injected HTTP client. Current is assigned only in the TvdbSeriesProvider constructor, so a
 * series provider instance must exist before GetImages runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace Tvdb
{
    public class TvdbSeriesImageProvider : BaseImageProvider, IRemoteImageProviderWithOptions
    {
        private readonly IHttpClient _httpClient;
        public TvdbSeriesImageProvider(IHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public bool Supports(BaseItem item)
        {
            return item is Series;
        }

        public IEnumerable<ImageType> GetSupportedImages(BaseItem item)
        {
            return new List<ImageType>
                {
                    ImageType.Primary,
                    ImageType.Banner,
                    ImageType.Backdrop,
                    ImageType.Logo,
                    ImageType.Art
                };
        }

        /// <summary>
        /// Returns an empty array when the item has no Tvdb id, when the series record or its
        /// artworks are missing, or when loading fails with an IOException.
        /// </summary>
        public async Task<IEnumerable<RemoteImageInfo>> GetImages(RemoteImageFetchOptions options, CancellationToken cancellationToken)
        {
            var item = options.Item;

            // Without a non-blank Tvdb id there is nothing to look up, so no network or cache
            // access happens.
            if (TvdbSeriesProvider.IsValidSeries(item.ProviderIds))
            {
                try
                {
                    var result = await TvdbSeriesProvider.Current
                                    .EnsureSeriesInfo(item.GetProviderId(MetadataProviders.Tvdb), options.DirectoryService, cancellationToken)
                                    .ConfigureAwait(false);

                    if (result?.artworks != null)
                    {
                        // Converts the artworks with the GetImages overload that takes the artwork
                        // collection.
                        return GetImages(result.artworks);
                    }
                }
                catch (FileNotFoundException)
                {
                }
                catch (IOException)
                {
                }
            }

            return Array.Empty<RemoteImageInfo>();
        }

        public int Order
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Fetches the raw image response for a URL previously returned by GetImages, passing the
        /// caller's cancellation token through.
        /// </summary>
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
