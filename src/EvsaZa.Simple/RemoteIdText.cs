namespace EvsaZa.Simple.App;

/// <summary>Text helpers for Remote ID / password input (cleanup + display).</summary>
internal static class RemoteIdText
{
    /// <summary>Keep only decimal digits.</summary>
    public static string DigitsOnly(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
            if (char.IsDigit(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>Groups digits in threes with dashes: 123456789 → 123-456-789.</summary>
    public static string Format(string? text)
    {
        var digits = DigitsOnly(text);
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        // Capacity is an upper bound: 9 digits need 2 dashes (11 chars), reserving 12.
        var sb = new System.Text.StringBuilder(digits.Length + (digits.Length / 3));
        for (var i = 0; i < digits.Length; i++)
        {
            // The last group may be short: 1234567 becomes 123-456-7.
            if (i > 0 && i % 3 == 0)
            {
                sb.Append('-');
            }

            sb.Append(digits[i]);
        }

        return sb.ToString();
    }
}
