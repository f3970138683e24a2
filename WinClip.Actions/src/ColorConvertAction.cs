/*
 * Recognises a trimmed hex, rgb()/rgba() or hsl()/hsla() color, converts it to integer RGB, and
 * copies all three notations to the clipboard as three lines. IsRelevantFor and ExecuteAsync share
 * the same static patterns, but numeric range checks happen only during execution. Alpha values
 * are matched but dropped.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WinClip.Actions;

/// <summary>
/// Converts between CSS color formats: hex, rgb(), hsl().
/// Detects input format, converts to all three, copies all results to clipboard.
/// </summary>
public class ColorConvertAction : IAction, IContextualAction
{
    /// <summary>
    /// The '#' is optional, so bare '123' is read as #112233.
    /// </summary>
    private static readonly Regex HexPattern = new(@"^\s*#?([0-9a-fA-F]{3}|[0-9a-fA-F]{6})\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Each \d{1,3} group admits up to 999, so the 0–255 check lives in ExecuteAsync.
    /// </summary>
    private static readonly Regex RgbPattern = new(@"^\s*rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(?:,\s*[\d.]+\s*)?\)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Percent signs are optional: 'hsl(120, 50, 50)' and 'hsl(120, 50%, 50%)' parse alike.
    /// </summary>
    private static readonly Regex HslPattern = new(@"^\s*hsla?\(\s*(\d{1,3})\s*,\s*(\d{1,3})%?\s*,\s*(\d{1,3})%?\s*(?:,\s*[\d.]+\s*)?\)\s*$", RegexOptions.Compiled);

    public string Name => "Color Convert";
    public string Description => "Convert between hex, rgb(), and hsl() color formats";
    public string IconName => "Palette";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;
        var t = selectedText.Trim();
        return HexPattern.IsMatch(t) || RgbPattern.IsMatch(t) || HslPattern.IsMatch(t);
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected"));
            }

            var text = selectedText.Trim();

            // Detect input format and parse to R, G, B
            int r, g, b;

            var hexMatch = HexPattern.Match(text);
            if (hexMatch.Success)
            {
                var hex = hexMatch.Groups[1].Value;
                if (hex.Length == 3)
                {
                    // Expand shorthand: #abc → aabbcc
                    hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
                }
                // 'ff00aa' splits into 'ff', '00' and 'aa', giving r=255, g=0, b=170.
                r = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                g = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                b = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
            }
            else if (RgbPattern.Match(text) is { Success: true } rgbMatch)
            {
                r = int.Parse(rgbMatch.Groups[1].Value);
                g = int.Parse(rgbMatch.Groups[2].Value);
                b = int.Parse(rgbMatch.Groups[3].Value);

                if (r > 255 || g > 255 || b > 255)
                {
                    return Task.FromResult(ActionResult.FailureResult("RGB values must be 0-255"));
                }
            }
            else if (HslPattern.Match(text) is { Success: true } hslMatch)
            {
                var h = int.Parse(hslMatch.Groups[1].Value);
                var s = int.Parse(hslMatch.Groups[2].Value);
                var l = int.Parse(hslMatch.Groups[3].Value);

                if (h > 360 || s > 100 || l > 100)
                {
                    return Task.FromResult(ActionResult.FailureResult("HSL values out of range (H:0-360, S:0-100, L:0-100)"));
                }

                (r, g, b) = HslToRgb(h, s, l);
            }
            else
            {
                return Task.FromResult(ActionResult.FailureResult("Not a recognized color format"));
            }

            // Generate all three formats
            var hexStr = $"#{r:X2}{g:X2}{b:X2}".ToLowerInvariant();
            var rgbStr = $"rgb({r}, {g}, {b})";
            // HSL is recomputed from RGB even when the input was HSL, so the values shown are the
            // rounded round trip.
            var (h2, s2, l2) = RgbToHsl(r, g, b);
            var hslStr = $"hsl({h2}, {s2}%, {l2}%)";

            var result = $"{hexStr}\n{rgbStr}\n{hslStr}";
            ClipboardService.Set(result);

            return Task.FromResult(ActionResult.SuccessResult($"{hexStr} / {rgbStr} / {hslStr}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to convert color", ex));
        }
    }

    /// <summary>
    /// Channels are scaled to 0–1. Lightness is the midpoint of max and min, saturation depends on
    /// which side of 0.5 it falls, and hue depends on which channel is largest. For example,
    /// rgb(255, 0, 0) gives hsl(0, 100%, 50%).
    /// </summary>
    private static (int h, int s, int l) RgbToHsl(int r, int g, int b)
    {
        double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
        double max = Math.Max(rd, Math.Max(gd, bd));
        double min = Math.Min(rd, Math.Min(gd, bd));
        double delta = max - min;

        double l = (max + min) / 2.0;
        double h = 0, s = 0;

        // Equal channels mean grey with no hue or saturation, and skipping this branch avoids
        // dividing by a zero delta.
        if (delta != 0)
        {
            s = l > 0.5 ? delta / (2.0 - max - min) : delta / (max + min);

            // With red largest, (g−b)/delta lies in −1..1; adding 6 when it is negative keeps the
            // hue in 0..6 before dividing by 6.
            if (max == rd)
                h = ((gd - bd) / delta + (gd < bd ? 6 : 0));
            else if (max == gd)
                h = ((bd - rd) / delta + 2);
            else
                h = ((rd - gd) / delta + 4);

            h /= 6.0;
        }

        return ((int)Math.Round(h * 360), (int)Math.Round(s * 100), (int)Math.Round(l * 100));
    }

    private static (int r, int g, int b) HslToRgb(int h, int s, int l)
    {
        double hd = h / 360.0, sd = s / 100.0, ld = l / 100.0;

        // Zero saturation is grey: each channel is lightness scaled to 255, so l=50 gives 127.5,
        // which rounds to 128.
        if (sd == 0)
        {
            int v = (int)Math.Round(ld * 255);
            return (v, v, v);
        }

        // q and p are the upper and lower channel levels, and each channel samples the hue a third
        // of a turn apart. For example, hsl(0, 100, 50) gives q=1 and p=0, so (255, 0, 0).
        double q = ld < 0.5 ? ld * (1 + sd) : ld + sd - ld * sd;
        double p = 2 * ld - q;

        return (
            (int)Math.Round(HueToRgb(p, q, hd + 1.0 / 3.0) * 255),
            (int)Math.Round(HueToRgb(p, q, hd) * 255),
            (int)Math.Round(HueToRgb(p, q, hd - 1.0 / 3.0) * 255)
        );
    }

    /// <summary>
    /// t is wrapped into 0..1. The ramp then rises from p to q over the first sixth, holds q until
    /// one half, falls back to p by two thirds, and stays at p after that.
    /// </summary>
    private static double HueToRgb(double p, double q, double t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        if (t < 1.0 / 6) return p + (q - p) * 6 * t;
        if (t < 1.0 / 2) return q;
        if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
        return p;
    }
}
