/*
 * Turns each monitor reported by Windows Forms into a PlaybackDisplay with its device name,
 * bounds, primary flag and a 1-based label such as "Display 2 (Primary) - 1920x1080", in the order
 * Screen.AllScreens returns them.
 */
using System.Windows.Forms;
using ZalsaTia.Professional.Core.Display;

namespace ZalsaTia.Professional.Infrastructure.Display;

public sealed class WindowsDisplayCatalog : IDisplayCatalog
{
    public IReadOnlyList<PlaybackDisplay> GetDisplays()
        => Screen.AllScreens.Select((screen, index) =>
        {
            return new PlaybackDisplay(
                screen.DeviceName,
                $"Display {index + 1}{(screen.Primary ? " (Primary)" : string.Empty)} - {screen.Bounds.Width}x{screen.Bounds.Height}",
                screen.Bounds.Left,
                screen.Bounds.Top,
                screen.Bounds.Width,
                screen.Bounds.Height,
                screen.Primary);
        }).ToList();
}
