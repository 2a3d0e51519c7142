/*
 * Adds a string extension that returns true for null, empty or all-whitespace input; it checks
 * each character with char.IsWhiteSpace and returns false at the first one that is not whitespace.
 */
namespace VoiceAssistantModel
{
    public static class ExtensionClase
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            if (value != null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    if (!char.IsWhiteSpace(value[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
