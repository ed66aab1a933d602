/*
 * Result of an API call: its outcome, value, error texts, server time and raw JSON.
 */
namespace OmrGrader.Core.Licensing;

public sealed record ApiResult<T>(ApiOutcome Outcome, T? Value, string? Error, string? MessageAr,
                                  long? ServerTime = null, string? RawJson = null) where T : class;
