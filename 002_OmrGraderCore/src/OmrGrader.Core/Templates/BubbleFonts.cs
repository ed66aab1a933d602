using System.Globalization;

namespace OmrGrader.Core.Templates;

/// <summary>
/// قواعد الخطوط في ورقة PDF مصممة بخط فقاعات، كما يستعملها <see cref="PdfTemplateBuilder"/>:
/// <list type="bullet">
/// <item>اسم الخط الأساسي هو اسمه بعد حذف بادئة التضمين الجزئي (ستة أحرف كبيرة ثم «+»، مثل ABCDEF+).</item>
/// <item>خط الفقاعات هو الخط الذي في اسمه «Bubble»، ومنه خط الكتابة اليدوية <see cref="Handwriting"/>.</item>
/// <item>خط الباركود هو الخط الذي في اسمه Barcode أو Code128 أو Code39 أو 3of9.</item>
/// <item>قيمة الفقاعة هي الرقم المطبوع فيها (أرقام لاتينية أو عربية، أو كسر مثل ½)، إلا في خط الكتابة اليدوية.</item>
/// <item>مسمّى الخيار حرف واحد (أ، ب، ص، خ، A، B…).</item>
/// </list>
/// </summary>
public static class BubbleFonts
{
    /// <summary>خط خانات الكتابة اليدوية: أرقامه دليل للكتابة، لا قيم فقاعات.</summary>
    public const string Handwriting = "BubbleHandwriting";

    private static readonly string[] BarcodeNames = ["Barcode", "Code128", "Code39", "3of9"];

    public static string BaseName(string? fontName)
    {
        var name = fontName ?? "";
        var plus = name.IndexOf('+');
        return plus == 6 && name[..6].All(char.IsAsciiLetterUpper) ? name[7..] : name;
    }

    public static bool IsBubbleFont(string? fontName) =>
        BaseName(fontName).Contains("Bubble", StringComparison.OrdinalIgnoreCase);

    public static bool IsBarcodeFont(string? fontName) =>
        BarcodeNames.Any(n => BaseName(fontName).Contains(n, StringComparison.OrdinalIgnoreCase));

    public static double? NumericValue(string font, string value)
    {
        if (font == Handwriting) return null;
        if (value.Length == 1)
            return CharUnicodeInfo.GetNumericValue(value[0]) is var v and >= 0 ? v : null;
        return double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    public static bool IsLetterLabel(string value) => value.Length == 1 && char.IsLetter(value[0]);
}
