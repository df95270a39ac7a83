using System;
using Calnoren.Common.Rpc;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// Reads the stored experiments text: names separated by commas, semicolons or white space, each either alone
    /// (on) or as name=true/false.
    /// </summary>
    public static class ClientExperimentsTranslator
    {
        public static ClientExperiments TranslateAsExperiments(string value)
        {
            var experiments = new ClientExperiments();
            foreach (var item in (value ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split(new[] { '=' }, 2);
                var enabled = parts.Length < 2 || (bool.TryParse(parts[1].Trim(), out var flag) && flag);
                if (string.Equals(parts[0].Trim(), nameof(ClientExperiments.Win5593NewOnBoarding), StringComparison.OrdinalIgnoreCase))
                {
                    experiments.Win5593NewOnBoarding = enabled;
                }
            }
            return experiments;
        }
    }
}
