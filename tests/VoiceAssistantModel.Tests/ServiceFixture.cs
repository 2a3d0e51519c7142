using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using VoiceAssistantModel;
using VoiceAssistantModel.ViewModel;
using VoiceService;
using Xunit;

namespace VoiceAssistantModel.Tests
{
    /// <summary>
    /// The channel and the view model manager are singletons: every test that uses them runs in
    /// this one collection, one after another.
    /// </summary>
    [CollectionDefinition("Channel")]
    public class ChannelCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// A package that reached the stand-in service.
    /// </summary>
    public class ReceivedPackage
    {
        public PackageType Type;
        public ushort Serial;
        public JObject Json;
    }

    /// <summary>
    /// The stand-in service's channel on a free loopback port, and the program joined to it as
    /// the start joins it: the view model manager first, then the channel.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private readonly BlockingCollection<ReceivedPackage> _received = new BlockingCollection<ReceivedPackage>();

        public ServiceFixture()
        {
            this.Service = new ServiceChannel(0);
            this.Service.MessageReceived += (type, serial, message) => this._received.Add(new ReceivedPackage { Type = type, Serial = serial, Json = JObject.Parse(message) });
            this.Service.Start();
            // The start creates the view model manager before it connects, so no message is missed.
            Assert.NotNull(ViewModelManager.Instance);
        }

        public ServiceChannel Service { get; private set; }

        /// <summary>
        /// Registers the channel if it is not, forgets what the service received and puts the
        /// view model manager back to its start values.
        /// </summary>
        public void Reset()
        {
            if (ChannelClient.Instance.State != ChannelState.Registered)
            {
                Assert.True(ChannelClient.Instance.StartChannel("floatingpoint", "floatingpoint", "127.0.0.1", this.Service.Port));
            }
            ReceivedPackage package;
            while (this._received.TryTake(out package))
            {
            }
            ViewModelManager.Instance.ShowVoicePanelEvent = null;
            ViewModelManager.Instance.ResetVMMProperties();
        }

        /// <summary>
        /// The next package the service receives; fails after five seconds without one.
        /// </summary>
        public ReceivedPackage Next()
        {
            ReceivedPackage package;
            Assert.True(this._received.TryTake(out package, 5000), "the service received nothing");
            return package;
        }

        public void Dispose()
        {
            ChannelClient.Instance.StopChannel(true);
            this.Service.Stop();
        }
    }
}
