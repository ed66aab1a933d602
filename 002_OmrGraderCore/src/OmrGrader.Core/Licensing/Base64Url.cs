/*
 * Converts between bytes and URL-safe Base64 without padding. Decode maps the characters back,
 * then restores the padding that Encode trimmed.
 */
namespace OmrGrader.Core.Licensing;

using System;

public static class Base64Url
{

    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // The padding comes from the length mod 4. For example, a 6-character string needs "==". A
        // remainder of 1 cannot come from any byte count, so it is rejected.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException("base64url غير صالح");
        }
        return Convert.FromBase64String(s);
    }
}
