namespace App.Aula;

/// <summary>One HID interface that Prober may read, with the routes it answers on.</summary>
internal sealed record ProbeCandidate(string Path, bool Bitmouse, bool Legacy);

/// <summary>The interfaces of one physical device, probed together under one budget.</summary>
internal sealed record ProbeGroup(string PhysicalKey, bool Wired, IReadOnlyList<ProbeCandidate> Candidates);

internal delegate bool CandidateAttempt<T, TResult>(T candidate, int index, out TResult result);

/// <summary>
/// Tries candidates in order and stops at the first that yields a result; before each attempt the
/// token and the caller's check run, so cancellation or a pause ends the search with an exception.
/// </summary>
internal static class CandidateSearch
{
    public static bool TryFindFirst<T, TResult>(
        IEnumerable<T> candidates,
        CandidateAttempt<T, TResult> attempt,
        CancellationToken cancellationToken,
        Action check,
        out T matched,
        out TResult result)
    {
        var index = 0;
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            check();
            if (attempt(candidate, index++, out result))
            {
                matched = candidate;
                return true;
            }
        }

        matched = default!;
        result = default!;
        return false;
    }
}
