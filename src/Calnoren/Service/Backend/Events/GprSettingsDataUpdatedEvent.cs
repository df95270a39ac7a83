/*
 * Event payload for updated GprSettingsData; the constructor rejects null, so Settings is never
 * null.
 */
using System;
using Calnoren.Common.Rpc;

namespace Calnoren.Service.Backend.Events
{
    public sealed class GprSettingsDataUpdatedEvent
    {
        public GprSettingsDataUpdatedEvent(GprSettingsData settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public GprSettingsData Settings { get; }
    }
}
