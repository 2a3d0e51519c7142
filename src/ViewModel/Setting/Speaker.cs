/*
 * Plain data holder for a speaker entry: a name, an id and a parameter string.
 */
namespace VoiceAssistantModel.ViewModel.Setting
{
    public class Speaker
    {
        public string name { get; set; }
        public string id { get; set; }
        public string param { get; set; }
    }
}
