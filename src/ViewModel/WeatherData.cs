/*
 * Carries one forecast day as plain settable properties: high and low temperatures, day and night
 * weather, wind and wind direction, the weekday and an image URL, with no logic of its own.
 */
namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// One forecast day of the weather card.
    /// </summary>
    public class WeatherData
    {
        public int HighTem { get; set; }

        public int LowTem { get; set; }

        public string Weather { get; set; }

        public string Wind { get; set; }

        public string Wind_Direction { get; set; }

        public string Wind_Direction_Night { get; set; }

        public string Wind_Night { get; set; }

        public string Weather_Night { get; set; }

        public string WeekDay { get; set; }

        public string PhenomenonImageUrl { get; set; }
    }
}
