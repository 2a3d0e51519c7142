/*
 * Defines an enum of dialog kinds, whose default value is None.
 */
namespace VoiceAssistantModel.ViewModel
{
    public enum DialogType
    {
        None,
        Recognize,
        Response
    }
}
