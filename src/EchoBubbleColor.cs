/*
 * Names the seven marker colours that album icons are loaded for.
 */
using System.Text.Json.Serialization;
using UnityEngine;

namespace TemporalEchoes;

public enum EchoBubbleColor
{
    Red,
    Orange,
    Yellow,
    Green,
    Cyan,
    Blue,
    Purple
}
