/*
 * Truncates text to a fixed maximum length, treating null as empty.
 */
namespace TemporalEchoes;

internal static class EchoText
{
    public static string Limit(string value, int maxLength)
    {
        if (value == null)
            value = string.Empty;
        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
