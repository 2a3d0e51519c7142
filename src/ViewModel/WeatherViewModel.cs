/*
 * Turns a JSON weather reply into bindable properties for a weather card: the queried day's
 * conditions, city, PM2.5, humidity, and up to two following forecast days. ParseMessage drives
 * it. It turns the reply's date into the shared "MM月dd日  dddd" text, using DateTime.TryParse first
 * and ProcessDate (with ConvertToIntFormat and DigitNum) for Chinese weekday, relative-day and
 * numeral dates. It then matches forecast entries against that same text. Every setter raises a
 * change notification, so bound views refresh as fields are filled, and GetPhenomenonImage maps
 * weather text to a packaged image URI for the current day and each forecast entry.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VoiceAssistantModel.ViewModel
{
    public class WeatherViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the reply text from the last parsed message; it is shown as the response only when
        /// the weather panel is hidden.
        /// </summary>
        string replyText;
        bool _showWeatherInfo;
        bool _showSeperator;
        string _city;
        string _queryForDate;
        string _pm25;
        string _currentTem;
        string _currentWeatherImage;
        int _humidity;
        string _currentWeather;
        ObservableCollection<WeatherData> _weatherForecast;

        public WeatherViewModel()
        {
            replyText = "";
            _showWeatherInfo = true;
            _showSeperator = true;
            _city = "";
            _queryForDate = DateTime.Now.Date.ToString("MM月dd日  dddd");
            _pm25 = "";
            _currentTem = "";
            _currentWeatherImage = "";
            _currentWeather = "";
            // Seven empty placeholder entries fill the forecast until the first successful parse
            // replaces the collection with at most two real days.
            _weatherForecast = new ObservableCollection<WeatherData>() { new WeatherData(), new WeatherData(), new WeatherData(), new WeatherData(), new WeatherData(), new WeatherData(), new WeatherData() };

            // Tags this view model with the weather service type held by the base class.
            ServiceType = ServiceType.Weather;
        }

        public bool ShowWeatherInfo
        {
            get { return _showWeatherInfo; }
            set
            {
                _showWeatherInfo = value;
                OnPropertyChanged("ShowWeatherInfo");
            }
        }

        public bool ShowSeperator
        {
            get { return _showSeperator; }
            set
            {
                _showSeperator = value;
                OnPropertyChanged("ShowSeperator");
            }
        }

        /// <summary>
        /// Recomputed on every read from the clock and never announced, so a bound view shows the
        /// date from the moment it last read the value.
        /// </summary>
        public string NowDate
        {
            get { return DateTime.Now.Date.ToString("MM月dd日  dddd"); }
        }

        public string TempRange
        {
            // Reads only WeatherForecast[0], and is empty once a parse leaves the collection
            // empty; its change is raised only when the whole collection is replaced.
            get { return WeatherForecast.Count == 0 ? "" : string.Format("{0}℃ ~ {1}℃", WeatherForecast[0].HighTem, WeatherForecast[0].LowTem); }
        }

        public string City
        {
            get { return _city; }
            set
            {
                _city = value;
                OnPropertyChanged("City");
            }
        }

        public string QueryForDate
        {
            get { return _queryForDate; }
            set
            {
                _queryForDate = value;
                OnPropertyChanged("QueryForDate");
            }
        }

        public string PM25
        {
            get { return _pm25; }
            set
            {
                _pm25 = value;
                OnPropertyChanged("PM25");
            }
        }

        public string CurrentTem
        {
            get { return _currentTem; }
            set
            {
                _currentTem = value;
                OnPropertyChanged("CurrentTem");
            }
        }

        public string CurrentWeatherImage
        {
            get { return _currentWeatherImage; }
            set
            {
                _currentWeatherImage = value;
                OnPropertyChanged("CurrentWeatherImage");
            }
        }

        public int Humidity
        {
            get { return _humidity; }
            set
            {
                _humidity = value;
                OnPropertyChanged("Humidity");
            }
        }

        public string CurrentWeather
        {
            get { return _currentWeather; }
            set
            {
                _currentWeather = value;
                OnPropertyChanged("CurrentWeather");
            }
        }

        /// <summary>
        /// ParseMessage always assigns a new collection here rather than editing the old one, so
        /// bindings see a single replacement.
        /// </summary>
        public ObservableCollection<WeatherData> WeatherForecast
        {
            get { return _weatherForecast; }
            set
            {
                _weatherForecast = value;
                OnPropertyChanged("WeatherForecast");
                // TempRange is derived from the first forecast entry, so it is announced together
                // with the collection it reads.
                OnPropertyChanged("TempRange");
            }
        }

        /// <summary>
        /// Returns true only when the whole reply is read. On a false return, properties already
        /// set before the failing step keep their new values. Invalid JSON and non-integer humidity
        /// or temperature values throw inside the try and end in the catch.
        /// </summary>
        public override bool ParseMessage(string content)
        {
            Logger.Instance.Info(GetType().Name, "ParseMessage", "Begin");

            try
            {
                var json = JObject.Parse(content);
                if (json == null)
                {
                    Logger.Instance.Error(GetType().Name, "ParseMessage", "Parse Failed!");
                    return false;
                }

                // A missing "reply" becomes an empty string, and the same null-to-default pattern
                // is used for every optional field below.
                replyText = json["reply"] == null ? "" : json["reply"].ToString();
                // A missing date falls back to the current time's own text, which the TryParse
                // below normally reads back as today.
                var date = json["date"] == null ? (DateTime.Now.ToString()) : (json["date"].ToString());
                DateTime dateTime = DateTime.Now;

                // QueryForDate has no year, so a forecast entry matches by month, day and weekday
                // text alone. Both sides are formatted under the same culture.
                if (DateTime.TryParse(date, out dateTime))
                {
                    QueryForDate = dateTime.ToString("MM月dd日  dddd");
                }
                else
                {
                    // Text that DateTime cannot parse, such as "周三" or "明年三月五号", goes through the
                    // Chinese date rules.
                    QueryForDate = ProcessDate(date);
                }

                City = json["city"] == null ? "" : json["city"].ToString();
                var air = json["air"];
                if (air != null)
                {
                    PM25 = air["pm25"] == null ? "" : air["pm25"].ToString();
                }

                // The observed temperature set here is only provisional: a forecast entry that
                // matches the query date overwrites CurrentTem below.
                var observe = json["observe"];
                if (observe != null)
                {
                    CurrentTem = observe["temperature"] == null ? "" : string.Format("{0}", observe["temperature"].ToString());
                    Humidity = observe["humidity"] == null ? 0 : int.Parse(observe["humidity"].ToString());
                }

                // Without the seven-day list nothing can be matched, so the forecast collection
                // and the visibility flags keep their previous state.
                var forecast = json["forecast7d"];
                if (forecast == null)
                {
                    Logger.Instance.Error(GetType().Name, "ParseMessage", "Get forecast data failed!");
                    return false;
                }

                var list = new List<JToken>();
                foreach (var child in forecast.Children())
                {
                    list.Add(child);
                }
                var followingDays = new List<WeatherData>();

                // Stays false until the queried day is found, so entries before the match are
                // skipped and only days after it are collected.
                var CurrentTemGet = false;
                foreach (var item in list)
                {
                    var dateString = item["date"] == null ? (DateTime.Now.ToString()) : (item["date"].ToString());
                    DateTime forecastDate = DateTime.Now;
                    // An unparseable date leaves forecastDate at DateTime.MinValue, so that day
                    // never matches the query.
                    DateTime.TryParse(dateString, out forecastDate);
                    dateString = forecastDate.ToString("MM月dd日  dddd");
                    if (QueryForDate.Equals(dateString))
                    {
                        CurrentWeatherImage = GetPhenomenonImage(item["weather"] == null ? "" : item["weather"].ToString());
                        CurrentWeather = item["weather"] == null ? "" : item["weather"].ToString();
                        // Written as low then high. For example, lowTem 18 and highTem 26 give "18
                        // / 26℃".
                        CurrentTem = string.Format("{0} / {1}℃", item["lowTem"] == null ? 0 : int.Parse(item["lowTem"].ToString()), item["highTem"] == null ? 0 : int.Parse(item["highTem"].ToString()));
                        CurrentTemGet = true;
                    }
                    else if (CurrentTemGet)
                    {
                        // Builds one following-day entry from the fields of the same forecast
                        // item. Missing temperatures become 0 and missing texts become "".
                        var weatherData = new WeatherData();
                        weatherData.HighTem = item["highTem"] == null ? 0 : int.Parse(item["highTem"].ToString());
                        weatherData.LowTem = item["lowTem"] == null ? 0 : int.Parse(item["lowTem"].ToString());
                        weatherData.Weather = item["weather"] == null ? "" : item["weather"].ToString();
                        weatherData.Wind = item["wind"] == null ? "" : item["wind"].ToString();
                        weatherData.Wind_Direction = item["wind_direction"] == null ? "" : item["wind_direction"].ToString();
                        weatherData.Wind_Direction_Night = item["wind_direction_night"] == null ? "" : item["wind_direction_night"].ToString();
                        weatherData.Wind_Night = item["wind_night"] == null ? "" : item["wind_night"].ToString();
                        weatherData.Weather_Night = item["weather_night"] == null ? "" : item["weather_night"].ToString();
                        DateTime weekDayDate = DateTime.Now;
                        // Re-parses the formatted "MM月dd日  dddd" text to get the weekday name.
                        // Whether this succeeds depends on the current culture, and when it fails
                        // WeekDay is left unset.
                        if (DateTime.TryParse(dateString, out weekDayDate))
                        {
                            weatherData.WeekDay = weekDayDate.ToString("dddd");
                        }
                        weatherData.PhenomenonImageUrl = GetPhenomenonImage(weatherData.Weather);
                        followingDays.Add(weatherData);
                        // At most two days after the queried day are kept, whatever the list
                        // length.
                        if (followingDays.Count >= 2)
                            break;
                    }
                }

                // If the query date matched no entry, this is an empty collection, which also
                // makes TempRange empty.
                WeatherForecast = new ObservableCollection<WeatherData>(followingDays);

                // The separator is shown only when at least one following day was collected.
                if (WeatherForecast.Count <= 0)
                {
                    ShowSeperator = false;
                }
                else
                {
                    ShowSeperator = true;
                }

                // CurrentTem can equal "-999" only when it came from the observed temperature and
                // no forecast day matched, because a match rewrites it as "low / high℃". In that
                // case the service's reply text is shown instead of the weather panel.
                if (CurrentTem.Equals("-999"))
                {
                    ResponseString = replyText;
                    ShowWeatherInfo = false;
                }
                else
                {
                    ShowWeatherInfo = true;
                    ResponseString = string.Format("以下是{0}的天气", City);
                }
            }
            catch (Exception ex)
            {
                // Any exception in parsing, including a failed int.Parse, is logged and reported
                // as false without rethrowing.
                Logger.Instance.Error(GetType().Name, "ParseMessage", "Failed for {0}", ex.Message);
                return false;
            }

            Logger.Instance.Info(GetType().Name, "ParseMessage", "End");

            return true;
        }

        /// <summary>
        /// Returns the query date as "MM月dd日  dddd" text. addDays is subtracted from now, so a
        /// positive value moves back and a negative one moves forward. The weekday cases treat
        /// Monday as the start of a week that ends on Sunday.
        /// </summary>
        string ProcessDate(string DateStr)
        {
            var currentDate = DateTime.Now.ToString("MM月dd日  dddd");
            var now = DateTime.Now;
            var queryDate = DateTime.Now;
            int? addDays = null;

            switch (DateStr)
            {
                // A plain weekday means that day of the current Monday-to-Sunday week. On a
                // Wednesday (3), "周一" gives 3 - 1 = 2, which is two days back. On a Sunday it
                // gives -1, which is tomorrow.
                case "周一":
                case "星期一":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -1;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Monday;
                    break;
                case "周二":
                case "星期二":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -2;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Tuesday;
                    break;
                case "周三":
                case "星期三":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -3;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Wednesday;
                    break;
                case "周四":
                case "星期四":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -4;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Thursday;
                    break;
                case "周五":
                case "星期五":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -5;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Friday;
                    break;
                case "周六":
                case "星期六":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -6;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Saturday;
                    break;
                // On a Wednesday this gives 3 - 0 - 7 = -4, which is the coming Sunday. On a
                // Sunday it gives -7, which is reset to 0 so the answer is today.
                case "周日":
                case "星期日":
                    addDays = (now.DayOfWeek) - (DayOfWeek.Sunday) - 7;
                    if (addDays == -7)
                        addDays = 0;
                    break;
                // "Next week" adds seven days to the plain case. On a Wednesday, 3 - 1 - 7 = -5
                // gives the Monday five days ahead. On a Sunday the value -1 gives tomorrow, the
                // same result as the plain "周一".
                case "下周一":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -1;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Monday - 7;
                    break;
                case "下周二":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -2;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Tuesday - 7;
                    break;
                case "下周三":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -3;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Wednesday - 7;
                    break;
                case "下周四":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -4;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Thursday - 7;
                    break;
                case "下周五":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -5;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Friday - 7;
                    break;
                case "下周六":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -6;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Saturday - 7;
                    break;
                // On a Wednesday, 3 - 0 - 14 = -11 gives the Sunday eleven days ahead. On a Sunday
                // the value -7 gives the Sunday one week later.
                case "下周日":
                    if (now.DayOfWeek == DayOfWeek.Sunday)
                        addDays = -7;
                    else
                        addDays = now.DayOfWeek - DayOfWeek.Sunday - 14;
                    break;
                // Relative past days return directly and skip the addDays step.
                case "昨天":
                    return DateTime.Now.AddDays(-1).ToString("MM月dd日  dddd");
                case "前天":
                    return DateTime.Now.AddDays(-2).ToString("MM月dd日  dddd");
                case "大前天":
                    return DateTime.Now.AddDays(-3).ToString("MM月dd日  dddd");
                default:
                    // Any other text is read as an explicit date. "号" is first turned into "日" so
                    // ConvertToIntFormat finds the day marker.
                    if (DateStr.Contains("号"))
                    {
                        DateStr = DateStr.Replace("号", "日");
                    }
                    DateStr = ConvertToIntFormat(DateStr);
                    DateTime dateTimeQuery = DateTime.Now;
                    // Parsed under zh-CN, so converted text such as "…年3月5日" is understood
                    // regardless of the machine's culture.
                    if (DateTime.TryParse(DateStr, new CultureInfo("zh-CN", true),
                DateTimeStyles.AdjustToUniversal, out dateTimeQuery))
                    {
                        return dateTimeQuery.ToString("MM月dd日  dddd");
                    }
                    // On failure the converted text is returned as it is, and it will match no
                    // forecast date.
                    return DateStr;
            }

            // This is reached only from the weekday cases, each of which sets addDays.
            if (addDays != null)
            {
                var timeSpan = new TimeSpan(addDays.Value, 0, 0, 0);
                queryDate = now.Subtract(timeSpan);
                currentDate = queryDate.ToString("MM月dd日  dddd");
            }

            return currentDate;
        }

        /// <summary>
        /// Rewrites Chinese-numeral dates into "year年month月day日" with Arabic digits. A part that is
        /// absent keeps today's value, so "三月五日" becomes the current year, "3" and "5". If any step
        /// throws, the input string is returned unchanged.
        /// </summary>
        string ConvertToIntFormat(string dateStr)
        {
            var orginStr = dateStr;
            Logger.Instance.Info(GetType().Name, "ConvertToIntFormat", "Begin and dateStr is {0}", dateStr);

            // These are the defaults for parts the text does not name.
            string year = DateTime.Now.Year.ToString(), month = DateTime.Now.Month.ToString(), day = DateTime.Now.Day.ToString();
            try
            {
                // Each character before "年" is mapped digit by digit, and the rest of the string
                // after "年" is kept for the month and day steps.
                if (dateStr.Contains("年"))
                {
                    year = dateStr.Substring(0, dateStr.IndexOf("年"));
                    StringBuilder sb = new StringBuilder();
                    foreach (char c in year)
                    {
                        sb.Append(DigitNum(c));
                    }
                    year = sb.ToString();
                    dateStr = dateStr.Substring(dateStr.IndexOf("年") + 1);
                }
                if (dateStr.Contains("月"))
                {
                    month = dateStr.Substring(0, dateStr.IndexOf("月"));
                    // A lone "十" would map to "0" through DigitNum, so it is handled as "10". A
                    // leading "十" becomes "1", so "十二" turns into "1二" and then "12".
                    if (month.Equals("十"))
                    {
                        month = "10";
                    }
                    else
                    {
                        if (month.StartsWith("十"))
                        {
                            month = month.Replace("十", "1");
                        }
                        StringBuilder sb = new StringBuilder();
                        foreach (Char c in month)
                        {
                            sb.Append(DigitNum(c));
                        }

                        month = sb.ToString();
                    }
                    dateStr = dateStr.Substring(dateStr.IndexOf("月") + 1);
                }
                if (dateStr.Contains("日"))
                {
                    day = dateStr.Substring(0, dateStr.IndexOf("日"));
                    // A three-character day such as "二十一" keeps its first and last characters,
                    // "二一", which map to "21". Two-character forms such as "二十" map to "20"
                    // because DigitNum turns "十" into "0".
                    if (day.Length > 2)
                    {
                        day = string.Format("{0}{1}", day[0], day[2]);
                    }
                    if (day.Equals("十"))
                    {
                        day = "10";
                    }
                    else
                    {
                        if (day.StartsWith("十"))
                        {
                            day = day.Replace("十", "1");
                        }
                        StringBuilder sb = new StringBuilder();
                        foreach (Char c in day)
                        {
                            sb.Append(DigitNum(c));
                        }

                        day = sb.ToString();
                    }
                    dateStr = dateStr.Substring(dateStr.IndexOf("月") + 1);
                }

                // Months and days are not zero-padded here. The zh-CN parse in ProcessDate accepts
                // them either way.
                return string.Format("{0}年{1}月{2}日", year, month, day);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(GetType().Name, "ConvertToIntFormat", "Failed for {0}", ex.Message);
            }

            Logger.Instance.Info(GetType().Name, "ConvertToIntFormat", "End");

            // Reached only after an exception, since the success path returns from inside the try.
            return orginStr;
        }

        /// <summary>
        /// Maps one Chinese numeral character to its digit text. Any other character, including an
        /// Arabic digit, passes through unchanged, so "12" stays "12".
        /// </summary>
        string DigitNum(Char c)
        {
            switch (c)
            {
                case '零':
                    return "0";
                case '一':
                    return "1";
                case '二':
                    return "2";
                case '三':
                    return "3";
                case '四':
                    return "4";
                case '五':
                    return "5";
                case '六':
                    return "6";
                case '七':
                    return "7";
                case '八':
                    return "8";
                case '九':
                    return "9";
                // "十" becomes "0" so that tens forms like "三十" read as "30". The callers handle
                // the leading and lone "十" cases before calling here.
                case '十':
                    return "0";
                default:
                    return c.ToString();
            }
        }

        /// <summary>
        /// Maps an exact weather phrase to an image resource URI in this assembly. Several
        /// intensity phrases share one image, and unknown or empty text gives an empty string.
        /// </summary>
        string GetPhenomenonImage(string phenomenon)
        {
            var url = "";
            switch (phenomenon)
            {
                case "晴":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/00晴.png";
                    break;
                case "多云":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/01多云.png";
                    break;
                case "阴":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/02阴.png";
                    break;
                case "阵雨":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/03阵雨.png";
                    break;
                case "雷阵雨":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/04雷阵雨.png";
                    break;
                case "雷阵雨伴有冰雹":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/05雷阵雨伴有冰雹.png";
                    break;
                case "雨夹雪":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/06雨夹雪.png";
                    break;
                case "大雨":
                case "大到暴雨":
                case "暴雨":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/092310.png";
                    break;
                case "大暴雨":
                case "特大暴雨":
                case "暴雨到大暴雨":
                case "大暴雨到特大暴雨":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/11122425.png";
                    break;
                case "阵雪":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/13阵雪.png";
                    break;
                case "大雪":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/16大雪.png";
                    break;
                case "暴雪":
                case "大到暴雪":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/1728.png";
                    break;
                case "雾":
                case "浓雾":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/1832.png";
                    break;
                case "冻雨":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/19冻雨.png";
                    break;
                case "沙尘暴":
                case "强沙尘暴":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/2031.png";
                    break;
                case "浮尘":
                case "扬沙":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/2930.png";
                    break;
                case "雨":
                case "小雨":
                case "小到中雨":
                case "中雨":
                case "中到大雨":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/30107210822.png";
                    break;
                case "雪":
                case "小雪":
                case "小到中雪":
                case "中雪":
                case "中到大雪":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/30214261527.png";
                    break;
                case "霾":
                case "轻度霾":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/5354.png";
                    break;
                case "重度霾":
                case "严重霾":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/5556.png";
                    break;
                case "大雾":
                case "强浓雾":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/5749.png";
                    break;
                case "特强浓雾":
                    url =
                        "pack://application:,,,/VoiceAssistantModel;component/Images/weather/58.png";
                    break;
            }
            // An empty URL is returned for any phrase not listed above.
            return url;
        }
    }
}
