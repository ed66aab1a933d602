/*
 * A hashed sheet item to submit, its first sheet, and the other sheets sharing it.
 */
namespace OmrGrader.Core.Licensing;

using System.Collections.Generic;

public sealed record SheetToSend(SheetItem Item, string SheetId, bool Manual)
{
    public List<string> AlsoSheetIds { get; init; } = [];
}
