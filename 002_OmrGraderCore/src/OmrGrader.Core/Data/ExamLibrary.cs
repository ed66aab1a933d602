using System.Text.Json;
using OmrGrader.Core.Licensing;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Data;

/// <summary>Exams live in their own folder — they do not touch the templates.</summary>
public sealed partial class ExamLibrary(AppPaths paths)
{
    /// <summary>
    /// Load looks for this exact name only, so a folder holding the file under any other name is
    /// skipped by List.
    /// </summary>
    public const string ExamFileName = "الاختبار.json";

    /// <summary>Every exam, newest first. A folder whose file is missing or
    /// unreadable is skipped.</summary>
    public IReadOnlyList<(string Folder, Exam Exam)> List()
    {
        paths.EnsureCreated();
        var found = new List<(string Folder, Exam Exam)>();
        foreach (var folder in Directory.GetDirectories(paths.Exams))
        {
            try
            {
                // One damaged exam must not hide the others, so a bad file is
                // skipped rather than allowed to end the whole listing.
                var exam = Load(folder);
                if (exam is not null) found.Add((folder, exam));
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
        }
        // Sorting happens after every file is read, so the order rests only on each file's
        // CreatedAt. OrderByDescending is stable, so exams with equal times keep the order the
        // folders came in.
        return found.OrderByDescending(e => e.Exam.CreatedAt).ToList();
    }

    /// <summary>Creates the folder and its empty sheets folder, returns the path.</summary>
    public string Create(Exam exam)
    {
        paths.EnsureCreated();
        var folder = TemplateLibrary.UniqueFolder(paths.Exams, AppPaths.SafeName(exam.Name));
        // Directory.CreateDirectory makes every missing parent as well, so this one call creates
        // both the exam folder and its sheets folder.
        Directory.CreateDirectory(SheetsFolder(folder));
        // Use the unique name on disk, or the picker shows one while the app
        // points at another after a collision.
        exam.Name = Path.GetFileName(folder);
        // Every sheet needs a distinct id before the exam is saved.
        SheetCounting.EnsureIds(exam);
        Save(folder, exam);
        return folder;
    }

    /// <summary>
    /// Returns null only when the exam file is absent. Malformed JSON throws JsonException, which
    /// List catches.
    /// </summary>
    public static Exam? Load(string folder)
    {
        var file = Path.Combine(folder, ExamFileName);
        return File.Exists(file)
            ? JsonSerializer.Deserialize<Exam>(File.ReadAllText(file), TemplateStore.JsonOptions)
            : null;
    }

    /// <summary>Writes the exam file into its folder.</summary>
    public static void Save(string folder, Exam exam) =>
        File.WriteAllText(Path.Combine(folder, ExamFileName), JsonSerializer.Serialize(exam, TemplateStore.JsonOptions));

    public static string SheetsFolder(string examFolder) => Path.Combine(examFolder, "الأوراق");
}
