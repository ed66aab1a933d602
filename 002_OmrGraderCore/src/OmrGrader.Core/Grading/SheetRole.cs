namespace OmrGrader.Core.Grading;

/// <summary>Role of a scanned page. Students' sheets are corrected against the key.</summary>
public enum SheetRole
{
    Student,
    Key,
    /// <summary>
    /// Ignored sheets are neither graded nor taken as keys.
    /// </summary>
    Ignored
}

/// <summary>What became of one student in an exam.</summary>
public enum StudentStatus
{
    Present,
    Absent,
    Cheat,
    NoKey,
    Unreadable
}
