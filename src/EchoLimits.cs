/*
 * Holds fixed size limits for author names and echo text as compile-time constants.
 */
namespace TemporalEchoes;

internal static class EchoLimits
{
    /// <summary>
    /// Maximum length of an author name.
    /// </summary>
    public const int MaxAuthorNameLength = 50;

    /// <summary>
    /// Maximum length of the echo text in chars.
    /// </summary>
    public const int MaxEchoBodyLength = 180;
}
