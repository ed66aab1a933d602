namespace OmrGrader.Core.Licensing;

/// <summary>How one sheet may be treated.</summary>
public enum SheetAccess
{
    /// <summary>
    /// Members are numbered by position, so inserting one shifts the stored number of every value
    /// after it.
    /// </summary>
    Visible,
    Pending,
    NeedsStudentId,
    DuplicateStudentId,
    NeedsSubscription,
    KeyLocked,
    TeacherAsStudent,
}

/// <summary>How the studio behaves under the current license.</summary>
public enum LicenseMode
{
    /// <summary>No license on this computer.</summary>
    None,
    /// <summary>A license is present, but this release must be updated to use it.</summary>
    UpdateRequired,
    /// <summary>A free-plan or trial license.</summary>
    Free,
    /// <summary>A paid plan.</summary>
    Full,
}
