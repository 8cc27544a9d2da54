/*
 * Base of TheTVDB answers: ThrowIfNotSuccessful throws InvalidOperationException unless status
 * equals "success" ignoring case, a missing status included.
 */
using System;

namespace Tvdb
{
    public class BaseTvdbResponse
    {
        public string status { get; set; }

        public void ThrowIfNotSuccessful()
        {
            if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("TheTVDB answered with status " + (status ?? "none"));
            }
        }
    }
}
