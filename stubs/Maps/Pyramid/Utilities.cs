// Stand-in for the maker's Maps.Common.Pyramid library: WPF helpers (Windows only: WPF doesn't run under Mono).
using System;
using System.Drawing;

namespace Maps.Common.Pyramid;

/// <summary>WPF helpers.</summary>
public static class Utilities
{
    /// <summary>The bitmap as a WPF BitmapSource (Windows only: WPF doesn't run under Mono).</summary>
    public static System.Windows.Media.Imaging.BitmapSource GetBitmapSource(Bitmap bitmap) => throw new NotImplementedException();
}
