using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace OmrGrader.Core.Templates;

/// <summary>
/// What goes into a template file has to stay stable and reviewable:
/// - indented, with properties in declaration order, so a diff shows exactly which box moved;
/// - Unicode written raw, not as \u escapes - a template may carry Arabic captions.
/// </summary>
public static class TemplateStore
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static void Save(OmrTemplate template, string path)
    {
        // Resolving the full path first means a bare file name yields the current directory rather
        // than null from GetDirectoryName.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(template, JsonOptions));
    }

    public static OmrTemplate Load(string path)
    {
        // A file holding only JSON null deserializes to null and is rejected here.
        var template = JsonSerializer.Deserialize<OmrTemplate>(File.ReadAllText(path), JsonOptions)
            ?? throw new TemplateBuildException("ملف القالب فارغ: " + path);
        // Files with FormatVersion 1 or lower load, and higher ones are refused.
        if (template.FormatVersion > 1)
            throw new TemplateBuildException("ملف القالب من إصدار أحدث من البرنامج.");
        return template;
    }

    public static string Serialize(OmrTemplate template) =>
        JsonSerializer.Serialize(template, JsonOptions);
}
