/*
 * Runs management operations that take zero to three arguments and turns any failure into a fault.
 * The failure is logged under the caller's name, then rethrown as a fault carrying only the
 * innermost exception's message. The overloads differ only in how many arguments they forward to
 * the delegate.
 */
using Calnoren.Common.Rpc;
using Foundation.Common;
using System;
using System.Threading.Tasks;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable, IDisposable
    {
        #region Methods

        private async Task InvokeCore(Func<Task> action, string caller)
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method resume on any thread rather
                // than the captured context.
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Cancellation exceptions are caught here too and become faults like any other
                // error.
                Logger.Error(ex, "Unexpected exception '{0}'", caller);
                // GetBaseException follows InnerException to the end, so an AggregateException
                // wrapping an IOException yields the IOException's message.
                throw CreateFaultException(caller, ex.GetBaseException().Message);
            }
        }

        private async Task InvokeCore<TArg1>(Func<TArg1, Task> action, string caller, TArg1 arg1)
        {
            try
            {
                await action(arg1).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception '{0}'", caller);
                // Same logging and conversion as the parameterless overload.
                throw CreateFaultException(caller, ex.GetBaseException().Message);
            }
        }

        private async Task InvokeCore<TArg1, TArg2>(Func<TArg1, TArg2, Task> action, string caller, TArg1 arg1, TArg2 arg2)
        {
            try
            {
                await action(arg1, arg2).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception '{0}'", caller);
                // Same logging and conversion as the parameterless overload.
                throw CreateFaultException(caller, ex.GetBaseException().Message);
            }
        }

        private async Task InvokeCore<TArg1, TArg2, TArg3>(Func<TArg1, TArg2, TArg3, Task> action, string caller, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            try
            {
                await action(arg1, arg2, arg3).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception '{0}'", caller);
                // Same logging and conversion as the parameterless overload.
                throw CreateFaultException(caller, ex.GetBaseException().Message);
            }
        }

        #endregion
    }
}
