/*
 * Names the seven marker colours that album icons are loaded for.
 */
namespace TemporalEchoes;

/// <summary>
/// Member names must match the colour strings stored in preferences and messages, because Parse
/// reads them back by name; renaming a member makes old saved values fall back to Orange.
/// </summary>
internal enum EchoBubbleColor
{
    Orange,
    Red,
    Yellow,
    Green,
    Cyan,
    Blue,
    Purple
}
