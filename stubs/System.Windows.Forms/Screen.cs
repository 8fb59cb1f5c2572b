// Stand-in for Windows Forms' Screen, which .NET ships only on Windows: it holds only
// Screen.PrimaryScreen.Bounds, and asks user32's GetSystemMetrics for the primary screen's size,
// as Windows Forms does on Windows.
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public class Screen
{
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public static Screen PrimaryScreen { get; } = new Screen();

    public Rectangle Bounds => new Rectangle(0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
}
