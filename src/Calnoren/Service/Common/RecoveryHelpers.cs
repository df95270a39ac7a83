using System;

namespace Calnoren.Service.Common
{
    public static class RecoveryHelpers
    {
        public const string ReleaseChannel = "release";

        /// <summary>
        /// The update channel a client tag selects: a tag starting with "beta" or "alpha" selects that
        /// channel, anything else (no tag included) the release channel.
        /// </summary>
        public static string DetermineUpdateChannel(string clientTag)
        {
            var tag = (clientTag ?? string.Empty).Trim().ToLowerInvariant();
            if (tag.StartsWith("beta", StringComparison.Ordinal))
            {
                return "beta";
            }
            if (tag.StartsWith("alpha", StringComparison.Ordinal))
            {
                return "alpha";
            }
            return ReleaseChannel;
        }
    }
}
