namespace OmrGrader.Core.Recognition;

/// <summary>Which feature detector aligns a page.</summary>
internal enum FeatureKind
{
    /// <summary>
    /// ReferenceSheet computes the Orb set of the reference when it is built, and the Sift set only
    /// on first use.
    /// </summary>
    Orb,
    Sift
}

/// <summary>How one question's marks were read.</summary>
public enum MarkStatus
{
    Ok,
    Blank,
    Multiple,
    Doubtful
}

/// <summary>How a filled mark reads against the paper's own background.</summary>
public enum MarkStyle
{
    /// <summary>
    /// Substantially darker than the page behind it — a graphite bubble.
    /// </summary>
    Pencil,

    /// <summary>
    /// A real fill that nonetheless reads above the pencil cutoff — a blue ball
    /// pen, or pressure so light the pixel values barely move.
    /// </summary>
    Light,

    /// <summary>
    /// An answer that was filled and then erased.
    /// </summary>
    Erased
}
