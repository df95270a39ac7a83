/*
 * Wraps the BlockFilter value of the DataPath data container as a bool property defaulting to
 * false, and re-raises the stored value's change notifications with this object as sender.
 */
using System;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.DataPath
{
    /// <summary>The stored network-layer switches: the block filter (traffic blocked while the tunnel is down).</summary>
    public sealed class NetworkLayerConfiguration
    {
        private readonly Valuable<bool> _blockFilter;

        public NetworkLayerConfiguration([Container("DataPath")] IDataContainer container)
        {
            if (container == null) throw new ArgumentNullException(nameof(container));
            _blockFilter = container.CreateValuable("BlockFilter", false);
            // Forwarding lets subscribers watch this object instead of the underlying Valuable;
            // the event args pass through unchanged.
            _blockFilter.ValueChanged += (sender, e) => BlockFilterChanged?.Invoke(this, e);
        }

        public event EventHandler<ValueEventArgs<bool>> BlockFilterChanged;

        public bool BlockFilter
        {
            get => _blockFilter.Value;
            set => _blockFilter.Value = value;
        }
    }
}
