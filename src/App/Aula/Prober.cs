/*
 * Finds which HID path and route of a device yields a valid battery reading. FindMatch builds an
 * ordered list of path/route attempts for each physical-key group, hands each attempt and a time
 * budget to the caller's readSample, and accepts the first sample with a percent in 0..100 that is
 * not sleeping. The winning path and route are remembered per key, so the next call tries them
 * first with a larger budget. ReadSample fits readSample's role by querying two registers through
 * the caller's write and read delegates.
 */
using DeviceCatalog;
using UsbCapture;

namespace App.Aula;

internal sealed class Prober
{
    /// <summary>
    /// Keyed by physical key, ignoring case; kept across FindMatch calls and written only on a
    /// successful match.
    /// </summary>
    private readonly Dictionary<string, (string Path, StatusCode Route)> _lastRoutes = new(StringComparer.OrdinalIgnoreCase);

    internal static bool IsSupportedPair(int vendorId, int productId)
    {
        return vendorId == 0x373B && productId is 0x1216 or 0x1263;
    }

    /// <summary>
    /// Wired groups go first; per physical key the cached path/route is tried first, then the
    /// bitmouse routes, then legacy. Each group shares a 3 s budget.
    /// </summary>
    internal ProbeResult? FindMatch(
        IReadOnlyList<ProbeGroup> groups,
        Func<ProbeCandidate, StatusCode, int, PowerSample?> readSample,
        Func<long> clock,
        Action onStart,
        CancellationToken cancellationToken,
        Action<string> log)
    {
        cancellationToken.ThrowIfCancellationRequested();
        onStart();
        // OrderByDescending on a bool puts wired groups before unwired ones and, being stable,
        // keeps the input order within each.
        foreach (var group in groups.OrderByDescending(static g => g.Wired))
        {
            var attempts = new List<(ProbeCandidate Candidate, StatusCode Route)>();
            foreach (var candidate in group.Candidates)
            {
                // Unwired groups try each candidate once with Failed; wired groups try bitmouse
                // candidates with Ok then Pending, then legacy ones with Timeout, so a candidate
                // flagged both gets three attempts.
                if (!group.Wired)
                {
                    attempts.Add((candidate, StatusCode.Failed));
                    continue;
                }

                if (!candidate.Bitmouse)
                {
                    continue;
                }

                attempts.Add((candidate, StatusCode.Ok));
                attempts.Add((candidate, StatusCode.Pending));
            }

            if (group.Wired)
            {
                attempts.AddRange(group.Candidates.Where(static c => c.Legacy).Select(static c => (c, StatusCode.Timeout)));
            }

            if (_lastRoutes.TryGetValue(group.PhysicalKey, out var lastKnown))
            {
                // The stable sort moves the cached path/route pair to the front; if that pair is
                // absent the order is unchanged.
                attempts = [.. attempts.OrderByDescending(a => a.Candidate.Path.Equals(lastKnown.Path, StringComparison.OrdinalIgnoreCase) && a.Route == lastKnown.Route)];
            }

            // One deadline covers the whole group; attempts reached after it passes fail without
            // calling readSample.
            var deadline = clock() + 3000L;
            if (CandidateSearch.TryFindFirst<(ProbeCandidate Candidate, StatusCode Route), PowerSample>(
                attempts,
                ((ProbeCandidate Candidate, StatusCode Route) attempt, int index, out PowerSample sample) =>
                {
                    sample = default;
                    var remaining = (int)Math.Max(0L, deadline - clock());
                    if (remaining <= 0)
                    {
                        return false;
                    }

                    // Each attempt gets an even share of the time left for itself and the attempts
                    // after it, at least 1 ms; e.g. 3000 ms left with four attempts gives 750 at
                    // index 0.
                    var budget = Math.Min(remaining, Math.Max(1, remaining / (attempts.Count - index)));
                    // A cached route in first place gets at least half the remaining time, so 750
                    // becomes 1500 in that example.
                    if (index == 0 && _lastRoutes.TryGetValue(group.PhysicalKey, out var cached) && cached.Path.Equals(attempt.Candidate.Path, StringComparison.OrdinalIgnoreCase) && cached.Route == attempt.Route)
                    {
                        budget = Math.Max(budget, remaining / 2);
                    }

                    log($"wired:probe key={group.PhysicalKey} wired={group.Wired} route={attempt.Route} budget={budget}ms candidate={attempt.Candidate.Path}");
                    PowerSample? result;
                    try
                    {
                        result = readSample(attempt.Candidate, attempt.Route, budget);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation propagates and ends the whole search; any other exception
                        // only fails this attempt.
                        log($"wired:probe error={ex.GetType().Name} {ex.Message}");
                        return false;
                    }

                    if (result is not { } value)
                    {
                        return false;
                    }

                    var percent = value.Percent;
                    // An out-of-range or sleeping sample counts as no match, so the next attempt
                    // is tried.
                    if (percent is < 0 or > 100 || value.Sleeping)
                    {
                        return false;
                    }

                    sample = value;
                    return true;
                },
                cancellationToken,
                onStart,
                out var found,
                out var foundSample))
            {
                _lastRoutes[group.PhysicalKey] = (found.Candidate.Path, found.Route);
                return new ProbeResult(group.PhysicalKey, found.Candidate.Path, found.Route, foundSample);
            }
        }

        return null;
    }

    internal static PowerSample? ReadSample(
        Action<byte[], int> write,
        Func<int, byte[]> read,
        Func<int> remaining,
        Action onStart,
        CancellationToken cancellationToken,
        Action<string> log)
    {
        // Register 7 supplies Percent and register 15 the charging flag; if either goes unanswered
        // the result is null, and charging is true only when register 15 reads exactly 1.
        var level = ReadRegister(7);
        if (!level.HasValue)
        {
            return null;
        }

        var charging = ReadRegister(15);
        if (!charging.HasValue)
        {
            return null;
        }

        return new PowerSample(level.Value, charging.GetValueOrDefault() == 1, false);

        int? ReadRegister(byte register)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // onStart runs before each register read; with no time left the read is skipped.
            onStart();
            if (remaining() <= 0)
            {
                return null;
            }

            var frame = ReceiverProtocol.BuildProbeFrame(register, false);
            log($"wired:tx reg=0x{register:X2} len={frame.Length} data={Convert.ToHexString(frame)}");
            write(frame, Math.Max(1, remaining()));
            while (remaining() > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Reads poll in slices of at most 100 ms, so cancellation and the deadline are
                    // rechecked between them; a TimeoutException just starts the next slice.
                    var response = read(Math.Max(1, Math.Min(100, remaining())));
                    if (!ReceiverProtocol.TryReadStatus(response, response.Length, register, out var value))
                    {
                        // Responses that do not parse for this register are skipped; the header
                        // check only picks which log line is written.
                        if (response.Length >= 6 && response[0] == 8 && response[1] == 114 && response[5] == register)
                        {
                            log($"wired:rx unparsed reg=0x{register:X2} len={response.Length} data={Convert.ToHexString(response)}");
                        }
                        else
                        {
                            log($"wired:rx skip len={response.Length} reg=0x{register:X2}");
                        }

                        continue;
                    }

                    log($"wired:rx reg=0x{register:X2} value={value} len={response.Length} data={Convert.ToHexString(response)}");
                    return value;
                }
                catch (TimeoutException)
                {
                }
            }

            log($"wired:rx timeout reg=0x{register:X2}");
            return null;
        }
    }
}
