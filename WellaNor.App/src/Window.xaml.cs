using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;

namespace WellaNor.App;

/// <summary>The shell window: a title bar around a hosted Windows Forms frame.</summary>
public partial class CreateWindow
{
    /// <summary>The colour the title bar is painted with.</summary>
    internal static readonly Color CaptionColour = Color.FromRgb(0x0B, 0x16, 0x26);

    /// <summary>
    /// Last non-minimised state. It starts as Normal, the enum default, until the state first
    /// changes.
    /// </summary>
    private WindowState _sizedState;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref uint value, int size);

    public CreateWindow(System.Windows.Forms.Form frame, string title, double width, double height)
    {
        InitializeComponent();
        Title = title;
        // Each side is clamped on its own: 1600×1000 wanted on a 1366×728 work area opens at
        // 1366×728.
        var wanted = FitTo(new Size(width, height), SystemParameters.WorkArea.Size);
        Width = wanted.Width;
        Height = wanted.Height;
        frame.Dock = System.Windows.Forms.DockStyle.Fill;
        BrowserHost.Child = frame;
        frame.Show();
    }

    /// <summary>
    /// Packs the colour as a Win32 COLORREF, red in the low byte: CaptionColour (0x0B,0x16,0x26)
    /// becomes 0x0026160B.
    /// </summary>
    internal static uint ColorRef(Color colour) =>
        ((uint)colour.B << 16) | ((uint)colour.G << 8) | colour.R;

    /// <summary>Paints the standard non-client title bar: dark frame mode, the caption colour
    /// for caption and border, and white caption text.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists only once the source is initialised, which is why the frame is
        // painted here and not in the constructor.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var caption = ColorRef(CaptionColour);
        DwmSetWindowAttribute(handle, 20, 1u);
        DwmSetWindowAttribute(handle, 35, caption);
        DwmSetWindowAttribute(handle, 34, caption);
        DwmSetWindowAttribute(handle, 36, ColorRef(Colors.White));
    }

    private static void DwmSetWindowAttribute(IntPtr handle, int attribute, uint value) =>
        DwmSetWindowAttribute(handle, attribute, ref value, sizeof(uint));

    /// <summary>The size the next open should take: the wanted size clamped to the work area, so
    /// opening never produces a window larger than the screen it opens on.</summary>
    internal static Size FitTo(Size wanted, Size workArea) =>
        new(Math.Min(wanted.Width, workArea.Width), Math.Min(wanted.Height, workArea.Height));

    protected override void OnStateChanged(EventArgs e)
    {
        // Minimised is never recorded, so BringForward cannot restore into another minimised
        // state.
        if (WindowState != WindowState.Minimized)
        {
            _sizedState = WindowState;
        }
        base.OnStateChanged(e);
    }

    /// <summary>Gives the window focus, restoring its most recent maximised-or-normal state if
    /// it is minimised — a plain Activate would leave a minimised window hidden on the taskbar.</summary>
    public void BringForward()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = _sizedState;
        }
        Activate();
    }
}
