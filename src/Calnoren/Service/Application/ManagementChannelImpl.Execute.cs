/*
 * Runs a management-channel operation as an async delegate, with zero to three arguments or with
 * no result, and passes its result back unchanged. If the delegate throws, the exception is logged
 * under the caller's name. A fault exception is then built from that name and the root cause's
 * message and thrown in its place.
 */
using System;
using System.Threading.Tasks;
using Foundation.Common;
using Calnoren.Common.Rpc;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
    {
        /// <summary>
        /// Arguments are passed into the delegate rather than captured, and caller labels both the
        /// log entry and the fault.
        /// </summary>
        private async Task<TResult> Execute<TResult>(Func<Task<TResult>> action, string caller)
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run without returning to any
                // captured synchronization context.
                return await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The full exception and stack are logged here because only the caller name and a
                // message reach CreateFaultException.
                Logger.Error(ex, "{0}() failed.", caller);

                // GetBaseException walks to the innermost cause. An InvalidOperationException
                // wrapping an IOException yields the IOException, so the fault carries the
                // IOException's message.
                var innerException = ex.GetBaseException();

                throw CreateFaultException(caller, innerException.Message);
            }
        }

        private async Task<TResult> Execute<TArg1, TResult>(Func<TArg1, Task<TResult>> action, TArg1 arg1, string caller)
        {
            try
            {
                return await action(arg1).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0}() failed.", caller);

                var innerException = ex.GetBaseException();

                throw CreateFaultException(caller, innerException.Message);
            }
        }

        private async Task<TResult> Execute<TArg1, TArg2, TResult>(Func<TArg1, TArg2, Task<TResult>> action, TArg1 arg1, TArg2 arg2, string caller)
        {
            try
            {
                return await action(arg1, arg2).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0}() failed.", caller);

                var innerException = ex.GetBaseException();

                throw CreateFaultException(caller, innerException.Message);
            }
        }

        private async Task<TResult> Execute<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, Task<TResult>> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, string caller)
        {
            try
            {
                return await action(arg1, arg2, arg3).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0}() failed.", caller);

                var innerException = ex.GetBaseException();

                throw CreateFaultException(caller, innerException.Message);
            }
        }

        /// <summary>
        /// This overload applies the same handling to operations that return no value.
        /// </summary>
        private async Task Execute(Func<Task> action, string caller)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0}() failed.", caller);

                var innerException = ex.GetBaseException();

                throw CreateFaultException(caller, innerException.Message);
            }
        }
    }
}
