using System.Text;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Grading;

/// <summary>
/// Marks sheets against keys. An exam may carry any number of answer keys — one per version, by
/// the same convention the students use: the test-version section indexes them. Sheets read as
/// keys are set apart; every student is graded against the key of the version bubbled on his own
/// sheet. Precise — one option per marked question, from the reading.
/// </summary>
public sealed class Grader(OmrTemplate template, GradingScheme scheme)
{
    public OmrTemplate Template { get; } = template;
    public GradingScheme Scheme { get; } = scheme;

    public TemplateSection? VersionSection =>
        Template.FindSection(SectionKind.TestVersion);

    /// <summary>
    /// The version is the label of the single mark in the first question of the version section. No
    /// section, no mark, or several marks all give null.
    /// </summary>
    public string? VersionOf(ExamSheet sheet)
    {
        var section = VersionSection;
        if (section == null) return null;
        var chosen = sheet.Selected(section.Id, 0);
        return chosen.Count == 1 ? section.Questions[0].Options[chosen[0]].Label : null;
    }

    /// <summary>
    /// Sets the role of every sheet not locked by hand: blank pages are ignored, the rest are
    /// students, and one key is picked per version. A key chosen by hand leaves the rest as they are.
    /// </summary>
    public void AssignKeysAutomatically(IList<ExamSheet> sheets)
    {
        // Scan order decides which qualifying sheet becomes a key first.
        var ordered = sheets.OrderBy(s => s.Order).ToList();

        // A page with nothing answered can't BE the key — it would only mark whoever else drew
        // blank. It is set aside; a teacher fixes the role by hand.
        foreach (var s in ordered.Where(s => !s.RoleLocked))
            s.Role = s.Reading.IsBlankPage ? SheetRole.Ignored : SheetRole.Student;

        // One key locked by hand stops automatic picking. The student and ignored roles set above
        // still stand.
        if (ordered.Any(s => s.RoleLocked && s.Role == SheetRole.Key)) return;

        // While a sheet looks like the key, the first readable sheet does not take the key by
        // default: a readable one takes it below, one that can't be READ is waited for.
        var competesForKey = ordered.Any(s => !s.Reading.Aligned && s.LooksLikeTeacherSheet && s.Role != SheetRole.Ignored)
                             || ordered.Any(s => s.Reading.Aligned && s.LooksLikeTeacherSheet && !s.RoleLocked);
        var keyed = new HashSet<string?>();
        foreach (var s in ordered.Where(s => !s.RoleLocked && s.Reading.Aligned && s.Role != SheetRole.Ignored))
        {
            // The first aligned sheet becomes the key only as a fallback. Otherwise each
            // teacher-looking sheet becomes a key for a version not yet keyed, and a null version
            // counts once. For example, sheets A (plain), B (looks, v1), C (looks, v1) and D
            // (looks, v2) give keys B and D, while A and C stay students.
            var stillNeeded = keyed.Count == 0 && !competesForKey;
            var version = VersionOf(s);
            var newVersion = s.LooksLikeTeacherSheet && !keyed.Contains(version);
            if (!stillNeeded && !newVersion) continue;
            s.Role = SheetRole.Key;
            keyed.Add(version);
        }
    }

    /// <summary>Answer keys in exam order.</summary>
    public IReadOnlyList<AnswerKey> Keys(IEnumerable<ExamSheet> sheets) =>
        sheets.Where(s => s.Role == SheetRole.Key).OrderBy(s => s.Order)
              .Select(s => new AnswerKey(VersionOf(s), s)).ToList();

    public IReadOnlyList<StudentResult> GradeAll(IReadOnlyList<ExamSheet> sheets)
    {
        var keys = Keys(sheets);
        var students = sheets.Where(s => s.Role == SheetRole.Student).OrderBy(s => s.Order).ToList();

        // Which teacher-graded questions are marked on at least one key or student sheet — those
        // are the ones that belong to the exam when the scheme gives no count.
        var usedTeacherQuestions = new HashSet<string>();
        // Students are wrapped as versionless keys only to share one test. A question is used once
        // any key or student marked it.
        foreach (var section in Template.Sections.Where(s => s.IsTeacherScore))
            for (int q = 0; q < section.Questions.Count; q++)
                if (keys.Concat(students.Select(s => new AnswerKey(null, s)))
                        .Any(k => k.Sheet.Selected(section.Id, q).Count > 0))
                    usedTeacherQuestions.Add(ExamSheet.Key(section.Id, q));

        return students.Select(s => Grade(s, keys, usedTeacherQuestions)).ToList();
    }

    private StudentResult Grade(ExamSheet sheet, IReadOnlyList<AnswerKey> keys,
                                HashSet<string> usedTeacherQuestions)
    {
        var version = VersionOf(sheet);
        // With no keys at all, key is null and the status becomes NoKey, unless an earlier check
        // applies.
        AnswerKey? key = keys.FirstOrDefault(k => k.Version == version)
                         ?? keys.FirstOrDefault();          // no copy of that version — score blind

        var flags = Template.FindSection(SectionKind.Flag);
        bool Flag(string name)
            => flags is not null && flags.Questions
                    .Select((q, i) => (q, i)).Any(x => x.q.Name == name && sheet.Selected(flags.Id, x.i).Count > 0);

        // Order matters here: unreadable beats absent, absent beats no key, and the cheat flag is
        // read only once a key exists.
        var status = !sheet.Reading.Aligned ? StudentStatus.Unreadable
                   : Flag("غياب") ? StudentStatus.Absent
                   : key is null ? StudentStatus.NoKey
                   : Flag("غاش") ? StudentStatus.Cheat
                   : StudentStatus.Present;

        var questions = new List<QuestionResult>();
        var sections = new List<SectionScore>();

        foreach (var section in Template.Sections.Where(s => s.IsChoice || s.IsTeacherScore))
        {
            double earned = 0, max = 0;
            for (int q = 0; q < section.Questions.Count; q++)
            {
                var tq = section.Questions[q];
                var chosen = sheet.Selected(section.Id, q);
                var actual = string.Join("+", chosen.Select(i => tq.Options[i].Label));
                var markStatus = sheet.Status(section.Id, q);

                QuestionResult qr;
                if (section.IsChoice)
                {
                    var correct = key?.Correct(section.Id, q) ?? [];
                    // A question outside the exam, and one nobody keyed, does not exist for this student.
                    var inExam = correct.Count > 0 && Scheme.InExam(section.Id, q);
                    var points = inExam ? Scheme.PointsFor(section.Id, q) : 0;
                    // Only a single mark can be right. Two marks score zero even when both are
                    // correct options.
                    var ok = inExam && chosen.Count == 1 && correct.Contains(chosen[0]);
                    qr = new QuestionResult(section.Id, q, tq.Name, actual,
                        string.Join("/", correct.Select(i => tq.Options[i].Label)),
                        ok ? points : 0, points, inExam, ok, markStatus)
                        { Unanswered = inExam && chosen.Count == 0 };
                }
                else
                {
                    // The scheme's count decides which questions are counted. Without a scheme
                    // count, what was actually marked counts.
                    var counted = Scheme.CountFor(section.Id) is { } n ? q < n
                        : usedTeacherQuestions.Contains(ExamSheet.Key(section.Id, q));
                    var keyValues = key?.Correct(section.Id, q) ?? [];
                    // This is the highest value among the key's marked bubbles, with a null value
                    // counting as 0. When the key left the question empty it is null, and the top
                    // bubble is used instead.
                    double? keyValue = keyValues.Count > 0
                        ? keyValues.Max(i => tq.Options[i].Value ?? 0) : null;
                    double bubbleMax = tq.Options.Max(o => o.Value ?? 0);
                    // Several marks are scored by the highest one.
                    double value = chosen.Count > 0 ? chosen.Max(i => tq.Options[i].Value ?? 0) : 0;
                    var (awarded, possible) = TeacherScore(section.Id, q, value, keyValue, bubbleMax);
                    qr = new QuestionResult(section.Id, q, tq.Name, actual,
                        counted ? FormatNumber(possible) : "",
                        counted ? awarded : 0, counted ? possible : 0,
                        counted, counted && awarded >= possible, markStatus);
                }

                questions.Add(qr);
                earned += qr.Earned;
                max += qr.Max;
            }

            // A section worth nothing is left out of the sections, and so out of the exported
            // columns.
            if (max > 0) sections.Add(new SectionScore(section.Id, section.Title, section.Kind, earned, max));
        }

        var total = sections.Sum(s => s.Earned);
        var totalMax = sections.Sum(s => s.Max);
        // Absent and unreadable sheets keep their section scores and maximum but total 0. A cheat
        // keeps the total.
        if (status is StudentStatus.Absent or StudentStatus.Unreadable) total = 0;

        return new StudentResult(sheet, sheet.StudentId, version, status, questions, sections, total, totalMax);
    }

    /// <summary>
    /// The score this question's bubble is worth, in points and out of how much.
    /// With a full mark set for the section: the student's bubble scaled onto it.
    /// Otherwise the bubble, capped at the key's value (or the top bubble), times the question's weight.
    /// </summary>
    public (double earned, double possible) TeacherScore(string sectionId, int questionIndex,
        double value, double? keyValue, double bubbleMax)
    {
        // For example, with full mark 10 and key value 5, a bubble of 4 gives 4 × 2 = 8 out of 10,
        // and 6 would give 12, capped at 10. With no key value and a top bubble of 20, the
        // denominator is min(10, 20) = 10.
        if (Scheme.FullMarkFor(sectionId) is { } fullMark)
        {
            // A positive key value sets the scale; otherwise the row's own top bubble,
            // capped at the full mark.
            var denominator = keyValue is > 0 ? keyValue.Value : Math.Min(fullMark, bubbleMax);
            // A zero denominator leaves the value unscaled.
            var proportion = denominator > 0 ? fullMark / denominator : 1;
            return (Math.Min(value * proportion, fullMark), fullMark);
        }

        // For example, key 3, bubble 5 and weight 2 give min(5, 3) × 2 = 6 out of 6.
        var maxValue = keyValue ?? bubbleMax;
        var weight = Scheme.PointsFor(sectionId, questionIndex);
        return (Math.Min(value, maxValue) * weight, maxValue * weight);
    }

    /// <summary>
    /// The paper's own total, where the scheme gives one: the amounts the counted questions are
    /// worth. Null when any graded section has no count.
    /// </summary>
    public double? PlannedTotal()
    {
        double total = 0;
        foreach (var section in Template.Sections.Where(s => s.IsChoice || s.IsTeacherScore))
        {
            // One section without a count makes the whole total unknown.
            if (Scheme.CountFor(section.Id) is not { } counted) return null;
            for (int q = 0; q < Math.Min(counted, section.Questions.Count); q++)
                total += section.IsChoice
                    ? Scheme.PointsFor(section.Id, q)                       // choice questions have no bank to sum
                    : Scheme.FullMarkFor(section.Id) is { } fm ? fm
                    : section.Questions[q].Options.Max(o => o.Value ?? 0) * Scheme.PointsFor(section.Id, q);
        }
        return total;
    }

    /// <summary>Choice questions of an answer key checked against the scheme: the key must answer
    /// the questions the scheme counts, and nothing else. Returns one explanation per disagreement
    /// in a section — counting a question with no answer scores it zero for everyone; an answer to
    /// an uncounted question is never added to anyone's mark. Sections without a count are skipped.</summary>
    public IReadOnlyList<(TemplateSection Section, string Message)> KeyCountIssues(ExamSheet key)
    {
        // More than four names collapse to "first–last (count)".
        string Names(List<string> names) => names.Count > 4 ? $"{names[0]}–{names[^1]} ({names.Count} أسئلة)" : string.Join("، ", names);

        var issues = new List<(TemplateSection, string)>();
        foreach (var section in Template.Sections.Where(s => s.IsChoice))
        {
            if (Scheme.CountFor(section.Id) is not { } counted) continue;
            // Questions 0 to counted - 1 must be answered, and those from counted on must be
            // blank. A count beyond the section size is clipped. For example, a count of 20 in 25
            // questions checks for blanks in the first 20 and marks in the last 5.
            var unanswered = Enumerable.Range(0, Math.Min(counted, section.Questions.Count))
                .Where(q => key.Selected(section.Id, q).Count == 0)
                .Select(q => section.Questions[q].Name).ToList();
            var answered = Enumerable.Range(counted, Math.Max(0, section.Questions.Count - counted))
                .Where(q => key.Selected(section.Id, q).Count > 0)
                .Select(q => section.Questions[q].Name).ToList();
            if (unanswered.Count > 0)
                issues.Add((section, $"عدد أسئلة «{section.Title}» في توزيع الدرجات {counted}، وورقة المعلم بلا إجابة للسؤال {Names(unanswered)} فلا يُصحَّح. ظلّله أو صحّح العدد."));
            if (answered.Count > 0)
                issues.Add((section, $"ورقة المعلم فيها إجابة للسؤال {Names(answered)} من «{section.Title}»، والعدد في توزيع الدرجات {counted} فقط، فلا يُحسب. زِد العدد إن كان من الاختبار."));
        }
        return issues;
    }

    /// <summary>
    /// 2 displays as "2": a score is normally entered as an integer.
    /// Shared by everywhere a score is shown or applied.
    /// </summary>
    public static string FormatNumber(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A score the user typed. Accepts Western digits (٠-٩ and ۰-۹ are converted —
    /// a score typed in Arabic should not silently become 0), decimal point, comma, Arabic comma
    /// or Arabic decimal separator, leading dot, surrounding whitespace. Shared by every place a
    /// score is entered so the same parser is used everywhere.</summary>
    public static bool TryParseNumber(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.Trim())
        {
            // Arabic-Indic and Persian digits are not accepted by NumberStyles; map them to Western ones.
            if (ch is >= '\u0660' and <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));
            else if (ch is >= '\u06F0' and <= '\u06F9') sb.Append((char)('0' + (ch - '\u06F0')));
            // A decimal comma would otherwise fail to parse.
            else if (ch is ',' or '\u060C' or '\u066B') sb.Append('.');
            else sb.Append(ch);
        }

        // Only a decimal point is allowed, so signs and thousands separators are rejected. The
        // input is trimmed above because the style permits no whitespace.
        return double.TryParse(sb.ToString(), System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);              // «1e400» otherwise lands in +∞ — and then in every score
    }
}

/// <summary>
/// How often each question of the exam was answered and got right, and how well it separated
/// strong students from weak ones.
/// For judging a test item after grading: a question nearly everyone got right, or one the
/// better students missed more than the weak, deserves a second look.
/// </summary>
public sealed record ItemStatistics(
    string SectionTitle,
    SectionKind Kind,
    string QuestionName,
    string CorrectAnswer,
    int Answered,
    double Difficulty,
    double Discrimination,
    IReadOnlyDictionary<string, int> OptionCounts,   // how each option was chosen, keyed by label
    int Blank);
