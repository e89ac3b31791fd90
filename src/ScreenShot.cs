using System.Windows.Media.Imaging;

namespace Quickdraw
{
    /// <summary>
    /// The screen under the wheel: Full is drawn as the window's background, Small (scaled down)
    /// lies under the blur.
    /// </summary>
    internal sealed record ScreenShot(BitmapSource Full, BitmapSource Small);
}
