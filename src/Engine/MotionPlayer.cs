/*
 * Plays one mouse action from the cursor's current position: it follows the pattern path step by
 * step, optionally scrolls one notch and back, clicks each configured point and restores the
 * cursor. The path comes from Patterns.Path and is clamped to the virtual desktop. The whole
 * sequence is cancelled as soon as the user moves the mouse while the path plays.
 */
using System;
using System.Threading.Tasks;
using Jigglr.Core;
using Jigglr.Platform;

namespace Jigglr.Engine
{
    /// <summary>
    /// Plays one motion sequence: pattern steps, optional mini scroll, optional click points,
    /// then goes back to the starting position.
    /// </summary>
    internal static class MotionPlayer
    {
        public static async Task Play(Settings prefs, Random rng)
        {
            PointD start = InputSimulator.CursorPosition;
            bool natural = prefs.NaturalVariation;
            var desktop = InputSimulator.VirtualDesktop;
            var steps = Patterns.Path(start, prefs.Pattern, prefs.Range, natural, desktop, rng);

            foreach (var point in steps)
            {
                InputSimulator.MoveTo(point);
                // Random.Next excludes its upper bound, so natural delays run from 10 to 28 ms.
                await Task.Delay(natural ? rng.Next(10, 29) : 16);

                // Check whether the user started moving along; if so, stop.
                if (PointD.Distance(InputSimulator.CursorPosition, point) > 25)
                    return;
            }

            if (prefs.Scroll != ScrollDirection.Off)
            {
                // Horizontal gives (1, 0), Vertical gives (0, 1), and any other non-Off value
                // scrolls both axes.
                int dx = prefs.Scroll != ScrollDirection.Vertical ? 1 : 0;
                int dy = prefs.Scroll != ScrollDirection.Horizontal ? 1 : 0;
                InputSimulator.Scroll(dx, dy);
                await Task.Delay(60);
                InputSimulator.Scroll(-dx, -dy); // back to the original position
            }

            if (prefs.ClickEnabled)
            {
                foreach (var cp in prefs.ClickPoints.ToArray())
                {
                    // With natural variation each click lands up to 2 px off the point on each
                    // axis.
                    InputSimulator.MoveTo(new PointD(
                        cp.X + (natural ? rng.Next(-2, 3) : 0),
                        cp.Y + (natural ? rng.Next(-2, 3) : 0)));
                    await Task.Delay(80);
                    InputSimulator.Click();
                    await Task.Delay(natural ? rng.Next(120, 301) : 150);
                }
            }

            // Clicking leaves the cursor at the last click point, so it is always brought back
            // when there are click points.
            if (prefs.ReturnToStart || (prefs.ClickEnabled && prefs.ClickPoints.Count > 0))
                InputSimulator.MoveTo(start);

            if (prefs.SilentKeyPress)
                InputSimulator.SilentKeyPress();
        }
    }
}
