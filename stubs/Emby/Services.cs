// Stand-in for Emby Server: the host's services that it hands to the plugin, doing the real work
// on Newtonsoft.Json, System.Net.Http, System.IO and System.Globalization.
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Serialization;
using Newtonsoft.Json;

namespace EmbyHost
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public async Task<T> DeserializeFromStreamAsync<T>(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
            }
        }

        public Task<T> DeserializeFromFileAsync<T>(string file)
        {
            return DeserializeFromStreamAsync<T>(File.OpenRead(file));
        }

        public void SerializeToFile(object obj, string file)
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(obj));
        }
    }

    public class HttpClientManager : IHttpClient
    {
        private static readonly HttpClient Client = new HttpClient();

        public Task<HttpResponseInfo> GetResponse(HttpRequestOptions options)
        {
            return SendAsync(options, "GET");
        }

        public async Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod)
        {
            var request = new HttpRequestMessage(new HttpMethod(httpMethod), options.Url);
            foreach (var header in options.RequestHeaders)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (options.RequestContent != null)
            {
                request.Content = new StringContent(options.RequestContent, Encoding.UTF8, options.RequestContentType ?? "application/json");
            }

            var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, options.CancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new HttpException((int)response.StatusCode + " " + response.ReasonPhrase + " from " + options.Url) { StatusCode = response.StatusCode };
            }

            var content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            if (options.BufferContent)
            {
                var buffer = new MemoryStream();
                await content.CopyToAsync(buffer).ConfigureAwait(false);
                buffer.Position = 0;
                content.Dispose();
                content = buffer;
            }

            return new HttpResponseInfo
            {
                Content = content,
                StatusCode = response.StatusCode,
                ContentType = response.Content.Headers.ContentType?.MediaType
            };
        }
    }

    public class ManagedFileSystem : IFileSystem
    {
        /// <summary>
        /// Exists is true only for files, so an existing directory reports false here, while Emby's
        /// file system reports existing directories as existing too.
        /// </summary>
        public FileSystemMetadata GetFileSystemInfo(string path)
        {
            return new FileSystemMetadata { FullName = path, Exists = File.Exists(path) };
        }

        public DateTimeOffset GetLastWriteTimeUtc(FileSystemMetadata info)
        {
            return new DateTimeOffset(File.GetLastWriteTimeUtc(info.FullName), TimeSpan.Zero);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }
    }

    public class ApplicationPaths : IApplicationPaths
    {
        public ApplicationPaths(string cachePath)
        {
            CachePath = cachePath;
        }

        public string CachePath { get; }
    }

    public class ServerConfigurationManager : IServerConfigurationManager
    {
        public ServerConfigurationManager(IApplicationPaths applicationPaths)
        {
            ApplicationPaths = applicationPaths;
        }

        public IApplicationPaths ApplicationPaths { get; }
    }

    public class LocalizationManager : ILocalizationManager
    {
        // A country by its name or its two- or three-letter ISO code.
        public CountryInfo FindCountryInfo(ReadOnlySpan<char> country)
        {
            var name = country.ToString();
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                RegionInfo region;
                try
                {
                    region = new RegionInfo(culture.Name);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                if (string.Equals(region.EnglishName, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(region.TwoLetterISORegionName, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(region.ThreeLetterISORegionName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return new CountryInfo { TwoLetterISORegionName = region.TwoLetterISORegionName };
                }
            }

            return null;
        }
    }

    // Writes to standard error, so that what a job prints stays clean.
    public class ConsoleLogger : ILogger
    {
        public void Info(string message, params object[] paramList)
        {
            Console.Error.WriteLine("Info: " + string.Format(CultureInfo.InvariantCulture, message, paramList));
        }

        public void Debug(string message, params object[] paramList)
        {
            Console.Error.WriteLine("Debug: " + string.Format(CultureInfo.InvariantCulture, message, paramList));
        }
    }

    // The plugin is handed these and calls none of their members.
    public class LibraryManager : ILibraryManager
    {
    }

    public class ZipClient : IZipClient
    {
    }
}
