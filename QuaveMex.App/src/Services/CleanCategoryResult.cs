/*
 * Holds the outcome of cleaning one category: its state, byte and file counts before and after,
 * and deletion tallies.
 */
namespace QuaveMex.App.Services;

internal sealed record CleanCategoryResult(
    string Id,
    CleanState State,
    string Reason,
    bool FreedKnown,
    long FreedBytes,
    long BeforeBytes,
    long AfterBytes,
    long FilesBefore,
    long FilesAfter,
    int Deleted,
    int Kept,
    int Failed,
    string Kind)
{
    public bool HasNumbers => State is CleanState.Cleaned or CleanState.Empty or CleanState.Failed;
}
