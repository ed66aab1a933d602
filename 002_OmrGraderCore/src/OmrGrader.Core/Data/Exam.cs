using System.Text.Json.Serialization;
using OmrGrader.Core.Grading;

namespace OmrGrader.Core.Data;

/// <summary>
/// One exam the teacher is grading: its template, its scanned sheets, its keys and
/// its corrections, all in one folder. Single JSON file, versioned.
/// </summary>
public sealed class Exam
{
    /// <summary>
    /// A file without this field keeps the initializer, so it reads as version 1.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string Name { get; set; } = "";
    public string TemplateName { get; set; } = "";
    /// <summary>
    /// Local time at construction; when the exam is loaded, a stored value replaces it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public GradingScheme Scheme { get; set; } = new();
    public List<ExamSheet> Sheets { get; set; } = [];
    /// <summary>
    /// File name relative to the exam folder; ExamSession combines it with Folder.
    /// </summary>
    public string? RosterFile { get; set; }

    /// <summary>The stable id of this exam, when its template carries one.</summary>
    public string? Uid { get; set; }

    /// <summary>The name an upload of this exam is counted under.</summary>
    public string? CountKey { get; set; }

    /// <summary>
    /// Anything in the exam file this version of the app does not know about, kept so that
    /// saving the exam does not quietly drop it.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
