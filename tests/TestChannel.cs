/*
 * Builds and closes a management channel the way the service does, and records calls a channel
 * makes to its clients. Create empties the test registry key before constructing the channel.
 * Subscribe registers a Recorder through the channel's non-public AddCallbackChannel. Until polls
 * a condition for about five seconds. Recorder.Got uses Until to wait for event calls that arrive
 * asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Configuration;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>Builds the management channel as ServiceApp.Start does, on an emptied test registry key
    /// (App.config's RegistryRoot), and tears it down as ServiceApp.Stop does.</summary>
    internal static class TestChannel
    {
        public static ManagementChannelImpl Create()
        {
            // Passing false lets a first run with no key go ahead. After this, every channel from
            // Create starts on empty stored settings.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryKeys.DirectorySubscriberFull, false);
            return new ManagementChannelImpl(new ChannelEventsBehavior());
        }

        public static Task Close(ManagementChannelImpl channel) => channel.DisposeAsync().AsTask();

        /// <summary>A client subscribes to the events (what SubscribeToEvents does over WCF).</summary>
        public static Recorder<IManagementEvents> Subscribe(ManagementChannelImpl channel)
        {
            var client = new Recorder<IManagementEvents>();
            // AddCallbackChannel is non-public, so it is reached by reflection. The transparent
            // proxy then stands in for a WCF client callback.
            typeof(ManagementChannelImpl).GetMethod("AddCallbackChannel", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(channel, new object[] { client.Target });
            return client;
        }

        public static async Task<bool> Until(Func<bool> condition)
        {
            // The loop makes 100 tries with 50 ms apart, about five seconds in total. The
            // condition is evaluated once more after the loop, so the result reflects the final
            // state.
            for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
            return condition();
        }
    }

    /// <summary>Stands for a client's callback or channel: records each call (name, first argument).</summary>
    internal sealed class Recorder<T> : RealProxy
    {
        public readonly ConcurrentQueue<(string Name, object Value)> Calls = new ConcurrentQueue<(string, object)>();

        public Recorder() : base(typeof(T)) { }

        public T Target => (T) GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage) msg;
            // Only the first input argument is kept. A method with no parameters records null.
            Calls.Enqueue((call.MethodName, call.InArgs.FirstOrDefault()));
            var type = ((MethodInfo) call.MethodBase).ReturnType;
            // A value-type result is given a default instance (false, 0) so that the proxied call
            // can return a value. Void and reference-type results get null.
            return new ReturnMessage(type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null, null, 0, call.LogicalCallContext, call);
        }

        public Task<bool> Got(string name) => TestChannel.Until(() => Calls.Any(c => c.Name == name));

        public Task<bool> Got<TValue>(string name, Func<TValue, bool> match)
            => TestChannel.Until(() => Calls.Any(c => c.Name == name && c.Value is TValue v && match(v)));
    }
}
