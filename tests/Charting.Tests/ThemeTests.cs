/*
 * Checks that ThemeContext.ApplyContrast changes a light colour so it reaches a contrast of at
 * least 3 against an enforcing theme's surface, and leaves it unchanged under the default theme.
 */
using System.Drawing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Charting.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void ContrastIsRaisedOnlyUnderAnEnforcingTheme()
        {
            Color light = Color.FromArgb(200, 220, 255);
            OverlayTheme enforcing = new OverlayTheme { SurfaceBottom = Color.FromArgb(245, 245, 245), ContrastEnforced = true };
            Color raised = ThemeContext.ApplyContrast(light, enforcing);
            Assert.True(Indicator18.Indicator18.OvContrast(raised, enforcing.SurfaceBottom) >= 3d);
            Assert.NotEqual(light, raised);
            Assert.Equal(light, ThemeContext.ApplyContrast(light, OverlayTheme.Default));
        }
    }
}
