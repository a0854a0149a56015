/*
 * Builds EAN-13, EAN-8 and UPC-A module arrays from digit strings. Complete first validates the
 * digits, or appends a computed check digit when one is missing. The create methods then lay guard
 * patterns and 7-module digit patterns into a bool list and record every guard module index in a
 * set. Left digits use the L table, or for EAN-13 the G pattern chosen by the first digit's parity
 * string; right digits use R, the complement of L. UPC-A reuses the modules of the EAN-13 built
 * from the code with a leading zero, and changes only the guard set and the digit groups.
 */
namespace CydeVan.Barcodes;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The EAN-13 / EAN-8 / UPC-A product codes.
/// </summary>
public sealed class Ean : LinearBarcode
{
    /// <summary>The binary pattern of each digit, starting with a space.</summary>
    private static readonly string[] L =
    [
        "0001101", "0011001", "0010011", "0111101", "0100011",
        "0110001", "0101111", "0111011", "0110111", "0001011",
    ];

    /// <summary>The left side encoding of the EAN-13 first digit.</summary>
    private static readonly string[] Parity =
    [
        "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
        "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL",
    ];

    /// <summary>
    /// The text is passed twice, as the encoded text and as the human-readable text; each group
    /// holds its digits plus a start-inclusive, end-exclusive module range.
    /// </summary>
    private Ean(
        string text,
        bool[] modules,
        int quietZone,
        List<(string, int, int)> groups,
        HashSet<int> guards)
        : base(text, modules, quietZone, text, groups, guards)
    {
    }

    /// <summary>Creates an EAN-13, with 12 or all 13 digits.</summary>
    public static Ean CreateEan13(string digits)
    {
        string code = Complete(digits, 13);

        List<bool> modules = [];
        HashSet<int> guards = [];
        Guard(modules, guards, "101");
        // The first digit draws no bars of its own; it only picks which of the six left digits use
        // L or G patterns. A code starting with '4' gives "LGLLGG".
        string parity = Parity[code[0] - '0'];
        for (int d = 1; d <= 6; d++)
        {
            Append(modules, parity[d - 1] == 'L' ? L[code[d] - '0'] : G(code[d] - '0'));
        }

        Guard(modules, guards, "01010");
        for (int d = 7; d <= 12; d++)
        {
            Append(modules, R(code[d] - '0'));
        }

        Guard(modules, guards, "101");

        // Module layout: start guard 0-2, left digits 3-44, centre guard 45-49, right digits
        // 50-91, end guard 92-94. The first digit's range -8..-1 lies left of the symbol, in the
        // 11-module quiet zone.
        var groups = new List<(string, int, int)>
        {
            (code[..1], -8, -1),
            (code.Substring(1, 6), 3, 45),
            (code[7..], 50, 92),
        };
        return new Ean(code, [.. modules], 11, groups, guards);
    }

    /// <summary>Creates an EAN-8, with 7 or all 8 digits.</summary>
    public static Ean CreateEan8(string digits)
    {
        string code = Complete(digits, 8);

        List<bool> modules = [];
        HashSet<int> guards = [];
        Guard(modules, guards, "101");
        for (int d = 0; d < 4; d++)
        {
            Append(modules, L[code[d] - '0']);
        }

        Guard(modules, guards, "01010");
        for (int d = 4; d < 8; d++)
        {
            Append(modules, R(code[d] - '0'));
        }

        Guard(modules, guards, "101");

        // Module layout: left digits 3-30, centre guard 31-35, right digits 36-63, end guard
        // 64-66.
        var groups = new List<(string, int, int)>
        {
            (code[..4], 3, 31),
            (code[4..], 36, 64),
        };
        return new Ean(code, [.. modules], 7, groups, guards);
    }

    /// <summary>Creates a UPC-A, with 11 or all 12 digits.</summary>
    public static Ean CreateUpcA(string digits)
    {
        string code = Complete(digits, 12);
        // A leading zero selects parity "LLLLLL" and adds nothing to the weighted sum, so the
        // UPC-A check digit also satisfies the EAN-13 check.
        Ean ean = CreateEan13("0" + code);
        HashSet<int> guards = [];
        // The guard set also covers modules 3-9 and 85-91, the first and last digits, so those
        // digits are flagged like the guard bars.
        for (int m = 0; m < 10; m++)
        {
            guards.Add(m);
        }

        for (int m = 45; m < 50; m++)
        {
            guards.Add(m);
        }

        for (int m = 85; m < 95; m++)
        {
            guards.Add(m);
        }

        // The last digit's range 96..103 lies right of the 95-module symbol, in the quiet zone.
        var groups = new List<(string, int, int)>
        {
            (code[..1], -8, -1),
            (code.Substring(1, 5), 10, 45),
            (code.Substring(6, 5), 50, 85),
            (code[11..], 96, 103),
        };
        return new Ean(code, ean.Modules.ToArray(), 11, groups, guards);
    }

    /// <summary>Calculates the (EAN-13 style) check digit for the digits.</summary>
    public static int CheckDigit(string digitsWithoutCheck)
    {
        // Weights alternate 3, 1, 3, … starting from the rightmost digit. For "590123412345" the
        // sum is 83, and (10 - 3) % 10 gives 7; the outer % 10 turns a sum ending in 0 into 0.
        int sum = 0;
        for (int i = 0; i < digitsWithoutCheck.Length; i++)
        {
            int digit = digitsWithoutCheck[digitsWithoutCheck.Length - 1 - i] - '0';
            sum += i % 2 == 0 ? digit * 3 : digit;
        }

        return (10 - (sum % 10)) % 10;
    }

    private static string Complete(string digits, int length)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // An empty string passes this check and then fails the length check below.
        if (!digits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("Only digits are allowed.", nameof(digits));
        }

        if (digits.Length == length - 1)
        {
            return digits + CheckDigit(digits).ToString();
        }

        if (digits.Length != length)
        {
            throw new ArgumentException(
                $"Expected {length - 1} or {length} digits.", nameof(digits));
        }

        // With full length, the last digit must equal the check digit of the others.
        if (CheckDigit(digits[..^1]) != digits[^1] - '0')
        {
            throw new ArgumentException("Invalid check digit.", nameof(digits));
        }

        return digits;
    }

    /// <summary>The right side encoding of the digit.</summary>
    private static string R(int d) =>
        new(L[d].Select(c => c == '0' ? '1' : '0').ToArray());

    /// <summary>
    /// The even parity left side encoding of the digit, that is the right side
    /// encoding reversed.
    /// </summary>
    private static string G(int d) => new(R(d).Reverse().ToArray());

    private static void Append(List<bool> modules, string pattern) =>
        modules.AddRange(pattern.Select(c => c == '1'));

    /// <summary>
    /// Indices are recorded before appending, because modules.Count is where the pattern starts.
    /// </summary>
    private static void Guard(List<bool> modules, HashSet<int> guards, string pattern)
    {
        for (int i = 0; i < pattern.Length; i++)
        {
            guards.Add(modules.Count + i);
        }

        Append(modules, pattern);
    }
}
