/*
 * Builds the list of cursor points for one movement pattern, sized by the chosen range and kept on
 * the virtual desktop. PointD and RectD are light value types for those coordinates, and
 * RectD.Clamp pulls each point inside the desktop before the list is returned.
 */
using System;
using System.Collections.Generic;

namespace Jigglr.Core
{
    /// <summary>Screen coordinates in Windows convention (top-left, Y down).</summary>
    public struct PointD
    {
        public double X, Y;
        public PointD(double x, double y) { X = x; Y = y; }
        public static double Distance(PointD a, PointD b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        public override string ToString() => $"({X:0.#}, {Y:0.#})";
    }

    public struct RectD
    {
        public double Left, Top, Right, Bottom;
        public RectD(double l, double t, double r, double b) { Left = l; Top = t; Right = r; Bottom = b; }
        public bool IsEmpty => Right <= Left || Bottom <= Top;
        /// <summary>
        /// Right and Bottom are exclusive; on a 0,0–1920,1080 desktop, (2000, -5) becomes (1919,
        /// 0).
        /// </summary>
        public PointD Clamp(PointD p) => new PointD(Math.Max(Left, Math.Min(Right - 1, p.X)), Math.Max(Top, Math.Min(Bottom - 1, p.Y)));
    }

    /// <summary>
    /// Math for the movement patterns.
    /// </summary>
    public static class Patterns
    {
        /// <summary>Distance from the start position, or null for "Full" (to any point on the screen).</summary>
        public static double? Distance(MoveRange r) => r switch
        {
            MoveRange.Small => 4,
            MoveRange.Medium => 60,
            _ => null,
        };

        public static List<PointD> Path(PointD s, MovePattern pattern, MoveRange range, bool natural, RectD desktop, Random rng)
        {
            // Full has no fixed distance, so the shaped patterns use 300 px.
            double d = Distance(range) ?? 300;
            // Jitter is up to ±0.35 × min(d, 6): ±1.4 px at the Small range, ±2.1 px otherwise.
            double Jitter() => natural ? (rng.NextDouble() * 0.7 - 0.35) * Math.Min(d, 6) : 0;
            var p = new List<PointD>();

            switch (pattern)
            {
                case MovePattern.Nudge:
                    // small nudge out and back
                    double n = Math.Max(1, d / 2);
                    p.Add(new PointD(s.X + n + Jitter(), s.Y + Jitter()));
                    p.Add(s);
                    break;

                case MovePattern.Circle:
                    // The circle's center is cr above the start; angle 0 is the start itself, so
                    // the 16th point closes the loop there. Medium gives a radius of 30.
                    double cr = Math.Max(2, d / 2);
                    for (int i = 1; i <= 16; i++)
                    {
                        double a = i / 16.0 * 2 * Math.PI;
                        p.Add(new PointD(
                            s.X + cr * Math.Sin(a) + Jitter(),
                            s.Y - cr + cr * Math.Cos(a) + Jitter()));
                    }
                    break;

                case MovePattern.Zigzag:
                    // Medium gives amp 20: x steps 10 px right per point while y alternates 20 px
                    // down and back, ending at the start.
                    double amp = Math.Max(2, d / 3);
                    for (int i = 1; i <= 6; i++)
                        p.Add(new PointD(s.X + i * amp / 2 + Jitter(), s.Y + (i % 2 == 0 ? 0 : amp) + Jitter()));
                    p.Add(s);
                    break;

                default: // Random: a curved path from start to a point within range
                    PointD target;
                    if (range == MoveRange.Full && !desktop.IsEmpty)
                    {
                        target = new PointD(
                            desktop.Left + rng.NextDouble() * (desktop.Right - desktop.Left - 1),
                            desktop.Top + rng.NextDouble() * (desktop.Bottom - desktop.Top - 1));
                    }
                    else
                    {
                        double a = rng.NextDouble() * 2 * Math.PI;
                        target = new PointD(s.X + Math.Cos(a) * d, s.Y + Math.Sin(a) * d);
                    }
                    // The bend is perpendicular to the straight line and 20% of its length;
                    // sin(tπ) is zero at both ends, so the curve starts and ends on the line and
                    // stops at the target without coming back.
                    var bend = new PointD((s.Y - target.Y) * 0.2, (target.X - s.X) * 0.2);
                    // One step per 12 px, kept between 8 and 40; Medium's 60 px gives 5, raised to
                    // 8.
                    int steps = Math.Max(8, Math.Min(40, (int)(PointD.Distance(s, target) / 12)));
                    for (int i = 1; i <= steps; i++)
                    {
                        double t = i / (double)steps;
                        // Smoothstep easing makes the steps short near both ends and longer in the
                        // middle.
                        double eased = t * t * (3 - 2 * t);
                        double arc = Math.Sin(t * Math.PI);
                        p.Add(new PointD(
                            s.X + (target.X - s.X) * eased + bend.X * arc + Jitter(),
                            s.Y + (target.Y - s.Y) * eased + bend.Y * arc + Jitter()));
                    }
                    break;
            }

            // Never leave the screen
            if (!desktop.IsEmpty)
                for (int i = 0; i < p.Count; i++) p[i] = desktop.Clamp(p[i]);
            return p;
        }
    }
}
