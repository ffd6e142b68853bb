/*
 * Turns a counter value into label text in the style a NumberFormat selects: Roman numerals,
 * repeated letters, a zero-padded number, a numeral with an English ordinal suffix, or English
 * words. Format only dispatches to these helpers. Each helper falls back to the bare numeral for
 * zero and negative values, and Words also falls back above 999. The word tables are static arrays
 * that the helpers only read.
 */
using System;
using System.Text;
using TorsaLio.Model;

namespace TorsaLio.Layout;

public static class PageNumbers
{
    /// <summary>
    /// Indexed 0 to 19. Entry 0 is empty so that a value like 300 or 40 appends no trailing units
    /// word.
    /// </summary>
    private static readonly string[] Ones =
    {
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve",
        "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    };

    /// <summary>
    /// Entries 0 and 1 are empty because Words takes every value under 20 from Ones or OrdOnes.
    /// </summary>
    private static readonly string[] Tens =
        { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    private static readonly string[] OrdOnes =
    {
        "", "First", "Second", "Third", "Fourth", "Fifth", "Sixth", "Seventh", "Eighth", "Ninth", "Tenth",
        "Eleventh", "Twelfth", "Thirteenth", "Fourteenth", "Fifteenth", "Sixteenth", "Seventeenth", "Eighteenth",
        "Nineteenth",
    };

    private static readonly string[] OrdTens =
        { "", "", "Twentieth", "Thirtieth", "Fortieth", "Fiftieth", "Sixtieth", "Seventieth", "Eightieth", "Ninetieth" };

    /// <summary>
    /// Decimal and any unlisted format print the plain numeral. DecimalZero pads to at least two
    /// digits, so 7 gives "07" and 123 gives "123".
    /// </summary>
    public static string Format(int n, NumberFormat format) => format switch
    {
        NumberFormat.LowerRoman => Roman(n).ToLowerInvariant(),
        NumberFormat.UpperRoman => Roman(n),
        NumberFormat.LowerLetter => Letter(n).ToLowerInvariant(),
        NumberFormat.UpperLetter => Letter(n),
        NumberFormat.None => "",
        NumberFormat.DecimalZero => n.ToString("00"),
        NumberFormat.Ordinal => Ordinal(n),
        NumberFormat.CardinalText => Words(n, false),
        NumberFormat.OrdinalText => Words(n, true),
        _ => n.ToString(),
    };

    public static string Ordinal(int n)
    {
        if (n <= 0) return n.ToString();
        // The tens check runs first, so 11, 12, 13, 111 and 112 all take "th". For 112, tens is
        // 12, giving "112th". For 22, ones is 2, giving "22nd".
        int tens = n % 100, ones = n % 10;
        string suffix = tens is 11 or 12 or 13
            ? "th"
            : ones switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
        return n + suffix;
    }

    /// <summary>
    /// English words for 1 through 999; outside that range the numeral (ordinals in the
    /// "1000th" form, zero and negatives bare).
    /// </summary>
    public static string Words(int n, bool ordinal)
    {
        if (n <= 0 || n > 999) return ordinal ? Ordinal(n) : n.ToString();
        var s = new StringBuilder();
        int v = n;
        if (v >= 100)
        {
            s.Append(Ones[v / 100]).Append(" Hundred");
            v %= 100;
            // An exact hundred ends here. For example, 300 as an ordinal becomes "Three" + "
            // Hundred" + "th" = "Three Hundredth".
            if (v == 0) return s.Append(ordinal ? "th" : "").ToString();
            s.Append(' ');
        }

        // 40 as an ordinal gives "Fortieth". 47 gives "Forty-Seven", or "Forty-Seventh" as an
        // ordinal, because only the units part takes the ordinal form.
        if (v < 20) s.Append(ordinal ? OrdOnes[v] : Ones[v]);
        else if (v % 10 == 0) s.Append(ordinal ? OrdTens[v / 10] : Tens[v / 10]);
        else s.Append(Tens[v / 10]).Append('-').Append(ordinal ? OrdOnes[v % 10] : Ones[v % 10]);
        return s.ToString();
    }

    public static string Roman(int n)
    {
        if (n <= 0)
        {
            return n.ToString();
        }

        (int Value, string Glyph)[] table =
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"),
            (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        };
        var sb = new StringBuilder();
        // Greedy subtraction walks the table from largest to smallest. 1994 becomes M, CM, XC, IV,
        // giving "MCMXCIV". There is no upper limit, so 4000 gives "MMMM".
        foreach ((int value, string glyph) in table)
        {
            for (; n >= value; n -= value)
            {
                sb.Append(glyph);
            }
        }

        return sb.ToString();
    }

    public static string Letter(int n)
    {
        if (n <= 0)
        {
            return n.ToString();
        }

        // The letter cycles every 26 and repeats one more time per cycle. 1 gives "A", 26 gives
        // "Z", 27 gives "AA", and 53 gives "AAA".
        int repeats = (n - 1) / 26 + 1;
        return new string((char)('A' + (n - 1) % 26), repeats);
    }
}
