/*
 * Builds a search result for every episode of a Tvdb series. The untranslated episode list sets
 * which episodes appear and in what order. The per-language lists only supply names and overviews,
 * and the first language that has a non-empty value wins. Air dates and the remote ids of each
 * episode are copied onto the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace Tvdb
{
    public partial class TvdbSeriesProvider
    {
        public static string ProviderName
        {
            get
            {
                return Plugin.StaticName;
            }
        }
        public int Order
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns an empty array when the series has no Tvdb id or the untranslated fetch yields
        /// no episodes. Otherwise it makes one extra fetch per language and then maps each
        /// untranslated episode.
        /// </summary>
        public async Task<RemoteSearchResult[]> GetAllEpisodes(SeriesInfo seriesInfo, CancellationToken cancellationToken)
        {
            string tvdbId = seriesInfo.GetProviderId(MetadataProviders.Tvdb);
            if (string.IsNullOrEmpty(tvdbId))
            {
                return Array.Empty<RemoteSearchResult>();
            }
            // The display order picks the season type, so every fetch below uses the same episode
            // numbering.
            string seasonType = TvdbEpisodeProvider.GetSeasonType(seriesInfo.DisplayOrder);
            string[] tvdbLanguages = EntryPoint.Instance.ConvertToTvdbLanguages(searchInfo: seriesInfo);

            var directoryService = new DirectoryService(_fileSystem);
            // Initially get data from non-translated url
            // It seems to give rate limiting errors when fetching translated values all the time

            var cacheTime = TimeSpan.FromDays(3);

            // This untranslated list is loaded first and decides which episodes are returned; the
            // translated lists are only searched for matching ids.
            var nonTranslatedEpisodeData = await TvdbEpisodeProvider.Current.EnsureEpisodesInfo(tvdbId, seasonType, cacheTime, directoryService, cancellationToken).ConfigureAwait(false);
            if ((nonTranslatedEpisodeData?.episodes?.Count ?? 0) == 0)
            {
                return Array.Empty<RemoteSearchResult>();
            }

            // The lists are kept in the same order as tvdbLanguages, and ToRemoteSearchResult
            // relies on that order to prefer earlier languages.
            List<EpisodesData> translatedEpisodesDatas = new List<EpisodesData>(tvdbLanguages.Length);
            foreach (string language in tvdbLanguages)
            {
                EpisodesData translatedEpisodesData = await TvdbEpisodeProvider.Current.EnsureEpisodesInfo(tvdbId, seasonType, language, cacheTime, directoryService, cancellationToken).ConfigureAwait(false);
                translatedEpisodesDatas.Add(translatedEpisodesData);
            }

            return nonTranslatedEpisodeData.episodes.Select(i => ToRemoteSearchResult(i, translatedEpisodesDatas)).ToArray();
        }

        /// <summary>
        /// Looks up the episode's id in each translated list in order. A name or overview is taken
        /// from the first list where it is non-empty, and the untranslated value is used only when
        /// every list had none.
        /// </summary>
        protected RemoteSearchResult ToRemoteSearchResult(TvdbEpisode episode, List<EpisodesData> translatedEpisodesDatas)
        {
            RemoteSearchResult remoteEpisodeResult = new RemoteSearchResult
            {
                SearchProviderName = Name,
                IndexNumber = episode.number,
                ParentIndexNumber = episode.seasonNumber
            };
            string episodeId = episode.id.ToString(CultureInfo.InvariantCulture);

            // try to get translations for name and overview
            foreach (EpisodesData translatedEpisodeData in translatedEpisodesDatas)
            {
                TvdbEpisode translatedEpisode = TvdbEpisodeProvider.FindEpisode(translatedEpisodeData, episodeId);
                if (translatedEpisode == null)
                {
                    continue;
                }

                // With languages ["deu","eng"], a German name is kept even if the English list
                // also has one; the English name fills in only when the German one is missing or
                // empty.
                if (string.IsNullOrEmpty(remoteEpisodeResult.Name) && !string.IsNullOrEmpty(translatedEpisode.name))
                {
                    remoteEpisodeResult.Name = translatedEpisode.name;
                }

                if (string.IsNullOrEmpty(remoteEpisodeResult.Overview) && !string.IsNullOrEmpty(translatedEpisode.overview))
                {
                    remoteEpisodeResult.Overview = translatedEpisode.overview;
                }
            }

            // fall back to non-translated name
            if (string.IsNullOrEmpty(remoteEpisodeResult.Name))
            {
                remoteEpisodeResult.Name = episode.name;
            }

            // and overview if we did not get a translated one
            if (string.IsNullOrEmpty(remoteEpisodeResult.Overview))
            {
                remoteEpisodeResult.Overview = episode.overview;
            }

            // PremiereDate and ProductionYear stay unset when the aired value cannot be parsed.
            if (TryParseAirDate(episode.aired, out DateTimeOffset firstAired))
            {
                remoteEpisodeResult.PremiereDate = firstAired;
                remoteEpisodeResult.ProductionYear = firstAired.Year;
            }

            if (episode.remoteIds != null)
            {
                foreach (var id in episode.remoteIds)
                {
                    var pair = id.GetProviderId();
                    // Assigning by key lets a later remote id of the same provider overwrite an
                    // earlier one, so duplicates never throw.
                    remoteEpisodeResult.ProviderIds[pair.Key] = pair.Value;
                }
            }

            return remoteEpisodeResult;
        }
    }
}
