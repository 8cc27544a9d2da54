/*
 * Supplies Tvdb artwork for seasons by reading the already cached series record instead of making
 * a season request. GetImages first requires the season to have a parent series with a valid Tvdb
 * id, and the season itself an index number or a Tvdb id. It then loads the series data through
 * TvdbSeriesProvider and finds the matching season entry with TvdbSeasonProvider's static matcher.
 * The private GetImages turns that season's artwork entries into RemoteImageInfo objects.
 * File-system errors during the lookup yield an empty list rather than an exception.
 */
#pragma warning disable CS1591

using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;

namespace Tvdb
{
    public class TvdbSeasonImageProvider : IRemoteImageProviderWithOptions, IHasOrder
    {
        private readonly IServerConfigurationManager _config;
        private readonly IHttpClient _httpClient;
        private readonly IFileSystem _fileSystem;

        public TvdbSeasonImageProvider(IServerConfigurationManager config, IHttpClient httpClient, IFileSystem fileSystem)
        {
            _config = config;
            _httpClient = httpClient;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Reports the series provider's name, so season images are shown under the same provider
        /// label as series metadata.
        /// </summary>
        public string Name
        {
            get { return TvdbSeriesProvider.ProviderName; }
        }

        public bool Supports(BaseItem item)
        {
            return item is Season;
        }

        /// <summary>
        /// The same three image types are offered for every item; GetImages only ever produces
        /// these three.
        /// </summary>
        public IEnumerable<ImageType> GetSupportedImages(BaseItem item)
        {
            return new List<ImageType>
            {
                ImageType.Primary,
                ImageType.Banner,
                ImageType.Backdrop
            };
        }

        public async Task<IEnumerable<RemoteImageInfo>> GetImages(RemoteImageFetchOptions options, CancellationToken cancellationToken)
        {
            var item = options.Item;
            // The cast relies on Supports having accepted only Season items.
            var season = (Season)item;
            var series = season.Series;

            if (series != null)
            {
                // Without an index number or a season Tvdb id, the static matcher has nothing to
                // match on, so no lookup is attempted.
                if (item.IndexNumber.HasValue || item.HasProviderId(MetadataProviders.Tvdb))
                {
                    if (TvdbSeriesProvider.IsValidSeries(series.ProviderIds))
                    {
                        try
                        {
                            // Season artwork comes from the series record, so it costs no extra
                            // request when the series data is already cached.
                            var data = await TvdbSeriesProvider.Current.EnsureSeriesInfo(series.GetProviderId(MetadataProviders.Tvdb), options.DirectoryService, cancellationToken).ConfigureAwait(false);

                            // The series display order is passed along, so a season number is
                            // matched against that ordering first and the aired ordering second.
                            var tvdbSeason = TvdbSeasonProvider.GetTvdbSeason(season.GetLookupInfo(options.LibraryOptions), series.DisplayOrder, data);

                            if (tvdbSeason != null)
                            {
                                // Artworks are filtered by the Tvdb season id, not by season
                                // number, so renumbered orderings still find the right images.
                                return GetImages(data, tvdbSeason.id);
                            }
                        }
                        catch (FileNotFoundException)
                        {
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }

            // Reached when the series is missing, the ids are unusable, no season matches, or
            // reading cached files failed.
            return Array.Empty<RemoteImageInfo>();
        }

        private List<RemoteImageInfo> GetImages(SeriesData data, int seasonId)
        {
            var list = new List<RemoteImageInfo>();

            foreach (var image in data.artworks)
            {
                ImageType type;

                // Only artwork whose seasonId equals the matched season is kept; the series record
                // holds artwork for every season.
                if (image.seasonId == seasonId)
                {
                    // The artwork type codes map as 6 to Banner, 7 to Primary and 8 to Backdrop;
                    // any other code is skipped by the continue.
                    switch (image.type)
                    {
                        case 6:
                            type = ImageType.Banner;
                            break;
                        case 7:
                            type = ImageType.Primary;
                            break;
                        case 8:
                            type = ImageType.Backdrop;
                            break;

                        default:
                            continue;
                    }
                    var info = new RemoteImageInfo
                    {
                        Type = type,
                        Url = image.image,
                        ThumbnailUrl = image.thumbnail
                    };

                    // Dimensions are copied only when both are positive, so a missing or zero size
                    // leaves Height and Width unset together.
                    if (image.height > 0 && image.width > 0)
                    {
                        info.Height = image.height;
                        info.Width = image.width;
                    }

                    // A positive score is exposed as a like-count rating; a score of zero or less
                    // sets no rating at all.
                    if (image.score > 0)
                    {
                        info.CommunityRating = image.score;
                        info.RatingType = RatingType.Likes;
                    }

                    info.Language = image.language;

                    // Tvdb language codes are converted to the server's language form; a null or
                    // empty language is left as it is.
                    if (!string.IsNullOrEmpty(info.Language))
                    {
                        info.Language = EntryPoint.Instance.ConvertToServerLanguage(info.Language);
                    }

                    info.ProviderName = Name;

                    list.Add(info);
                }
            }

            return list;
        }

        /// <summary>
        /// Order 0 places this provider in the ordering used by IHasOrder.
        /// </summary>
        public int Order
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Image downloads go straight through the injected IHttpClient with only the URL and
        /// token, not through EntryPoint's request helper.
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
