/*
 * Tests pin down how WeatherViewModel.ParseMessage turns a JSON reply into state. A spoken date
 * becomes QueryForDate, a temperature of -999 falls back to the reply text with the card hidden,
 * and a message without forecast7d is rejected. Expected dates are built from DateTime.Today when
 * the tests run, so they move with the current day.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using VoiceAssistantModel.ViewModel;
using Xunit;

namespace VoiceAssistantModel.Tests
{
    /// <summary>
    /// The rules the weather card rests on.
    /// </summary>
    public class WeatherViewModelTests
    {
        /// <summary>
        /// The weekday part comes from the current culture, so both sides of each comparison must
        /// use this same format.
        /// </summary>
        private const string DateFormat = "MM月dd日  dddd";

        private static string QueryForDateOf(string spokenDate)
        {
            WeatherViewModel weather = new WeatherViewModel();
            // Even an empty forecast7d array is enough for ParseMessage to return true.
            Assert.True(weather.ParseMessage(new JObject(new JProperty("date", spokenDate), new JProperty("forecast7d", new JArray())).ToString()));
            return weather.QueryForDate;
        }

        [Fact]
        public void SpokenDatesGiveTheQueriedDay()
        {
            DateTime today = DateTime.Today;
            // Weeks start on Monday; on a Sunday a plain weekday means the coming week's.
            DateTime monday = today.AddDays(today.DayOfWeek == DayOfWeek.Sunday ? 1 : 1 - (int)today.DayOfWeek);
            // This is always the Monday on or before today, so adding 13 reaches next week's
            // Sunday. On a Sunday it is today minus 6, and adding 13 gives today plus 7.
            DateTime mondayOfThisWeek = today.AddDays(today.DayOfWeek == DayOfWeek.Sunday ? -6 : 1 - (int)today.DayOfWeek);

            Assert.Equal(today.AddDays(-1).ToString(DateFormat), QueryForDateOf("昨天"));
            Assert.Equal(monday.AddDays(2).ToString(DateFormat), QueryForDateOf("周三"));
            Assert.Equal(mondayOfThisWeek.AddDays(13).ToString(DateFormat), QueryForDateOf("下周日"));
            // Only month and day are spoken, so the expected date takes the current year even when
            // that day has already passed.
            Assert.Equal(new DateTime(today.Year, 12, 23).ToString(DateFormat), QueryForDateOf("十二月二十三号"));
        }

        [Fact]
        public void MissingTemperatureShowsTheReplyInsteadOfTheCard()
        {
            WeatherViewModel weather = new WeatherViewModel();
            // The only forecast entry is for yesterday, alongside the -999 observed temperature.
            string content = new JObject(
                new JProperty("reply", "暂时查不到北京的天气"),
                new JProperty("date", DateTime.Today.ToString("yyyy-MM-dd")),
                new JProperty("city", "北京"),
                new JProperty("observe", new JObject(new JProperty("temperature", "-999"))),
                new JProperty("forecast7d", new JArray(new JObject(new JProperty("date", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")), new JProperty("weather", "晴"))))).ToString();

            Assert.True(weather.ParseMessage(content));

            Assert.Equal("暂时查不到北京的天气", weather.ResponseString);
            Assert.False(weather.ShowWeatherInfo);
            Assert.False(weather.ShowSeperator);
        }

        [Fact]
        public void MessageWithoutForecastIsNotShown()
        {
            // The forecast7d key is absent here, unlike the helper's input.
            Assert.False(new WeatherViewModel().ParseMessage("{\"city\":\"北京\",\"observe\":{\"temperature\":\"5\"}}"));
        }
    }
}
