/*
 * Stores a colour as four float channels and builds one from text, in hex or comma-separated
 * decimal form, scaling each channel to 0-1 by dividing by 255; any FormatException or
 * OverflowException returns the caller's fallback instead.
 */
using System;
using System.Globalization;

namespace FarFutureWeaponry.Core
{
    // A colour as four channels. Parsed tolerantly: bad values take the
    // fallback rather than failing.
    public struct Rgba
    {
        public float R, G, B, A;

        public Rgba(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        // "#RRGGBB" or "#RRGGBBAA" (byte channels) or "r,g,b[,a]" (0-255).
        public static Rgba Parse(string text, Rgba fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            text = text.Trim();
            try
            {
                if (text.StartsWith("#"))
                {
                    string h = text.Substring(1);
                    if (h.Length != 6 && h.Length != 8) return fallback;
                    // Each channel is two hex digits, so "#FF8000" gives G = 0x80 / 255 ≈ 0.502.
                    float C(int i) { return int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f; }
                    return new Rgba(C(0), C(2), C(4), h.Length == 8 ? C(6) : 1f);
                }
                var p = text.Split(',');
                // Fewer than three or more than four parts take the fallback; without a fourth
                // part alpha is 1.
                if (p.Length < 3 || p.Length > 4) return fallback;
                float V(int i)
                {
                    // Values are clamped to 0-255 before scaling, so "300,-5,128" gives R 1, G 0,
                    // B ≈ 0.502.
                    return Math.Max(0f, Math.Min(255f,
                        float.Parse(p[i].Trim(), CultureInfo.InvariantCulture))) / 255f;
                }
                return new Rgba(V(0), V(1), V(2), p.Length == 4 ? V(3) : 1f);
            }
            catch (FormatException) { return fallback; }
            catch (OverflowException) { return fallback; }
        }
    }
}
