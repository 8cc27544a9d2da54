// Stand-in for Emby Server: the MediaBrowser.Common types that the plugin calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Drawing;

namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string CachePath { get; }
    }
}

namespace MediaBrowser.Common.Extensions
{
    // The plugin imports this namespace; it calls none of Emby's helpers in it.
    public static class BaseExtensions
    {
    }
}

namespace MediaBrowser.Common.Net
{
    public class HttpRequestOptions
    {
        public string Url { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public bool BufferContent { get; set; } = true;
        public Dictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string RequestContent { get; set; }
        public string RequestContentType { get; set; }
    }

    public class HttpResponseInfo : IDisposable
    {
        public Stream Content { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ContentType { get; set; }

        public void Dispose()
        {
            Content?.Dispose();
        }
    }

    public interface IHttpClient
    {
        Task<HttpResponseInfo> GetResponse(HttpRequestOptions options);
        Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod);
    }
}

namespace MediaBrowser.Common.Plugins
{
    public abstract class BasePlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
    }

    public interface IHasThumbImage
    {
        Stream GetThumbImage();
        ImageFormat ThumbImageFormat { get; }
    }
}
