/*
 * Drives ViewModelManager.Instance by sending messages from the fixture's ServiceChannel, then
 * checks what reaches the view models, the panel events and the service's queue. Messages arrive
 * on the channel's reading thread, so each test either hooks an event that sets a
 * ManualResetEventSlim or polls with SpinWait, and waits at most five seconds. Handlers are
 * detached in finally because the manager and the channel outlive every test. Requests sent with
 * wantAnswer carry a serial that the manager's answer must echo, and Next returns those answers in
 * the order the service receives them. The constructor's Reset clears ShowVoicePanelEvent and the
 * manager's properties before each test.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using VoiceAssistantModel;
using VoiceAssistantModel.ViewModel;
using VoiceAssistantModel.ViewModel.Setting;
using Xunit;

namespace VoiceAssistantModel.Tests
{
    /// <summary>
    /// The service's messages reach the view models through ViewModelManager as the start joins
    /// it to the channel; the stand-in service's channel sends them as the real service does.
    /// </summary>
    [Collection("Channel")]
    public class ViewModelManagerTests
    {
        private readonly ServiceFixture _fixture;

        public ViewModelManagerTests(ServiceFixture fixture)
        {
            this._fixture = fixture;
            this._fixture.Reset();
        }

        /// <summary>
        /// Builds the content of a weather operation. Forecast entry i is dated today plus i - 1,
        /// so index 0 is yesterday and index 1 is today, with lowTem i - 3 and highTem i + 6. For
        /// index 1 that gives -2 and 7, the "-2 / 7℃" asserted below, so the observed temperature
        /// is not what CurrentTem shows.
        /// </summary>
        private static string WeatherContent(string reply, string temperature, params string[] forecastDays)
        {
            JArray forecast = new JArray();
            for (int i = 0; i < forecastDays.Length; i++)
            {
                forecast.Add(new JObject(
                    new JProperty("date", DateTime.Today.AddDays(i - 1).ToString("yyyy-MM-dd")),
                    new JProperty("weather", forecastDays[i]),
                    new JProperty("lowTem", (i - 3).ToString()),
                    new JProperty("highTem", (i + 6).ToString())));
            }
            return new JObject(
                new JProperty("reply", reply),
                new JProperty("date", DateTime.Today.ToString("yyyy-MM-dd")),
                new JProperty("city", "北京"),
                new JProperty("air", new JObject(new JProperty("pm25", "35"))),
                new JProperty("observe", new JObject(new JProperty("temperature", temperature), new JProperty("humidity", "40"))),
                new JProperty("forecast7d", forecast)).ToString();
        }

        [Fact]
        public void WeatherOperationIsShown()
        {
            ManualResetEventSlim panelAsked = new ManualResetEventSlim();
            ViewType askedView = ViewType.SettingView;
            OwnerType askedOwner = OwnerType.VoicePanel;
            // The captured view and owner start on values the test does not expect, so the asserts
            // pass only if the event really reported VoicePanelView for Ball.
            ViewModelManager.Instance.ShowVoicePanelEvent = (view, owner) =>
            {
                askedView = view;
                askedOwner = owner;
                panelAsked.Set();
            };
            string content = WeatherContent("北京今天晴", "5", "雪", "晴", "多云", "阴", "小雨");

            // Sent with a serial; any answer lands in the fixture's queue, which this test does
            // not read and the next test's Reset empties.
            this._fixture.Service.SendRequest(MessageAssembler.Operation("show", "weather", content), true);

            // The checks after this wait read CurrentViewModel directly, so they rely on it being
            // set before ShowVoicePanelEvent is raised.
            Assert.True(panelAsked.Wait(5000));
            Assert.Equal(ViewType.VoicePanelView, askedView);
            Assert.Equal(OwnerType.Ball, askedOwner);
            Assert.True(ViewModelManager.Instance.IsThereDialogToShow);
            WeatherViewModel weather = Assert.IsType<WeatherViewModel>(ViewModelManager.Instance.CurrentViewModel);
            Assert.Equal("北京", weather.City);
            Assert.Equal("晴", weather.CurrentWeather);
            Assert.Equal("-2 / 7℃", weather.CurrentTem);
            // Of the five forecast days only indices 2 and 3 are expected; yesterday, today and
            // the fifth day are left out of WeatherForecast.
            Assert.Equal(new[] { "多云", "阴" }, weather.WeatherForecast.Select(day => day.Weather));
            Assert.True(weather.ShowWeatherInfo);

            ManualResetEventSlim added = new ManualResetEventSlim();
            ViewModelBase addedViewModel = null;
            string addedFinish = null;
            Action<ViewModelBase, string> addItem = (viewModel, finish) =>
            {
                addedViewModel = viewModel;
                addedFinish = finish;
                added.Set();
            };
            // Cleared so that the second send can show that a message with finish "false" does not
            // ask for the panel.
            panelAsked.Reset();
            ViewModelManager.Instance.AddRootChildItemEvent += addItem;
            try
            {
                JObject message = JObject.Parse(MessageAssembler.Operation("show", "weather", content));
                // The same operation with finish "false" is expected to go to
                // AddRootChildItemEvent, with that string passed on, instead of opening the panel.
                message["finish"] = "false";
                this._fixture.Service.SendRequest(message.ToString(), true);

                Assert.True(added.Wait(5000));
                Assert.IsType<WeatherViewModel>(addedViewModel);
                Assert.Equal("false", addedFinish);
                // Checked right after the item arrives, so only a panel request raised before
                // AddRootChildItemEvent would be caught.
                Assert.False(panelAsked.IsSet);
            }
            finally
            {
                ViewModelManager.Instance.AddRootChildItemEvent -= addItem;
            }
        }

        [Fact]
        public void MusicPromptIsAnsweredWithItsSerial()
        {
            // The manager is expected to answer on its own with a client_response for musickuwo
            // that echoes this serial.
            ushort serial = this._fixture.Service.SendRequest(MessageAssembler.Operation("show", "musickuwo", "{\"type\":\"appuncompatible\"}"), true);

            ReceivedPackage answer = this._fixture.Next();
            Assert.Equal(PackageType.Response, answer.Type);
            Assert.Equal(serial, answer.Serial);
            Assert.Equal("client_response", (string)answer.Json["msg"]);
            Assert.Equal("musickuwo", (string)answer.Json["service"]);
            Assert.Equal("success", (string)answer.Json["content"]["result"]);
            Assert.Equal("您的音乐播放器不支持语音命令，请点击这里安装应用", (string)answer.Json["content"]["response"]);
        }

        [Fact]
        public void BluetoothUnknownActionIsNotSupportedAndMissingActionUnanswered()
        {
            // An action the manager does not handle gets a notsupport answer that echoes the
            // action as its text.
            ushort serial = this._fixture.Service.SendRequest(MessageAssembler.Operation("show", "bluetooth", "{\"action\":\"查询\"}"), true);

            ReceivedPackage answer = this._fixture.Next();
            Assert.Equal(serial, answer.Serial);
            Assert.Equal("bluetooth", (string)answer.Json["service"]);
            Assert.Equal("notsupport", (string)answer.Json["content"]["result"]);
            Assert.Equal("查询", (string)answer.Json["content"]["text"]);
            Assert.Equal("该功能暂时不可用", (string)answer.Json["content"]["response"]);

            // The message without action must go unanswered: the next answer is the music prompt's.
            this._fixture.Service.SendRequest(MessageAssembler.Operation("show", "bluetooth", "{}"), true);
            // The music operation's answer serves as a marker. Messages are taken in order, so if
            // the empty bluetooth message were answered, Next would return that answer's serial
            // first, and it differs from musicSerial because the counter has moved on.
            ushort musicSerial = this._fixture.Service.SendRequest(MessageAssembler.Operation("show", "musickuwo", "{}"), true);

            Assert.Equal(musicSerial, this._fixture.Next().Serial);
        }

        [Fact]
        public void DialogRecognizedLineAndReplyReachThePanel()
        {
            ManualResetEventSlim recognized = new ManualResetEventSlim();
            string recognizedText = null;
            Action<string> onRecognized = text =>
            {
                recognizedText = text;
                recognized.Set();
            };
            ManualResetEventSlim added = new ManualResetEventSlim();
            ViewModelBase addedViewModel = null;
            string addedFinish = "";
            Action<ViewModelBase, string> addItem = (viewModel, finish) =>
            {
                addedViewModel = viewModel;
                addedFinish = finish;
                added.Set();
            };
            ViewModelManager.Instance.MainViewModel.OnRecognizeStringChanged += onRecognized;
            ViewModelManager.Instance.AddRootChildItemEvent += addItem;
            try
            {
                // Both dialogs are sent without a serial. The first, flagged true, is expected to
                // update MainViewModel's recognized string; the second is expected to arrive as a
                // Response DialogViewModel.
                this._fixture.Service.SendRequest(MessageAssembler.AddDialog("今天天气怎么样", true));
                this._fixture.Service.SendRequest(MessageAssembler.AddDialog("我在听"));

                Assert.True(recognized.Wait(5000));
                Assert.Equal("今天天气怎么样", recognizedText);
                Assert.Equal("今天天气怎么样", ViewModelManager.Instance.MainViewModel.RecognizeString);
                Assert.True(added.Wait(5000));
                DialogViewModel dialog = Assert.IsType<DialogViewModel>(addedViewModel);
                Assert.Equal(DialogType.Response, dialog.DialogType);
                Assert.Equal("我在听", dialog.ResponseString);
                // addedFinish starts as an empty string, so Null proves that the manager passed
                // null as finish for a dialog.
                Assert.Null(addedFinish);

                added.Reset();
                // Quotes, a backslash and a newline must come through MessageAssembler's JSON and
                // the manager's parsing unchanged.
                this._fixture.Service.SendRequest(MessageAssembler.AddDialog("他说\"打开C:\\音乐\"\n"));

                Assert.True(added.Wait(5000));
                Assert.Equal("他说\"打开C:\\音乐\"\n", addedViewModel.ResponseString);
            }
            finally
            {
                ViewModelManager.Instance.MainViewModel.OnRecognizeStringChanged -= onRecognized;
                ViewModelManager.Instance.AddRootChildItemEvent -= addItem;
            }
        }

        [Fact]
        public void HelpOperationIsShownWithItsText()
        {
            ManualResetEventSlim panelAsked = new ManualResetEventSlim();
            // Assigning with = replaces any earlier handler, and Reset sets it back to null before
            // each test.
            ViewModelManager.Instance.ShowVoicePanelEvent = (view, owner) => panelAsked.Set();

            this._fixture.Service.SendRequest(MessageAssembler.Operation("show", "help", "{\"text\":\"您可以说：打开蓝牙\"}"));

            Assert.True(panelAsked.Wait(5000));
            HelpViewModel help = Assert.IsType<HelpViewModel>(ViewModelManager.Instance.CurrentViewModel);
            Assert.Equal("您可以说：打开蓝牙", help.ResponseString);
        }

        [Fact]
        public void EngineWakeupOpensThePanelAndSleepClosesIt()
        {
            ManualResetEventSlim panelAsked = new ManualResetEventSlim();
            ManualResetEventSlim voiceInput = new ManualResetEventSlim();
            ManualResetEventSlim closeAsked = new ManualResetEventSlim();
            ViewModelManager.Instance.ShowVoicePanelEvent = (view, owner) =>
            {
                // Only a VoicePanelView owned by Ball counts; other panel requests are ignored.
                if (view == ViewType.VoicePanelView && owner == OwnerType.Ball)
                {
                    panelAsked.Set();
                }
            };
            Action onVoiceInput = () => voiceInput.Set();
            EventHandler onClose = (sender, args) => closeAsked.Set();
            ViewModelManager.Instance.OnVoiceInputEvent += onVoiceInput;
            ViewModelManager.Instance.CloseVoicePanlEvent += onClose;
            try
            {
                this._fixture.Service.SendRequest(MessageAssembler.EngineStatus("wakeup"));

                Assert.True(panelAsked.Wait(5000));
                Assert.True(voiceInput.Wait(5000));
                // After wakeup the manager is not waiting to close the window; after sleep it is,
                // as the check at the end shows.
                Assert.False(ViewModelManager.Instance.WaitingForCloseWindow);

                this._fixture.Service.SendRequest(MessageAssembler.EngineStatus("sleep"));

                Assert.True(closeAsked.Wait(5000));
                Assert.True(ViewModelManager.Instance.WaitingForCloseWindow);
            }
            finally
            {
                ViewModelManager.Instance.OnVoiceInputEvent -= onVoiceInput;
                ViewModelManager.Instance.CloseVoicePanlEvent -= onClose;
            }
        }

        [Fact]
        public void SettingsReachTheServiceAndCurrentTriggerFollowsIt()
        {
            SettingViewModel settings = new SettingViewModel();
            // Detaches this instance's handler from the singleton channel so it does not stay
            // subscribed after the test. Removing a handler that was never attached does nothing,
            // so the line holds either way, and CurrentTrigger below depends only on
            // ViewModelManager's own handling.
            ChannelClient.Instance.ChannelMessageEvent -= settings.Instance_ChannelMessageEvent;

            // The query and set requests go straight to the service, so each is the next package
            // in the queue.
            settings.SendQueryRequest();
            ReceivedPackage query = this._fixture.Next();
            Assert.Equal("setting", (string)query.Json["msg"]);
            Assert.Equal("query", (string)query.Json["command"]);

            // Only the chosen speaker's id is checked in the set request, under content.speaker.
            settings.SendSetRequest(SettingItems.Speaker, new Speaker { name = "小峰", id = "011" });
            ReceivedPackage set = this._fixture.Next();
            Assert.Equal("set", (string)set.Json["command"]);
            Assert.Equal("speaker", (string)set.Json["target"]);
            Assert.Equal("011", (string)set.Json["content"]["speaker"]["id"]);

            // A set_result for the trigger word, sent without a serial, that carries a new
            // currenttrigger.
            this._fixture.Service.SendRequest("{\"msg\":\"setting\",\"command\":\"set_result\",\"result\":\"success\",\"target\":\"triggerword\"," +
                "\"content\":{\"currenttrigger\":{\"name\":\"星语星语\",\"id\":\"3\",\"param\":\"xingyu2\"}}}");

            // No event reports CurrentTrigger, so SpinUntil polls for up to five seconds; testing
            // for id 3 rather than any value keeps a trigger set earlier from passing.
            Assert.True(SpinWait.SpinUntil(() => ViewModelManager.Instance.CurrentTrigger != null && ViewModelManager.Instance.CurrentTrigger.id == "3", 5000));
            Assert.Equal("星语星语", ViewModelManager.Instance.CurrentTrigger.name);
        }

        [Fact]
        public void VoiceEnableFollowsTheService()
        {
            this._fixture.Service.SendRequest(MessageAssembler.VoiceEnable_SetRequest(true));
            // IsVoiceEnabled is polled because no event reports it; each step waits for the flag
            // to flip, first to true and then to false.
            Assert.True(SpinWait.SpinUntil(() => ViewModelManager.Instance.IsVoiceEnabled, 5000));

            this._fixture.Service.SendRequest(MessageAssembler.VoiceEnable_SetRequest(false));
            Assert.True(SpinWait.SpinUntil(() => !ViewModelManager.Instance.IsVoiceEnabled, 5000));
        }

        [Fact]
        public void WakeAndCloseRequestsReachTheService()
        {
            // Each call is expected to send one request to the service at once, so Next returns
            // them in call order: wakeup, stop, then speech.
            ViewModelManager.Instance.WakeUpByCick(true);
            Assert.Equal("wakeup", (string)this._fixture.Next().Json["command"]);

            ViewModelManager.Instance.OnClosePanelRequest();
            Assert.Equal("stop", (string)this._fixture.Next().Json["command"]);

            ViewModelManager.Instance.SendSpeech("正在播放选中音效");
            ReceivedPackage speech = this._fixture.Next();
            Assert.Equal("speech", (string)speech.Json["command"]);
            Assert.Equal("正在播放选中音效", (string)speech.Json["content"]["text"]);
        }
    }
}
