using System.Threading;
using VoiceAssistantModel;
using Xunit;

namespace VoiceAssistantModel.Tests
{
    [Collection("Channel")]
    public class ChannelClientTests
    {
        private readonly ServiceFixture _fixture;

        public ChannelClientTests(ServiceFixture fixture)
        {
            this._fixture = fixture;
            this._fixture.Reset();
        }

        [Fact]
        public void StartChannelRegistersWithTheService()
        {
            this._fixture.Service.CloseClient();
            Assert.True(SpinWait.SpinUntil(() => ChannelClient.Instance.State == ChannelState.Disconnect, 5000));

            Assert.True(ChannelClient.Instance.StartChannel("floatingpoint", "floatingpoint", "127.0.0.1", this._fixture.Service.Port));

            Assert.Equal(ChannelState.Registered, ChannelClient.Instance.State);
        }

        [Fact]
        public void ServiceRequestIsAnsweredWithItsSerial()
        {
            string received = null;
            ushort receivedSerial = 0;
            ChannelMessageEventHandle handler = (message, serialnum) =>
            {
                if (message.Contains("ping"))
                {
                    received = message;
                    receivedSerial = serialnum;
                    ChannelClient.Instance.ResponseMessage("{\"msg\":\"pong\"}", serialnum);
                }
            };
            ChannelClient.Instance.ChannelMessageEvent += handler;
            try
            {
                ushort serial = this._fixture.Service.SendRequest("{\"msg\":\"ping\"}", true);

                ReceivedPackage answer = this._fixture.Next();
                Assert.Equal(serial, receivedSerial);
                Assert.Equal("{\"msg\":\"ping\"}", received);
                Assert.Equal(PackageType.Response, answer.Type);
                Assert.Equal(serial, answer.Serial);
                Assert.Equal("pong", (string)answer.Json["msg"]);
            }
            finally
            {
                ChannelClient.Instance.ChannelMessageEvent -= handler;
            }
        }

        [Fact]
        public void SendMessageCallbackGetsTheAnswer()
        {
            ManualResetEventSlim answered = new ManualResetEventSlim();
            MsgFinishReason reason = MsgFinishReason.Error;
            string response = null;

            Assert.True(ChannelClient.Instance.SendMessage("{\"msg\":\"ping\"}", (r, text) =>
            {
                reason = r;
                response = text;
                answered.Set();
            }));
            ReceivedPackage request = this._fixture.Next();
            Assert.Equal(PackageType.Request, request.Type);
            Assert.NotEqual(0, request.Serial);
            this._fixture.Service.SendResponse("{\"msg\":\"pong\"}", request.Serial);

            Assert.True(answered.Wait(5000));
            Assert.Equal(MsgFinishReason.Complete, reason);
            Assert.Equal("{\"msg\":\"pong\"}", response);
        }

        [Fact]
        public void UnansweredMessageEndsInError()
        {
            ManualResetEventSlim ended = new ManualResetEventSlim();
            MsgFinishReason reason = MsgFinishReason.Complete;
            string response = "";

            ChannelClient.Instance.SendMessage("{\"msg\":\"ping\"}", (r, text) =>
            {
                reason = r;
                response = text;
                ended.Set();
            });
            this._fixture.Next();

            Assert.True(ended.Wait(8000));
            Assert.Equal(MsgFinishReason.Error, reason);
            Assert.Null(response);
        }

        [Fact]
        public void ServiceClosingReportsDisconnect()
        {
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            ChannelStateEventHandle handler = (state, content) =>
            {
                if (state == ChannelState.Disconnect)
                {
                    disconnected.Set();
                }
            };
            ChannelClient.Instance.ChannelNotifyEvent += handler;
            try
            {
                this._fixture.Service.CloseClient();

                Assert.True(disconnected.Wait(5000));
                Assert.Equal(ChannelState.Disconnect, ChannelClient.Instance.State);
            }
            finally
            {
                ChannelClient.Instance.ChannelNotifyEvent -= handler;
            }
        }
    }
}
