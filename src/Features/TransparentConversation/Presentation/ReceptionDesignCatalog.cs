/*
 * Lists the reception frame styles on offer and resolves an identifier to one of them, falling
 * back to the undecorated style. Only the decorated entries carry an accent brush and a
 * background, and both decorated entries share the same colors.
 */
using System.Collections.Generic;
using System.Windows.Media;
using ZalreLia.Models;

namespace ZalreLia.Features.TransparentConversation.Presentation;

internal static class ReceptionDesignCatalog
{
    internal static readonly ReceptionDesignDefinition Simple = new(
        ReceptionDesign.Simple,
        "シンプル");

    internal static IReadOnlyList<ReceptionDesignDefinition> All { get; } =
    [
        Simple,
        new(ReceptionDesign.Classic, "クラシック", Frozen(229, 199, 132), "#FF000000"),
        new(ReceptionDesign.Navigation, "ナビゲーション", Frozen(229, 199, 132), "#FF000000")
    ];

    /// <summary>
    /// An identifier that is not in the list yields Simple, so callers never get null.
    /// </summary>
    internal static ReceptionDesignDefinition Get(ReceptionDesign id) =>
        All.FirstOrDefault(item => item.Id == id) ?? Simple;

    /// <summary>
    /// Freezing makes each shared static brush read-only, so any thread can use it.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
