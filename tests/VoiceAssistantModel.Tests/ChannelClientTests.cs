/*
 * Checks ChannelClient.Instance against a ServiceChannel on loopback: it registers on start, fails
 * on a refused or unreadable register reply, answers a service request with its serial, gives a
 * SendMessage callback either the answer or an error, and reports a dropped connection. Each test
 * begins from the fixture's Reset, so the singleton is registered with the fixture's service and
 * the received queue is empty. Disconnect and StartAgainst limit every wait to a few seconds, so a
 * stuck channel fails a test instead of hanging the run. Tests that connect to their own
 * ServiceChannel leave the singleton disconnected, and the next Reset registers it again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VoiceAssistantModel;
using VoiceService;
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
            // Reset registers the channel again if an earlier test left it dropped, and it empties
            // the fixture's queue so that Next sees only the packages this test causes.
            this._fixture.Reset();
        }

        /// <summary>
        /// Runs drop, which ends the channel's connection, and waits until the channel reports it.
        /// </summary>
        private static void Disconnect(Action drop)
        {
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            // The handler is attached before drop runs, so a Disconnect raised during drop itself
            // is still caught; the event stays set, so Wait returns at once if it already fired.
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
                drop();
                // Wait gives false after five seconds without a Disconnect, which fails the test
                // instead of blocking it.
                Assert.True(disconnected.Wait(5000));
            }
            finally
            {
                // Detaching in finally keeps this handler from firing on the shared singleton in
                // later tests, even when the assert throws.
                ChannelClient.Instance.ChannelNotifyEvent -= handler;
            }
        }

        [Fact]
        public void StartChannelRegistersWithTheService()
        {
            // Drops the fixture's connection first, so the call below has to connect and register
            // anew rather than find a channel that is already registered.
            Disconnect(this._fixture.Service.CloseClient);

            Assert.True(ChannelClient.Instance.StartChannel("floatingpoint", "floatingpoint", "127.0.0.1", this._fixture.Service.Port));

            Assert.Equal(ChannelState.Registered, ChannelClient.Instance.State);
        }

        /// <summary>
        /// Starts the channel against the peer; StartChannel must come back within five seconds.
        /// </summary>
        private static bool StartAgainst(ServiceChannel peer)
        {
            peer.Start();
            // StartChannel runs on a pool thread, so a start that never returns fails the test
            // after five seconds instead of holding it.
            Task<bool> start = Task.Run(() => ChannelClient.Instance.StartChannel("floatingpoint", "floatingpoint", "127.0.0.1", peer.Port));
            Assert.True(start.Wait(5000), "StartChannel did not return");
            return start.Result;
        }

        [Fact]
        public void RejectedRegistrationFailsTheStartAndTheSend()
        {
            // Port 0 lets the system choose a free loopback port, which Port reads back once Start
            // has run; this peer's reply refuses registration.
            ServiceChannel rejecting = new ServiceChannel(0) { RegisterReply = MessageAssembler.RegisterResponse(false, 1) };
            // The fixture's client is dropped so that the singleton starts against this peer
            // alone.
            Disconnect(this._fixture.Service.CloseClient);
            try
            {
                Assert.False(StartAgainst(rejecting));
                Assert.Equal(ChannelState.Disconnect, ChannelClient.Instance.State);
                // Sending registers again, and is refused again.
                Assert.False(ChannelClient.Instance.SendMessage("{\"msg\":\"ping\"}"));
            }
            finally
            {
                // Stopping the peer closes its client; waiting for the Disconnect leaves the
                // singleton dropped, so the next Reset registers it with the fixture's service
                // again.
                Disconnect(rejecting.Stop);
            }
        }

        [Fact]
        public void RegisterReplyWithoutActionFailsTheStart()
        {
            // Shaped like a register reply, but its content holds only a result and has no action
            // field.
            ServiceChannel peer = new ServiceChannel(0) { RegisterReply = "{\"msg\":\"connect\",\"command\":\"register\",\"content\":{\"result\":\"success\"}}" };
            Disconnect(this._fixture.Service.CloseClient);
            try
            {
                // The reply that cannot be read ends the connection.
                Disconnect(() => Assert.False(StartAgainst(peer)));
            }
            finally
            {
                // No Disconnect wait here: the connection already ended within the call above.
                peer.Stop();
            }
        }

        [Fact]
        public void ServiceRequestIsAnsweredWithItsSerial()
        {
            string received = null;
            ushort receivedSerial = 0;
            // Only a message containing ping is taken, since other traffic may reach the shared
            // channel; it is answered through ResponseMessage with the serial it came with.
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
                // Asking for an answer gives a serial from ServiceChannel's counter, which runs
                // from 1 to 0xfffe and wraps back to 1, so it is never 0.
                ushort serial = this._fixture.Service.SendRequest("{\"msg\":\"ping\"}", true);

                // The handler stores received and receivedSerial before it sends the pong, so once
                // the pong reaches the service both are set for the asserts below.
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

            // True here means the request went out; the callback runs later, when the answer
            // arrives.
            Assert.True(ChannelClient.Instance.SendMessage("{\"msg\":\"ping\"}", (r, text) =>
            {
                reason = r;
                response = text;
                answered.Set();
            }));
            ReceivedPackage request = this._fixture.Next();
            Assert.Equal(PackageType.Request, request.Type);
            // The request carries a nonzero serial, and the response reuses it so the channel can
            // match the answer to this callback.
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
            // No answer is sent; Next only waits until the request has reached the service.
            this._fixture.Next();

            // Eight seconds, longer than the other waits, leave room for the channel's own wait
            // for an answer to run out; an Error comes with a null text.
            Assert.True(ended.Wait(8000));
            Assert.Equal(MsgFinishReason.Error, reason);
            Assert.Null(response);
        }

        [Fact]
        public void ServiceClosingReportsDisconnect()
        {
            // CloseClient ends the connection from the service side, and the channel has to notice
            // this and raise Disconnect.
            Disconnect(this._fixture.Service.CloseClient);

            Assert.Equal(ChannelState.Disconnect, ChannelClient.Instance.State);
        }
    }
}
