using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quickdraw
{
    // Icon + display name for a window.
    //
    // The obvious calls (GetClassLongPtr, WM_GETICON) return the registered window class icon, which for
    // packaged apps is often a shared generic tile. So the icon is resolved through the shell first:
    //   • the window's AppUserModelID is part of the cache key, because one process can own several
    //     distinct app tiles.
    //   • shell:AppsFolder\{AUMID} gives the tile icon and the display name.
    // WM_GETICON stays in the chain only for classic Win32 windows the shell can't resolve.
    //
    // Icons are cached per app key, so all windows of an app share one frozen ImageSource.
    internal sealed record AppInfo(string Name, ImageSource Icon);

    internal static class AppInfoCache
    {
        /// <summary>
        /// Requested edge length. SIIGBF_BIGGERSIZEOK lets the shell return a larger bitmap.
        /// </summary>
        const int IconPx = 128;
        /// <summary>
        /// Case-insensitive because Windows paths and AUMIDs compare that way, so "C:\A.exe" and
        /// "c:\a.exe" share one entry.
        /// </summary>
        static readonly Dictionary<string, AppInfo> Cache = new(System.StringComparer.OrdinalIgnoreCase);

        // aumid+exe choose the icon; hwnd is only the fallback for windows the shell can't resolve.
        public static AppInfo Get(IntPtr hwnd, string aumid, string exePath)
        {
            // Key precedence is AUMID, then exe path, then window handle, e.g.
            // "exe:C:\Tools\x.exe".
            string key = aumid != null ? "aumid:" + aumid
                       : exePath != null ? "exe:" + exePath
                       : "hwnd:" + hwnd;
            if (Cache.TryGetValue(key, out AppInfo hit)) return hit;

            string name = null;
            ImageSource icon = null;
            if (aumid != null) (name, icon) = FromShellItem("shell:AppsFolder\\" + aumid);
            if (exePath != null)
            {
                // ??= keeps whatever the shell already supplied; exe-based values only fill gaps.
                name ??= ExeDisplayName(exePath);
                icon ??= FromShellItem(exePath).Icon;
            }
            // With hwnd zero this yields null, so the icon can end up null.
            icon ??= WindowIcon(hwnd);

            // The name is never null (empty at worst). A null icon is still cached under aumid/exe
            // keys, so a failed lookup isn't retried.
            var info = new AppInfo(name ?? "", icon);
            if (!key.StartsWith("hwnd:")) Cache[key] = info;   // don't pin icons for throwaway dialog windows
            return info;
        }

        // The window's AppUserModelID, or null.
        public static string WindowAumid(IntPtr hwnd)
        {
            try
            {
                var iid = typeof(Native.IPropertyStore).GUID;
                if (Native.SHGetPropertyStoreForWindow(hwnd, ref iid, out var store) != 0 || store == null)
                    return null;
                try
                {
                    Native.PROPERTYKEY key = Native.PKEY_AppUserModel_ID;
                    if (store.GetValue(ref key, out var pv) != 0) return null;
                    try
                    {
                        // Only a VT_LPWSTR value is read. PropVariantClear frees the variant
                        // whatever its type, before the store is released.
                        return pv.vt == Native.VT_LPWSTR && pv.p != IntPtr.Zero ? Marshal.PtrToStringUni(pv.p) : null;
                    }
                    finally { Native.PropVariantClear(ref pv); }
                }
                finally { Marshal.ReleaseComObject(store); }
            }
            catch { return null; }
        }

        // Display name and icon for a parsing path (usually shell:AppsFolder\{AUMID}). The name is only read
        // for shell: items; for exe paths ExeDisplayName supplies it.
        static (string Name, ImageSource Icon) FromShellItem(string parsingName)
        {
            object raw = null;
            try
            {
                var iid = typeof(Native.IShellItem).GUID;
                // Any failing HRESULT or null object yields (null, null).
                if (Native.SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out raw) != 0 || raw == null)
                    return (null, null);

                string name = null;
                if (raw is Native.IShellItem item && parsingName.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
                {
                    // Flag 0 is SIGDN_NORMALDISPLAY. The returned string is CoTaskMem-allocated,
                    // so it is copied and then freed.
                    try { item.GetDisplayName(0, out IntPtr sp); name = Marshal.PtrToStringUni(sp); Marshal.FreeCoTaskMem(sp); }
                    catch { }
                }

                ImageSource icon = null;
                // SIIGBF_ICONONLY asks for the icon, never a content thumbnail.
                if (raw is Native.IShellItemImageFactory isiif &&
                    isiif.GetImage(new Native.SIZE(IconPx, IconPx), Native.SIIGBF_ICONONLY | Native.SIIGBF_BIGGERSIZEOK, out var hbm) == 0
                    && hbm != IntPtr.Zero)
                {
                    // The caller owns the returned HBITMAP, so it is deleted once copied.
                    try { icon = FromHBitmap(hbm); }
                    finally { Native.DeleteObject(hbm); }
                }
                return (name, icon);
            }
            catch { return (null, null); }
            finally { if (raw != null && Marshal.IsComObject(raw)) Marshal.ReleaseComObject(raw); }
        }

        static string ExeDisplayName(string exePath)
        {
            try
            {
                var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                string d = vi.FileDescription?.Trim();
                // Descriptions longer than 40 characters are skipped in favour of the product
                // name, then the file stem.
                if (!string.IsNullOrEmpty(d) && d.Length <= 40) return d;
                string p = vi.ProductName?.Trim();
                if (!string.IsNullOrEmpty(p) && p.Length <= 40) return p;
            }
            catch { }
            string stem = System.IO.Path.GetFileNameWithoutExtension(exePath);
            // The stem has only its first letter capitalised: "code" becomes "Code"; an empty stem
            // stays empty.
            return stem.Length > 0 ? char.ToUpperInvariant(stem[0]) + stem.Substring(1) : stem;
        }

        // Classic Win32 fallback: prefer the window's own big icon, then its class icon.
        static ImageSource WindowIcon(IntPtr hwnd)
        {
            try
            {
                IntPtr hIcon;
                // SMTO_ABORTIFHUNG with a 60 ms timeout keeps a hung window from stalling the
                // lookup.
                Native.SendMessageTimeout(hwnd, Native.WM_GETICON, (IntPtr)Native.ICON_BIG, IntPtr.Zero,
                    Native.SMTO_ABORTIFHUNG, 60, out hIcon);
                if (hIcon == IntPtr.Zero) hIcon = Native.GetClassLongPtr(hwnd, Native.GCLP_HICON);
                if (hIcon == IntPtr.Zero)
                    Native.SendMessageTimeout(hwnd, Native.WM_GETICON, (IntPtr)Native.ICON_SMALL2, IntPtr.Zero,
                        Native.SMTO_ABORTIFHUNG, 60, out hIcon);
                if (hIcon == IntPtr.Zero) hIcon = Native.GetClassLongPtr(hwnd, Native.GCLP_HICONSM);
                if (hIcon == IntPtr.Zero) return null;

                // The icon handle belongs to the window or its class, so it is copied into a
                // bitmap and not destroyed.
                var bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bs.Freeze();
                return bs;
            }
            catch { return null; }
        }

        // 32-bit top-down BGRA straight from the shell bitmap.
        static BitmapSource FromHBitmap(IntPtr hbm)
        {
            if (Native.GetObject(hbm, Marshal.SizeOf<Native.BITMAP>(), out var bmp) == 0) return null;
            // Bottom-up bitmaps report a positive height and top-down ones a negative height, so
            // the absolute value is used.
            int w = bmp.bmWidth, h = Math.Abs(bmp.bmHeight);
            if (w <= 0 || h <= 0) return null;

            var bi = new Native.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
                biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32,   // negative height = top-down
            };
            // At 32 bits rows need no padding: stride is w×4, and 128×128 needs 65,536 bytes.
            byte[] px = new byte[w * h * 4];
            IntPtr dc = Native.GetDC(IntPtr.Zero);
            try
            {
                if (Native.GetDIBits(dc, hbm, 0, (uint)h, px, ref bi, 0) == 0) return null;
            }
            finally { Native.ReleaseDC(IntPtr.Zero, dc); }

            bool hasAlpha = false;
            // Index 3 is the alpha byte of each BGRA pixel. Any nonzero alpha means the bitmap
            // carries real transparency.
            for (int i = 3; i < px.Length; i += 4) if (px[i] != 0) { hasAlpha = true; break; }
            if (!hasAlpha)
                for (int i = 3; i < px.Length; i += 4) px[i] = 255;   // legacy 32bpp icon: all-zero alpha

            // Pbgra32 treats the pixels as premultiplied alpha.
            var src = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
                null, px, w * 4);
            src.Freeze();
            return src;
        }
    }
}
