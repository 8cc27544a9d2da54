/*
 * Generic wrapper adding a typed data payload to the base TVDB response.
 */
namespace Tvdb
{
    public class TvdbResponse<T> : BaseTvdbResponse where T : class ,new()
    {
        public T data { get; set; }
    }
}
