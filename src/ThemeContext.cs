/*
 * Keeps an optional per-thread OverlayTheme and darkens colours until they reach a contrast ratio
 * against its bottom surface. ApplyCurrentContrast reads the thread's theme through GetCurrent,
 * which falls back to OverlayTheme.Default. Colours change only for themes with ContrastEnforced
 * set.
 */
using System;
using System.Drawing;

namespace Charting
{
    static class ThemeContext
    {
        [ThreadStatic] static OverlayTheme current;

        internal static Color ApplyCurrentContrast(Color color)
        {
            return ApplyContrast(color, GetCurrent());
        }

        internal static Color ApplyContrast(Color color, OverlayTheme theme)
        {
            if (theme == null || !theme.ContrastEnforced || color.IsEmpty) return color;
            return EnsureContrast(color, theme.SurfaceBottom, 3d);
        }

        internal static Color EnsureContrast(Color color, Color background, double minRatio)
        {
            Color opaque = Color.FromArgb(color.R, color.G, color.B);
            if (Indicator18.Indicator18.OvContrast(opaque, background) >= minRatio) return color;

            // Scales RGB down by 5% per step for up to 20 steps and returns the first colour that
            // reaches minRatio, keeping the original alpha. Step 20 is already black.
            for (int step = 1; step <= 20; step++)
            {
                double factor = 1d - step * 0.05;
                Color darker = Color.FromArgb((int)(color.R * factor), (int)(color.G * factor), (int)(color.B * factor));
                if (Indicator18.Indicator18.OvContrast(darker, background) >= minRatio)
                    return Color.FromArgb(color.A, darker.R, darker.G, darker.B);
            }

            return Color.FromArgb(color.A, 0, 0, 0);
        }

        internal static OverlayTheme GetCurrent()
        {
            return current ?? OverlayTheme.Default;
        }

        internal static void SetCurrent(OverlayTheme theme)
        {
            current = theme;
        }
    }
}
