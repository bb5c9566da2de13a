/*
 * Obscures text as three-digit decimal slots and recovers it: both directions reverse the string,
 * and each character becomes its code plus 500 with digits reversed.
 */
using System;
using System.Text;

namespace MivoNor.Client.Protocol;

public static class Codec
{
    public static string Encrypt(string value)
    {
        string reversed = Reverse(value);
        var sb = new StringBuilder(reversed.Length * 3);
        foreach (char c in reversed)
        {
            int code = c + 500;                       // shift
            // For 'n' (110), 610 becomes "016"; for 'A' (65), 565 stays "565".
            string s = Reverse(code.ToString());      // reversed decimal
            sb.Append(s.PadLeft(3, '0')[^3..]);       // 3-char zero-padded slot
        }
        return sb.ToString();
    }

    public static string Decrypt(string cipher)
    {
        var sb = new StringBuilder();
        // Reads whole three-character slots only, so a trailing partial slot is dropped, and slots
        // that fail to parse are skipped.
        for (int i = 0; i + 2 < cipher.Length; i += 3)
        {
            if (int.TryParse(Reverse(cipher.Substring(i, 3)), out int code))
                sb.Append((char)(code - 500));
        }
        return Reverse(sb.ToString());
    }

    private static string Reverse(string s)
    {
        char[] a = s.ToCharArray();
        Array.Reverse(a);
        return new string(a);
    }
}
