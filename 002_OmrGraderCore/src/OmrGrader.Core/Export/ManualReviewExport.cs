using ClosedXML.Excel;
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Export;

public enum ReviewCaseKind
{
    NoKey, NotAligned, BlankPage, MissingStudentId, UnknownStudent, DuplicateStudent,
    Version, MultipleMarks, Doubtful, KeyMultiple, KeyCount, BlankSheet,
    Absent, Cheat, Unanswered, MissingSheet,
}
