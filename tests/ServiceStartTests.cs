/*
 * Starts a real ServiceApp and calls it over NetTcp as an outside client would. It checks the
 * heartbeat, the reported version, a typed fault and a sign-in failure, then stops the application
 * and awaits its exit. The client contract reuses the service contract's name so operation names
 * line up. Its empty callback contract lets a plain object serve as the instance context.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support.Zendesk;
using Foundation.Common.Rpc.Subscription;
using Calnoren.Service.Management;
using Xunit;

namespace Tests
{
    /// <summary>The client's view of the management channel: same contract and operation names,
    /// plain return types (Mono's client proxy cannot call Task-returning methods).</summary>
    [ServiceContract(Name = nameof(IManagementChannel), CallbackContract = typeof(IManagementEventsClient))]
    public interface IManagementChannelClient
    {
        [OperationContract]
        bool CheckHeartbeat(bool communicationLayerOnly);

        [OperationContract]
        string GetVersion();

        /// <summary>
        /// Declaring the fault contract lets the client turn the fault into
        /// FaultException&lt;GenericOperationFault&gt; with a readable detail.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        ArticleComment CreateComment(ArticleComment articleComment);

        [OperationContract]
        SubscriptionStatus SignIn(SignInInfo info);
    }

    public interface IManagementEventsClient
    {
    }

    public sealed class ServiceStartTests
    {
        [Fact]
        public async Task StartedServiceAnswersHeartbeatVersionAndFaultsThenStops()
        {
            var application = new ServiceCore.ServiceApp();
            application.Bootstrap();
            await application.Start();
            try
            {
                var factory = new DuplexChannelFactory<IManagementChannelClient>(new InstanceContext(new object()),
                    new NetTcpBinding(SecurityMode.None), new EndpointAddress(ServiceHostFactory.ManagementChannelAddress));
                var client = factory.CreateChannel();
                Assert.True(client.CheckHeartbeat(true));
                // The reported version must equal the assembly version of the executable.
                Assert.Equal(typeof(ServiceCore.ServiceApp).Assembly.GetName().Version.ToString(), client.GetVersion());
                var fault = Assert.Throws<FaultException<GenericOperationFault>>(() => client.CreateComment(new ArticleComment()));
                Assert.Equal("CreateComment", fault.Detail.Operation);
                // SignIn declares no fault contract here, so its failure arrives as a plain
                // FaultException, the exact type Assert.Throws requires.
                Assert.Throws<FaultException>(() => client.SignIn(new SignInInfo { UserName = "nobody", Password = "none" }));
                factory.Abort();
            }
            finally
            {
                await application.Stop(TimeSpan.FromSeconds(10));
            }
            // After a clean Stop, Exited completes without throwing.
            await application.Exited;
        }
    }
}
