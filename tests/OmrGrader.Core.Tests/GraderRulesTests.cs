/*
 * Checks the Grader's rules on hand-built readings of the PortalSheet template.
 * AssignKeysAutomatically first picks a key sheet and marks the other sheets as students; GradeAll
 * then scores each student sheet against that key under a GradingScheme. The Saved helper fills
 * the scheme the way the scheme window does, with per-section question counts, points per question
 * and an optional essay full mark.
 */
using OmrGrader.Core.Grading;
using OmrGrader.Core.Recognition;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Tests;

/// <summary>The grading scheme as the scheme window saves it, and the grader's rules it feeds.</summary>
public sealed class GraderRulesTests
{
    private static readonly OmrTemplate Template = PortalSheet.Template();

    /// <summary>A sheet read with the given choice answers (-1 for none), true/false answers, essay bubble and flags.</summary>
    private static ExamSheet Sheet(string barcode, int order, int[] choice, int[] trueFalse, int? essay, params string[] flags)
    {
        // Each entry is (section id, 0-based question index, selected option indices). A negative
        // choice answer means no bubble. In the flags section, index 0 is the absence flag and
        // index 1 is the cheating flag. No test-version marks are made.
        IEnumerable<(string Section, int Question, int[] Selected)> marks =
        [
            .. choice.Select((a, q) => ("multipleChoice", q, a < 0 ? Array.Empty<int>() : [a])),
            .. trueFalse.Select((a, q) => ("trueFalse", q, new[] { a })),
            ("essay", 0, essay is { } e ? [e] : []),
            ("flags", 0, flags.Contains("غياب") ? [0] : []),
            ("flags", 1, flags.Contains("غاش") ? [0] : []),
        ];
        var questions = marks.Select(m => new QuestionReading(m.Section, m.Question, "", m.Selected, [],
            m.Selected.Length == 0 ? MarkStatus.Blank : MarkStatus.Ok)).ToList();
        // Later tests flip Aligned or IsBlankPage with a with-expression to get an unreadable or a
        // blank reading.
        return new ExamSheet { SourceName = barcode, Order = order, Reading = new SheetReading(barcode, true, 1, false, barcode, questions, []) };
    }

    /// <summary>
    /// These are option indices; against the template's labels they read أ ب ج د twice, then أ ب.
    /// </summary>
    private static readonly int[] Key = [0, 1, 2, 3, 0, 1, 2, 3, 0, 1];

    /// <summary>The scheme as SchemeWindow.Save_Click writes it.</summary>
    private static GradingScheme Saved(int choiceCount, double choicePoints, double? essayFullMark)
    {
        var scheme = new GradingScheme();
        scheme.QuestionCount["multipleChoice"] = choiceCount;
        scheme.PointsPerQuestion["multipleChoice"] = choicePoints;
        scheme.QuestionCount["trueFalse"] = 4;
        scheme.PointsPerQuestion["trueFalse"] = 1;
        scheme.QuestionCount["essay"] = 1;
        if (essayFullMark is { } full) scheme.FullMark["essay"] = full;
        scheme.Confirmed = true;
        return scheme;
    }

    [Fact]
    public void Points_per_question_counted_questions_and_the_teachers_score_make_the_total()
    {
        // Only the first six choice questions count, at 2 points each. The student gets the first
        // five right and misses the sixth (2 against 1), so 10 of 12. True/false [0,1,1,1] against
        // [0,1,0,1] is 3 of 4. The essay's 4 of the key's 5 scales to 8 of 10. The total is 21 of
        // 26.
        var grader = new Grader(Template, Saved(choiceCount: 6, choicePoints: 2, essayFullMark: 10));
        List<ExamSheet> sheets =
        [
            Sheet(PortalSheet.TeacherCode, 1, Key, [0, 1, 0, 1], essay: 5),
            Sheet("1001", 2, [0, 1, 2, 3, 0, 2, 2, 0, 0, 0], [0, 1, 1, 1], essay: 4),
        ];
        grader.AssignKeysAutomatically(sheets);

        var result = Assert.Single(grader.GradeAll(sheets));

        Assert.Equal([SheetRole.Key, SheetRole.Student], sheets.Select(s => s.Role));
        var choice = result.Questions.Where(q => q.SectionId == "multipleChoice").ToList();
        Assert.Equal([true, true, true, true, true, true, false, false, false, false], choice.Select(q => q.Graded));
        Assert.Equal(10, choice.Sum(q => q.Earned));          // five right of the six counted, 2 points each
        Assert.Equal(12, choice.Sum(q => q.Max));
        Assert.Equal(3, result.Sections.Single(s => s.SectionId == "trueFalse").Earned);
        Assert.Equal(8, result.Sections.Single(s => s.SectionId == "essay").Earned);   // 4 of the key's 5, scaled to 10
        Assert.Equal((21, 26), (result.Total, result.Max));
        Assert.Equal(26, grader.PlannedTotal());
        Assert.Null(new Grader(Template, new GradingScheme()).PlannedTotal());
    }

    [Fact]
    public void A_teachers_score_is_scaled_to_the_full_mark_or_capped_at_the_key_and_weighted()
    {
        var withFullMark = new Grader(Template, Saved(10, 1, essayFullMark: 10));
        var weighted = new Grader(Template, new GradingScheme { PointsPerQuestion = { ["essay"] = 2 } });

        // With a full mark, the score is value ÷ key value × full mark (4/5·10 = 8); with no key
        // value, the bubble maximum is the divisor (5/5·10 = 10). Without a full mark, the value
        // is capped at the key's value and then weighted (min(5,3)·2 = 6 of 6); with no key value,
        // the maximum is bubbleMax × points (4·2 = 8 of 10).
        Assert.Equal((8, 10), withFullMark.TeacherScore("essay", 0, value: 4, keyValue: 5, bubbleMax: 5));
        Assert.Equal((10, 10), withFullMark.TeacherScore("essay", 0, value: 5, keyValue: null, bubbleMax: 5));
        Assert.Equal((6, 6), weighted.TeacherScore("essay", 0, value: 5, keyValue: 3, bubbleMax: 5));
        Assert.Equal((8, 10), weighted.TeacherScore("essay", 0, value: 4, keyValue: null, bubbleMax: 5));
    }

    [Fact]
    public void Neither_a_blank_page_nor_a_student_scanned_before_the_teachers_sheet_becomes_the_key()
    {
        var grader = new Grader(Template, new GradingScheme());
        var blank = Sheet("", 1, [], [], null);
        blank.Reading = blank.Reading with { IsBlankPage = true };
        var student = Sheet("1001", 2, [0, 1, 2, 3, 0, 2, 2, 0, 0, 0], [0, 1, 1, 1], essay: 4);
        var other = Sheet("1002", 3, Key, [0, 1, 0, 1], essay: 5);
        var teacher = Sheet(PortalSheet.TeacherCode, 4, Key, [0, 1, 0, 1], essay: 5);
        List<ExamSheet> withoutTeacher = [blank, student, other];
        List<ExamSheet> withTeacher = [student, teacher];

        // With no teacher's code present, the blank page is ignored and the first remaining sheet
        // in scan order (1001) becomes the key. When a teacher's sheet is present, it is the key
        // even if it was scanned last.
        grader.AssignKeysAutomatically(withoutTeacher);
        Assert.Equal([SheetRole.Ignored, SheetRole.Key, SheetRole.Student], withoutTeacher.Select(s => s.Role));
        grader.AssignKeysAutomatically(withTeacher);
        Assert.Equal([SheetRole.Student, SheetRole.Key], withTeacher.Select(s => s.Role));
        // Under the empty scheme each choice question counts one point. 1001 matches the key at
        // indices 0–4, 6 and 8, which gives 7.
        Assert.Equal(7, Assert.Single(grader.GradeAll(withTeacher)).Sections.Single(s => s.SectionId == "multipleChoice").Earned);
    }

    [Fact]
    public void The_key_must_answer_exactly_the_counted_questions()
    {
        var grader = new Grader(Template, Saved(choiceCount: 6, choicePoints: 1, essayFullMark: null));
        // The first six questions are counted. This key leaves question 6 blank and answers
        // question 9, so the issues name one counted question without an answer and one answered
        // question outside the count. They come in question order, with 1-based numbers.
        var key = Sheet(PortalSheet.TeacherCode, 1, [0, 1, 2, 3, 0, -1, -1, -1, 2, -1], [0, 1, 0, 1], essay: 5);

        var issues = grader.KeyCountIssues(key);

        Assert.Equal(2, issues.Count);
        Assert.All(issues, i => Assert.Equal("multipleChoice", i.Section.Id));
        Assert.Contains("سؤال 6", issues[0].Message);
        Assert.Contains("سؤال 9", issues[1].Message);
        Assert.Empty(new Grader(Template, new GradingScheme()).KeyCountIssues(key));
    }

    [Fact]
    public void Absence_cheating_an_unread_sheet_and_a_missing_key_set_the_status()
    {
        var grader = new Grader(Template, new GradingScheme());
        var key = Sheet(PortalSheet.TeacherCode, 1, Key, [0, 1, 0, 1], essay: 5);
        var absent = Sheet("1001", 2, Key, [0, 1, 0, 1], essay: 5, "غياب");
        var cheat = Sheet("1002", 3, Key, [0, 1, 0, 1], essay: 5, "غاش");
        var unread = Sheet("1003", 4, Key, [0, 1, 0, 1], essay: 5);
        unread.Reading = unread.Reading with { Aligned = false };
        List<ExamSheet> sheets = [key, absent, cheat, unread];
        grader.AssignKeysAutomatically(sheets);

        var results = grader.GradeAll(sheets);

        // Absent and unreadable sheets score 0. A cheating sheet is still graded; it is identical
        // to the key, so it scores 10 + 4 + 5 = 19 and is only flagged.
        Assert.Equal([StudentStatus.Absent, StudentStatus.Cheat, StudentStatus.Unreadable], results.Select(r => r.Status));
        Assert.Equal([0, 19, 0], results.Select(r => r.Total));
        // Locking the key sheet as a student leaves no key at all, because the cheat sheet keeps
        // the Student role it got above. Every result is therefore NoKey.
        key.Role = SheetRole.Student;
        key.RoleLocked = true;
        Assert.All(grader.GradeAll([key, cheat]), r => Assert.Equal(StudentStatus.NoKey, r.Status));
    }
}
