// Stand-in for the discovery library's ServiceWrapper<T>. It runs no discovery protocol:
// valueB is taken as the host:port where the application server listens, and valueA as the
// application name, so the channel goes to net.tcp://{valueB}/{valueA}.
using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string valueA, string valueB)
        {
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                                                new EndpointAddress("net.tcp://" + valueB + "/" + valueA));
            this.Channel = factory.CreateChannel();
        }

        // The proxy channel; it also implements IClientChannel.
        public T Channel { get; private set; }
    }
}
