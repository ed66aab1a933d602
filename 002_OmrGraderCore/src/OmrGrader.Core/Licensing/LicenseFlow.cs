using System.Text.Json.Serialization;
using OmrGrader.Core.Data;

namespace OmrGrader.Core.Licensing;

/// <summary>The answer to one recover, activate or refresh call.</summary>
public enum ApiOutcome
{
    /// <summary>
    /// A single call reports exactly one of these four outcomes.
    /// </summary>
    Ok,
    Offline,
    Rejected,
    Revoked,
}
