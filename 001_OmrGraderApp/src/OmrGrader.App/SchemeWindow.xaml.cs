/*
 * Builds one editable row for each choice section and each teacher-score section of the template.
 * Each row is seeded from the saved scheme first, then from the scanned key sheets, then from the
 * template. Editing a row's text cells raises PropertyChanged, which recomputes the grand total.
 * Save checks the rows in a fixed order and stops at the first problem. Only when every check
 * passes does it write counts and points into the shared scheme object, mark it confirmed and
 * close with a true dialog result.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Templates;

namespace OmrGrader.App;

/// <summary>مربع تأكيد مخطط الأسئلة: يقترح لكل قسم عدد أسئلته من ورقة المعلم أو مخطط الورقة، ويسأل المعلم قبل التطبيق. لكل قسم عدد أسئلته ودرجة السؤال؛ درجة السؤال تُضرب في عدد الأسئلة.</summary>
public partial class SchemeWindow : Window
{
    private readonly GradingScheme _scheme;
    private readonly List<Row> _rows;

    public SchemeWindow(OmrTemplate template, GradingScheme scheme, IReadOnlyList<ExamSheet> keys)
    {
        InitializeComponent();
        _scheme = scheme;
        // Count falls back from the saved count to the key count to the sheet's question count.
        // For a teacher section with no saved full mark, points start as the largest option value
        // any key selected there (keys picking values 3 and 5 give 5). When that maximum is zero,
        // or there are no keys, the largest option value on the sheet is used instead. The result
        // is then multiplied by the saved per-question points, which default to 1.
        _rows = template.Sections
            .Where(s => s.IsChoice || s.IsTeacherScore)
            .Select(s => new { s, keyCount = KeyCount(s, keys) })
            .Select(x => new Row
            {
                SectionId = x.s.Id,
                Title = x.s.Title,
                Kind = x.s.IsChoice ? "الطالب" : "المعلم (درجة السؤال)",
                IsTeacher = x.s.IsTeacherScore,
                OnSheet = x.s.Questions.Count,
                OnKey = x.keyCount?.ToString() ?? "—",
                Count = scheme.CountFor(x.s.Id) ?? x.keyCount ?? x.s.Questions.Count,
                Points = x.s.IsChoice
                    ? scheme.PointsPerQuestion.GetValueOrDefault(x.s.Id, 1)
                    : (scheme.FullMarkFor(x.s.Id)
                        ?? ((keys.SelectMany(k => Enumerable.Range(0, x.s.Questions.Count)
                                    .SelectMany(q => k.Selected(x.s.Id, q).Select(i => x.s.Questions[q].Options[i].Value ?? 0)))
                                .DefaultIfEmpty().Max() is var d and > 0
                                ? d
                                : x.s.Questions.Max(q => q.Options.Max(o => o.Value ?? 0))) *
                            scheme.PointsPerQuestion.GetValueOrDefault(x.s.Id, 1))),
            })
            .ToList();

        // The handler ignores which property changed and re-sums every row.
        foreach (var row in _rows) row.PropertyChanged += (_, _) => UpdateTotal();
        Grid.ItemsSource = _rows;
        KeyNote.Text = keys.Count == 0
            ? "«في ورقة المعلم» يظهر بعد مسح ورقة المعلم، فتتأكد أن عدد الأسئلة يطابقها."
            : "قارن «عدد الأسئلة» بـ«في ورقة المعلم»: سؤال ضمن العدد بلا إجابة في ورقة المعلم لا يُصحَّح، ويظهر في تقرير الحالات.";
        UpdateTotal();
    }

    /// <summary>
    /// Returns one past the highest question index that any key answered, so gaps below it still
    /// count. For example, keys answering up to indexes 7 and 9 give 10. It returns null when there
    /// are no keys and 0 when no key answered in this section.
    /// </summary>
    private static int? KeyCount(TemplateSection s, IReadOnlyList<ExamSheet> keys)
    {
        var count = -1;
        foreach (var k in keys)
            for (var q = 0; q < s.Questions.Count; q++)
                if (k.Selected(s.Id, q).Count > 0) count = Math.Max(count, q);
        return keys.Count == 0 ? null : count + 1;
    }

    private void UpdateTotal() =>
        TotalText.Text = "المجموع الكلي: " + Grader.FormatNumber(_rows.Sum(r => r.Count * r.Points));

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The first call commits the pending cell edit and the second commits the row, so typed
        // text reaches CountText or PointsText before validation.
        Grid.CommitEdit();
        Grid.CommitEdit();
        var badCount = _rows.FirstOrDefault(r => !r.CountValid);
        if (badCount is not null)
        {
            Ui.Error(this, $"عدد أسئلة «{badCount.Title}» رقم صحيح، مثل 10.");
            return;
        }
        var badPoints = _rows.FirstOrDefault(r => !r.PointsValid);
        if (badPoints is not null)
        {
            Ui.Error(this, $"درجة السؤال في «{badPoints.Title}» رقم، مثل 1 أو 1.5 أو 0.5.");
            return;
        }
        // Rows with unparsable text were already rejected, so these bounds test freshly parsed
        // values.
        var badRange = _rows.FirstOrDefault(r => r.Count < 0 || r.Count > r.OnSheet);
        if (badRange is not null)
        {
            Ui.Error(this, $"عدد أسئلة «{badRange.Title}» بين ٠ و{badRange.OnSheet} (عدد أسئلته في الورقة).");
            return;
        }
        var badPointsRange = _rows.FirstOrDefault(r => r.Points is < 0 or > 100);
        if (badPointsRange is not null)
        {
            Ui.Error(this, $"درجة السؤال في «{badPointsRange.Title}» بين ٠ و١٠٠.");
            return;
        }
        // A scheme whose sections all total zero would give no marks, so it is refused.
        if (_rows.Sum(r => r.Count * r.Points) <= 0)
        {
            Ui.Error(this, "المجموع صفر: حدّد عدد الأسئلة ودرجتها لقسم واحد على الأقل.");
            return;
        }
        foreach (var row in _rows)
        {
            _scheme.QuestionCount[row.SectionId] = row.Count;
            // For teacher rows, the entered value is stored as the section's full mark and any
            // per-question entry is dropped, leaving one source for that section.
            if (row.IsTeacher)
            {
                _scheme.FullMark[row.SectionId] = row.Points;
                _scheme.PointsPerQuestion.Remove(row.SectionId);
            }
            else
            {
                _scheme.PointsPerQuestion[row.SectionId] = row.Points;
            }
        }
        _scheme.Confirmed = true;
        DialogResult = true;
    }

    /// <summary>سطر قسم بعدد الأسئلة والدرجات القابلة للتحرير.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public required string SectionId { get; init; }
        public required string Title { get; init; }
        public required string Kind { get; init; }
        public required bool IsTeacher { get; init; }
        public required int OnSheet { get; init; }
        public required string OnKey { get; init; }
        /// <summary>
        /// The number and its text are kept separately. While the text is invalid, the number keeps
        /// the last valid value.
        /// </summary>
        private int _count;
        private string _countText = "";
        public int Count
        {
            get => _count;
            // Setting the text here makes the cell show the seeded value on first display.
            init { _count = value; _countText = value.ToString(CultureInfo.InvariantCulture); }
        }
        private double _points;
        private string _pointsText = "";
        public double Points
        {
            get => _points;
            init { _points = value; _pointsText = Grader.FormatNumber(value); }
        }
        public bool CountValid { get; private set; } = true;
        public bool PointsValid { get; private set; } = true;

        /// <summary>النص في خانة عدد الأسئلة؛ الرقم الصحيح فقط يُقبل.</summary>
        public string CountText
        {
            get => _countText;
            set
            {
                _countText = value;
                // Only whole numbers pass, so "2.5" marks the row invalid and leaves Count
                // unchanged.
                CountValid = Grader.TryParseNumber(value, out var n) && n == Math.Floor(n);
                if (CountValid) _count = (int)n;
                // Only Total is announced; the window's handler reacts to any name, and the grid
                // refreshes the Total cell.
                Changed(nameof(Total));
            }
        }

        /// <summary>النص في خانة الدرجة؛ أي رقم يُقبل، مثل ٠٫٥.</summary>
        public string PointsText
        {
            get => _pointsText;
            set
            {
                _pointsText = value;
                // Any parsable number is accepted here; the 0 to 100 range is enforced only on
                // save.
                PointsValid = Grader.TryParseNumber(value, out var n);
                if (PointsValid) _points = n;
                Changed(nameof(Total));
            }
        }

        /// <summary>درجة القسم: عدد الأسئلة مضروب في درجة السؤال.</summary>
        public string Total => Grader.FormatNumber(Count * Points);
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
