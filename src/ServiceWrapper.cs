namespace KactusDiscovery
{
    using System.ServiceModel;

    /// <summary>
    /// Opens a channel to the application server from a client endpoint of the host's configuration,
    /// as a generated WCF client does: the first value names the endpoint, the second is the remote
    /// address that replaces the configured one.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string endpointConfigurationName, string remoteAddress)
        {
            this.Channel = new ChannelFactory<T>(endpointConfigurationName, new EndpointAddress(remoteAddress)).CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
