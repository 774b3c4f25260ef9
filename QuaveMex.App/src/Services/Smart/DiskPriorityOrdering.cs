/*
 * Reorders drives so that predicate-flagged serious ones come first, with both groups keeping
 * their input order.
 */
namespace QuaveMex.App.Services.Smart;

/// <summary>Порядок дисков: проблемные — вперёд, остальные — после, с сохранением исходного порядка.</summary>
public static class DiskPriorityOrdering
{
    public static IReadOnlyList<T> StableSeriousFirst<T>(
        IEnumerable<T> items, Func<T, bool> hasConfirmedSeriousProblem)
    {
        // The predicate runs once per item. For example, a, B, c, D with B and D flagged yields B,
        // D, a, c.
        var source = items.ToList();
        var serious = new List<T>();
        var routine = new List<T>();
        foreach (var item in source)
            (hasConfirmedSeriousProblem(item) ? serious : routine).Add(item);
        serious.AddRange(routine);
        return serious;
    }
}
