/*
 * Base window that, once loaded, caps its size at 96% of the work area's width and 94% of its
 * height, and, once its native handle exists, asks the Windows desktop window manager to turn
 * immersive dark mode off and round the corners. A missing DWM library or entry point is ignored,
 * and the window keeps its default frame.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LightMiner.App;

public class GlassWindow : Window
{
    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmWindowCornerPreference = 33;
    private const int DwmWindowCornerRound = 2;

    public GlassWindow()
    {
        Loaded += (_, _) => FitToWorkingArea();
    }

    private void FitToWorkingArea()
    {
        var workArea = SystemParameters.WorkArea;
        // Math.Max lets a larger MinWidth win over the cap; e.g. a 1920-wide work area gives
        // MaxWidth 1843.2.
        MaxWidth = Math.Max(MinWidth, workArea.Width * 0.96);
        MaxHeight = Math.Max(MinHeight, workArea.Height * 0.94);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
            return;

        try
        {
            // A value of 0 turns immersive dark mode off; the return codes of both calls are
            // discarded.
            var darkMode = 0;
            _ = DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref darkMode, sizeof(int));

            var rounded = DwmWindowCornerRound;
            _ = DwmSetWindowAttribute(handle, DwmWindowCornerPreference, ref rounded, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr windowHandle,
        int attribute,
        ref int attributeValue,
        int attributeSize);
}
