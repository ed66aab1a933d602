using ClosedXML.Excel;
using ExcelDataReader;
using System.Text;

namespace OmrGrader.Core.Data;

/// <summary>One row of the school's export.</summary>
public sealed record Student(
    string Id,
    string Name,
    string Seat,
    string Committee,
    string Subject,
    string ClassName);

/// <summary>
/// The Ministry's student list, matched to a sheet by the number the printer
/// encoded. The exports differ between schools — different headings, different
/// order, an extra blank column — so the columns are found by what they say, not
/// where they sit, and a file with no recognisable header is refused instead of
/// guessed at.
/// </summary>
public sealed class StudentRoster
{
    public IReadOnlyList<Student> Students { get; }
    public string SourceFile { get; }

    private readonly Dictionary<string, Student> _byId;
    private readonly Dictionary<string, Student> _bySeat;

    private StudentRoster(IReadOnlyList<Student> students, string sourceFile)
    {
        Students = students;
        SourceFile = sourceFile;
        // Codes are normalised: seat numbers survive export as 11101 in one file
        // and "0011101" in another.
        _byId = students.Where(s => s.Id != "").GroupBy(s => Normalize(s.Id))
            .ToDictionary(g => g.Key, g => g.First());
        // For a duplicate code, the first row in file order wins. Later rows stay in Students, but
        // Find never returns them. Blank codes are left out of both maps.
        _bySeat = students.Where(s => s.Seat != "").GroupBy(s => Normalize(s.Seat))
            .ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>By national ID first, then by seat number. Printers encode one or
    /// the other; the exam record carries both.</summary>
    public Student? Find(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var norm = Normalize(code);
        // An ID match wins when one student's normalised ID equals another student's normalised
        // seat number.
        return _byId.GetValueOrDefault(norm) ?? _bySeat.GetValueOrDefault(norm);
    }

    /// <summary>
    /// Example: " 0011101 " becomes "11101", the same key as 11101 from another file.
    /// </summary>
    private static string Normalize(string code) => code.Trim().TrimStart('0');

    // ---- loading ---------------------------------------------------------------

    public static readonly string[] SupportedExtensions = { ".xlsx", ".xlsm", ".xls", ".csv" };

    /// <summary>Recognised by meaning. Rows above the header (titles, committee
    /// lines) are skipped, and an unrecognised leading column — the blank "م" — is
    /// simply not one of the fields.</summary>
    public static StudentRoster Load(string path)
    {
        var grid = ReadGrid(path);
        if (grid.Count == 0) throw new InvalidDataException("ملف الطلاب فارغ.");

        int headerRow = -1;
        var columns = new Dictionary<string, int>();
        // Only the first 15 rows are searched, so a header placed lower causes the file to be
        // refused.
        for (int r = 0; r < Math.Min(grid.Count, 15); r++)
        {
            var map = new Dictionary<string, int>();
            for (int c = 0; c < grid[r].Length; c++)
            {
                var field = FieldOf(grid[r][c]);
                // When two columns name the same field, the leftmost one is used.
                if (field is not null && !map.ContainsKey(field)) map[field] = c;
            }
            // A real header needs an ID column and something to print beside it.
            if (map.Count >= 2 && (map.ContainsKey("id") || map.ContainsKey("seat")))
            { headerRow = r; columns = map; break; }
        }
        if (headerRow < 0)
            throw new InvalidDataException(
                "لم أجد عناوين الأعمدة في ملف الطلاب. يلزم عمود «رقم الهوية» أو «رقم الجلوس» مع «اسم الطالب».");

        // A missing column or a short row gives "" rather than an error, so optional fields simply
        // come back empty.
        string Cell(string[] row, string field) =>
            columns.TryGetValue(field, out var i) && i < row.Length ? row[i].Trim() : "";

        var students = new List<Student>();
        foreach (var row in grid.Skip(headerRow + 1))
        {
            var s = new Student(
                Cell(row, "id"), Cell(row, "name"), Cell(row, "seat"),
                Cell(row, "committee"), Cell(row, "subject"), Cell(row, "class"));
            // Wholly blank rows appear at the end of an export and must not
            // count as students.
            if (s.Id == "" && s.Seat == "" && s.Name == "") continue;
            // A row with a name but no ID or seat is kept in Students but has no key, so Find can
            // never reach it.
            students.Add(s);
        }
        return new StudentRoster(students, path);
    }

    /// <summary>Which field a header cell names, or null.</summary>
    private static string? FieldOf(string header)
    {
        // Example: "رقم الهوية" becomes "رقمالهويه", which the id test matches.
        var h = Squash(header);
        if (h.Length == 0) return null;
        // The tests run in order, so a heading that fits two fields takes the first: "رقم جلوس
        // الطالب" is seat, not name.
        if (h.Contains("هويه") || h.Contains("سجلالمدني") || h.Contains("السجلالمدني")
            || h.Contains("اقامه") || h == "رقمالطالب" || h == "id" || h == "nationalid"
            || h == "رقمالسجل") return "id";
        if (h.Contains("جلوس") || h.StartsWith("seat")) return "seat";
        if (h.Contains("لجنه") || h.Contains("committee")) return "committee";
        if (h.Contains("ماده") || h.Contains("مقرر") || h.Contains("subject")) return "subject";
        // && binds tighter than ||, so the first test needs both words in the same heading.
        if (h.Contains("اسم") && h.Contains("طالب") || h is "الاسم" or "اسم" or "الاسمالرباعي"
            || h is "الطالب" or "name" or "studentname" or "fullname") return "name";
        if (h.Contains("فصل") || h.Contains("شعبه") || h is "الصف" or "class") return "class";
        return null;
    }

    /// <summary>The file's rows as text. Excel cells are read with their number
    /// format applied, so an ID stored as 1101234567 comes back as written on the
    /// sheet (a leading 0 lost upstream cannot be recovered — and saying so beats
    /// inventing one).</summary>
    private static List<string[]> ReadGrid(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".csv")
        {
            // Blank lines are dropped before the separator is chosen, so the first non-blank line
            // decides it.
            var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim() != "").ToList();
            if (lines.Count == 0) return new List<string[]>();
            // The separator is whichever of comma, semicolon or tab appears most often. MaxBy
            // keeps the earliest on a tie, so a line with none of them uses comma.
            var sep = new[] { ',', ';', '\t' }.MaxBy(c => lines[0].Count(ch => ch == c));
            return lines.Select(l => l.Split(sep).Select(v => v.Trim().Trim('"')).ToArray()).ToList();
        }
        if (ext == ".xls")
        {
            // Legacy .xls is read through ExcelDataReader, which needs the
            // code-page encodings registered first.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // FileShare.ReadWrite lets the file be read while Excel still has it open.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            var rows = new List<string[]>();
            while (reader.Read())
            {
                var row = new string[reader.FieldCount];
                for (int c = 0; c < reader.FieldCount; c++) row[c] = CellText(reader.GetValue(c));
                rows.Add(row);
            }
            return rows;
        }
        using var book = new XLWorkbook(path);
        // Only the first worksheet is read.
        var sheet = book.Worksheets.First();
        var used = sheet.RangeUsed();
        if (used is null) return new List<string[]>();
        // Every row spans the same used columns, so cells line up with the header and blank cells
        // come back as "".
        int c0 = used.FirstColumn().ColumnNumber(), c1 = used.LastColumn().ColumnNumber();
        return Enumerable.Range(used.FirstRow().RowNumber(), used.RowCount())
            .Select(r => Enumerable.Range(c0, c1 - c0 + 1)
                .Select(c => sheet.Cell(r, c).GetFormattedString()).ToArray())
            .ToList();
    }

    private static string CellText(object? value) => value switch
    {
        null => "",
        double d when d == Math.Floor(d) && Math.Abs(d) < 1e15
            => ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture),
        double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString()?.Trim() ?? "",
    };

    // ---- matching vocabulary -----------------------------------------------------

    private static string Squash(string text) =>
        new string(text.Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا')
              .Replace('ة', 'ه').Replace('ى', 'ي').Replace("ـ", "")
              .Where(char.IsLetterOrDigit).ToArray())
        .ToLowerInvariant();

    // ---- sample ------------------------------------------------------------------

    /// <summary>A realistic Ministry export, for demos and tests — deterministic.</summary>
    public static void WriteSample(string path, int count = 30,
        string subject = "تقنية رقمية (1-1)")
    {
        var first = new[] { "عبدالله", "محمد", "فهد", "خالد", "سعود", "تركي", "ناصر", "فيصل",
            "عبدالرحمن", "سلطان", "ماجد", "يوسف", "عمر", "بندر", "راكان" };
        var second = new[] { "أحمد", "علي", "سعد", "إبراهيم", "صالح", "حمد", "سليمان", "عبدالعزيز", "منصور", "حسن" };
        var third = new[] { "العتيبي", "القحطاني", "الغامدي", "الزهراني", "الشهري", "الحربي", "المطيري",
            "الدوسري", "السبيعي", "الشمري" };
        // The fixed seed gives the same names and IDs on every run for a given count.
        var rng = new Random(2026);
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("الطلاب");
        sheet.RightToLeft = true;
        var headers = new[] { "م", "اسم الطالب", "رقم الهوية", "رقم الجلوس", "اللجنة", "المادة", "الفصل" };
        for (int i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
        sheet.Row(1).Style.Font.Bold = true;
        sheet.Row(1).Style.Fill.BackgroundColor = XLColor.LightGray;
        for (int k = 0; k < count; k++)
        {
            var row = k + 2;
            sheet.Cell(row, 1).Value = k + 1;
            sheet.Cell(row, 2).Value = $"{first[rng.Next(first.Length)]} {second[rng.Next(second.Length)]} " +
                $"{first[rng.Next(first.Length)]} {third[rng.Next(third.Length)]}";
            // The ID is text: "11" plus eight random digits, always ten characters.
            sheet.Cell(row, 3).Value = "11" + rng.Next(10_000_000, 99_999_999);
            sheet.Cell(row, 3).Style.NumberFormat.Format = "@"; // text, or Excel strips the zero
            sheet.Cell(row, 4).Value = 11100 + k + 1;
            // There are 15 students per committee: rows 0–14 go to committee 1 and rows 15–29 to
            // committee 2.
            sheet.Cell(row, 5).Value = $"اللجنة {k / 15 + 1}";
            sheet.Cell(row, 6).Value = subject;
            // Class numbers cycle from 1 to 4.
            sheet.Cell(row, 7).Value = $"أول ثانوي/{k % 4 + 1}";
        }
        sheet.Columns().AdjustToContents();
        book.SaveAs(path);
    }
}
