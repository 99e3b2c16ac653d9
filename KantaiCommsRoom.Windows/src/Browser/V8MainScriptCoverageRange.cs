/*
 * A range inside a covered function, with its total and new run counts.
 */
namespace KantaiCommsRoom.Windows.Browser;

public sealed record V8MainScriptCoverageRange(int StartOffset, int EndOffset, int Count, int Delta);
