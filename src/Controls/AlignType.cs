namespace VoiceAssistantModel.Controls
{
    /// <summary>
    /// The side of the panel that a conversation bubble sits on.
    /// </summary>
    public enum AlignType
    {
        Left,
        Right
    }
}
