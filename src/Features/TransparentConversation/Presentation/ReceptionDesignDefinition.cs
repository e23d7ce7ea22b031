/*
 * Describes one reception frame style: its identifier, display name, an optional accent brush and
 * an optional background color string.
 */
using System.Windows.Media;
using ZalreLia.Models;

namespace ZalreLia.Features.TransparentConversation.Presentation;

internal sealed record ReceptionDesignDefinition(
    ReceptionDesign Id,
    string Name,
    Brush? AccentBrush = null,
    string? BackgroundColor = null);
