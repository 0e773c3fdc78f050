/*
 * Enumerates eight token kinds: colour, RGB, length, number, duration, easing, shadow and font.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace Bridge.Kit.Theming;

internal enum TokenKind
{
    Color,
    Rgb,
    Length,
    Number,
    Duration,
    Easing,
    Shadow,
    Font,
}
