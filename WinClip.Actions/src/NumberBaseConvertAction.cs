/*
 * Reads a hex (0x), binary (0b) or decimal number from the selection, converts it to a long and
 * copies its decimal, hex and binary forms to the clipboard as three lines. The same three
 * patterns serve IsRelevantFor and ExecuteAsync, tried in the order hex, binary, decimal.
 */
using System;
using System.Text.RegularExpressions;

namespace WinClip.Actions;

/// <summary>
/// Converts numbers between decimal, hexadecimal (0x prefix), and binary (0b prefix).
/// Auto-detects the input base from prefix or numeric format.
/// </summary>
public class NumberBaseConvertAction : IAction, IContextualAction
{
    private static readonly Regex HexPattern = new(
        @"^\s*0[xX][0-9a-fA-F]+\s*$",
        RegexOptions.Compiled);

    private static readonly Regex BinaryPattern = new(
        @"^\s*0[bB][01]+\s*$",
        RegexOptions.Compiled);

    private static readonly Regex DecimalPattern = new(
        @"^\s*-?\d+\s*$",
        RegexOptions.Compiled);

    public string Name => "Number Base Convert";
    public string Description => "Convert between decimal, hex (0x), and binary (0b)";
    public string IconName => "Calculator";
    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;

        string trimmed = selectedText.Trim();
        return HexPattern.IsMatch(trimmed) || BinaryPattern.IsMatch(trimmed) || DecimalPattern.IsMatch(trimmed);
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            string trimmed = selectedText.Trim();

            long value;
            string detected;

            if (HexPattern.IsMatch(trimmed))
            {
                // Substring(2) skips the prefix. Sixteen hex digits with the top bit set read as a
                // negative two's-complement value, so 0xFFFFFFFFFFFFFFFF gives -1; more digits
                // throw OverflowException, which is caught below.
                value = Convert.ToInt64(trimmed.Substring(2), 16);
                detected = "hex";
            }
            else if (BinaryPattern.IsMatch(trimmed))
            {
                value = Convert.ToInt64(trimmed.Substring(2), 2);
                detected = "binary";
            }
            else if (DecimalPattern.IsMatch(trimmed))
            {
                // TryParse returns false on overflow, so a decimal outside the long range fails
                // here rather than through the catch.
                if (!long.TryParse(trimmed, out value))
                    return Task.FromResult(ActionResult.FailureResult("Number too large to convert"));
                detected = "decimal";
            }
            else
            {
                return Task.FromResult(ActionResult.FailureResult("Not a recognized number format"));
            }

            string dec = value.ToString();
            // Negative values print in two's complement: -1 becomes 0xFFFFFFFFFFFFFFFF and 0b
            // followed by 64 ones.
            string hex = "0x" + value.ToString("X");
            string bin = "0b" + Convert.ToString(value, 2);

            string output = $"Dec: {dec}\nHex: {hex}\nBin: {bin}";

            ClipboardService.Set(output);
            return Task.FromResult(ActionResult.SuccessResult(
                $"Converted from {detected} — all bases copied"));
        }
        catch (OverflowException)
        {
            return Task.FromResult(
                ActionResult.FailureResult("Number is too large to convert"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(
                ActionResult.FailureResult("Failed to convert number base", ex));
        }
    }
}
