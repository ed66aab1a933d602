using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Data;

/// <summary>A template saved on disk: the folder it lives in plus what is in the folder.</summary>
public sealed record StoredTemplate(string Folder, OmrTemplate Template)
{
    public string Name => Template.Name;
    public string PdfPath => Path.Combine(Folder, "الورقة.pdf");
    public string JsonPath => Path.Combine(Folder, "القالب.json");
}

/// <summary>
/// The teacher's saved templates. Adding one copies the PDF next to its saved description
/// so the app never depends on where the original file happened to be. Templates are
/// folders, not loose files, which is why this never lists <c>القالب.json</c> directly.
/// </summary>
public sealed class TemplateLibrary
{
    private readonly AppPaths _paths;

    public TemplateLibrary(AppPaths paths) => _paths = paths;

    public IReadOnlyList<StoredTemplate> List()
    {
        _paths.EnsureCreated();
        var found = new List<StoredTemplate>();
        foreach (var dir in Directory.GetDirectories(_paths.Templates))
        {
            // This file name must match StoredTemplate.JsonPath, or saved templates would never be
            // listed.
            var json = Path.Combine(dir, "القالب.json");
            if (!File.Exists(json)) continue;
            // A folder whose description cannot be parsed or read is skipped, so one damaged
            // template does not hide the rest of the library.
            try { found.Add(new StoredTemplate(dir, TemplateStore.Load(json))); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or TemplateBuildException or IOException) { }
        }
        // Names come from folder names, which UniqueFolder keeps distinct, so Find can match on
        // the name alone.
        return found.OrderBy(t => t.Name).ToList();
    }

    /// <summary>Reads a question paper and saves it as a template under its own name.</summary>
    public (StoredTemplate Template, IReadOnlyList<string> Warnings) Import(string pdfPath, string? name = null)
    {
        _paths.EnsureCreated();
        var result = PdfTemplateBuilder.Build(pdfPath, name);
        return Save(result, pdfPath);
    }

    /// <summary>
    /// Reads a template exported by the portal and saves it together with the teacher's own
    /// copy of the paper, which must be the paper the template's positions were measured on.
    /// </summary>
    public (StoredTemplate Template, IReadOnlyList<string> Warnings) ImportPortal(string jsonPath, string pdfPath)
    {
        _paths.EnsureCreated();
        return Save(PortalTemplateImporter.Import(jsonPath, pdfPath), pdfPath);
    }

    private (StoredTemplate Template, IReadOnlyList<string> Warnings) Save(TemplateBuildResult result, string pdfPath)
    {
        var folder = UniqueFolder(_paths.Templates, AppPaths.SafeName(result.Template.Name));
        Directory.CreateDirectory(folder);
        // The name must be the name of THIS folder: if another template already had the name
        // of this paper, the importer cannot know the folder in advance and would name the
        // template one thing while the folder and the saved file said another.
        var template = new StoredTemplate(folder, result.Template with { Name = Path.GetFileName(folder) });
        File.Copy(pdfPath, template.PdfPath, overwrite: true);
        TemplateStore.Save(template.Template, template.JsonPath);
        return (template, result.Warnings);
    }

    /// <summary>Finds a template by name. Names are unique within the library.</summary>
    public StoredTemplate? Find(string name) => List().FirstOrDefault(t => t.Name == name);

    /// <summary>
    /// This removes the copied PDF together with the description, since both live only in this
    /// folder.
    /// </summary>
    public void Delete(StoredTemplate t) => Directory.Delete(t.Folder, recursive: true);

    internal static string UniqueFolder(string parent, string name)
    {
        var candidate = Path.Combine(parent, name);
        var n = 2;
        while (Directory.Exists(candidate))
        {
            // The bare name counts as the first copy, so numbering starts at 2: with "Maths" and
            // "Maths (2)" taken, this returns "Maths (3)".
            candidate = Path.Combine(parent, $"{name} ({n})");
            n++;
        }
        return candidate;
    }
}
