/*
 * Per-tab session data: a fresh 32-hex-digit id, a title, an accent colour and a liveness flag.
 */
using Avalonia.Media;

namespace BelviVan.App.Controls;

/// <summary>Вкладка сессии.</summary>
internal sealed class SessionTab
{
    public string Id = Guid.NewGuid().ToString("N");
    public string Title;
    public Color Accent = Skin.Accent;
    public bool Alive;
}
