namespace OmrGrader.Core.Licensing;

public sealed record ApiResult<T>(ApiOutcome Outcome, T? Value, string? Error, string? MessageAr,
                                  long? ServerTime, string? RawJson) where T : class;
