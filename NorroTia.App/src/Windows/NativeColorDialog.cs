/*
 * Shows the Win32 ChooseColorW dialog modally over a WPF window and returns the user's pick as a
 * #RRGGBB string. The sixteen custom colours sit in one static array. Each call pins that array
 * only for as long as the call runs, so the dialog can read and rewrite it through a raw pointer,
 * and its edits carry over to later calls in the same process.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace NorroTia.App.Windows;

/// <summary>The Win32 colour picker (ChooseColorW), owned by a WPF window.</summary>
internal static class NativeColorDialog
{
    /// <summary>
    /// CC_RGBINIT makes the dialog open on the colour in Result, and CC_FULLOPEN opens it with the
    /// custom-colour section already expanded.
    /// </summary>
    private const int CcRgbInit = 0x00000001;
    private const int CcFullOpen = 0x00000002;

    /// <summary>The dialog's sixteen custom colours, kept for the session.</summary>
    private static readonly int[] CustomColors = Enumerable.Repeat(0x00FFFFFF, 16).ToArray();

    /// <summary>Shows the picker seeded with <paramref name="initial"/>; the pick comes back as #RRGGBB.</summary>
    internal static bool TryPickColor(Window owner, Color initial, out string pickedColor)
    {
        pickedColor = string.Empty;
        // Pinning keeps the array at a fixed address while the native dialog holds the pointer,
        // because the garbage collector could otherwise move it. The handle is freed in the
        // finally block, so a cancelled dialog releases the array as well.
        var handle = GCHandle.Alloc(CustomColors, GCHandleType.Pinned);
        try
        {
            var options = new ChooseColorOptions
            {
                StructSize = Marshal.SizeOf<ChooseColorOptions>(),
                Owner = owner is null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle,
                // COLORREF is 0x00BBGGRR.
                Result = initial.R | initial.G << 8 | initial.B << 16,
                CustomColors = handle.AddrOfPinnedObject(),
                Flags = CcRgbInit | CcFullOpen,
            };
            // Returns false when the user cancels or the dialog fails; pickedColor then stays
            // empty.
            if (!ChooseColorW(ref options)) return false;

            var rgb = options.Result;
            // COLORREF keeps red in the low byte, so the bytes are read back in reverse. For
            // example, Result 0x00563412 gives red 0x12, green 0x34 and blue 0x56, which is
            // "#123456".
            pickedColor = $"#{rgb & 0xFF:X2}{(rgb >> 8) & 0xFF:X2}{(rgb >> 16) & 0xFF:X2}";
            return true;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Sequential layout with these field types and this order matches the native CHOOSECOLORW
    /// record that the dialog reads; StructSize is filled with this struct's marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ChooseColorOptions
    {
        public int StructSize;
        public IntPtr Owner;
        public IntPtr Instance;
        public int Result;
        public IntPtr CustomColors;
        public int Flags;
        public IntPtr CustomData;
        public IntPtr Hook;
        public IntPtr TemplateName;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChooseColorW(ref ChooseColorOptions options);
}
