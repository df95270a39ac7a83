using System;
using Calnoren.Common.Rpc;

namespace Calnoren.Common.Wcf
{
    /// <summary>A callback to a client failed: the exception and the client it was sent to.</summary>
    public sealed class DispatchExceptionEventArgs : EventArgs
    {
        public DispatchExceptionEventArgs(Exception exception, IManagementEvents source)
        {
            Exception = exception;
            Source = source;
        }

        public Exception Exception { get; }

        public IManagementEvents Source { get; }
    }
}
