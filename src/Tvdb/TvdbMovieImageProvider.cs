/*
 * Supplies remote artwork for movies that already carry a TVDB id, reading it from the movie data
 * that TvdbMovieProvider loads and caches. GetImages reaches that data through
 * TvdbMovieProvider.Current, so a TvdbMovieProvider must have been constructed first, and hands
 * its artworks list to the base-class conversion. GetImageResponse downloads a chosen image URL
 * with the injected HTTP client.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace Tvdb
{
    public class TvdbMovieImageProvider : BaseImageProvider, IRemoteImageProviderWithOptions
    {
        private readonly IHttpClient _httpClient;

        public TvdbMovieImageProvider(IHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public bool Supports(BaseItem item)
        {
            return item is Movie;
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

        public async Task<IEnumerable<RemoteImageInfo>> GetImages(
            RemoteImageFetchOptions options,
            CancellationToken cancellationToken)
        {
            var item = options.Item;
            // Movies without a non-blank TVDB id skip the lookup and get an empty list.
            if (TvdbMovieProvider.IsValidMovie(item.ProviderIds))
            {
                // I/O failures while reading, fetching or writing the cached movie data are
                // swallowed and also yield an empty list; other exceptions propagate to the
                // caller.
                try
                {
                    var data = await TvdbMovieProvider.Current.EnsureMovieInfo(item.GetProviderId(MetadataProviders.Tvdb), options.DirectoryService, cancellationToken)
                            .ConfigureAwait(false);

                    // Missing data or a null artworks list falls through to the empty result
                    // below.
                    if (data?.artworks != null)
                    {
                        return GetImages(data.artworks);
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
