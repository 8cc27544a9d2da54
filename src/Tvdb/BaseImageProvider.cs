/*
 * Turns TheTVDB artwork records into image infos for the providers built on this class. Each
 * record's numeric type picks an image type, and records of any other type are dropped. Size,
 * score and language are copied only when present. Language codes go through
 * EntryPoint.Instance.ConvertToServerLanguage, and every result carries Name, the series
 * provider's name, as its provider name.
 */
using System.Collections.Generic;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace Tvdb
{
    public abstract class BaseImageProvider
    {
        public string Name
        {
            get { return TvdbSeriesProvider.ProviderName; }
        }

        protected List<RemoteImageInfo> GetImages(List<Artwork> artworks)
        {
            var list = new List<RemoteImageInfo>();

            foreach (var image in artworks)
            {
                ImageType type;

                // TheTVDB's artwork types: series 1-3, 22, 23; movies 14-16, 24, 25. Season artworks are left out.
                switch (image.type)
                {
                    case 1:
                    case 16:
                        type = ImageType.Banner;
                        break;
                    case 2:
                    case 14:
                        type = ImageType.Primary;
                        break;
                    case 3:
                    case 15:
                        type = ImageType.Backdrop;
                        break;
                    case 22:
                    case 24:
                        type = ImageType.Art;
                        break;
                    case 23:
                    case 25:
                        type = ImageType.Logo;
                        break;

                    // Any other type, season artwork included, skips the record instead of taking
                    // a default image type; a record of type 7, for example, adds nothing to the
                    // list.
                    default:
                        continue;
                }

                var info = new RemoteImageInfo
                {
                    Type = type,
                    Url = image.image,
                    ThumbnailUrl = image.thumbnail,
                    ProviderName = Name
                };

                // The sizes are set only as a pair: a record with height 600 and width 0 leaves
                // both Height and Width null.
                if (image.height > 0 && image.width > 0)
                {
                    info.Height = image.height;
                    info.Width = image.width;
                }

                // A score of 0 leaves CommunityRating null and RatingType at its default; a
                // positive score is reported as a count of likes.
                if (image.score > 0)
                {
                    info.CommunityRating = image.score;
                    info.RatingType = RatingType.Likes;
                }

                if (!string.IsNullOrEmpty(image.language))
                {
                    // Only non-empty codes are converted; a null or empty language leaves Language
                    // null.
                    info.Language = EntryPoint.Instance.ConvertToServerLanguage(image.language);
                }

                list.Add(info);
            }

            return list;
        }
    }
}
