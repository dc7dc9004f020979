/*
 * Estimates remaining battery time from stored level history. EstimateAsync loads the last 30 days
 * of samples. GetEstimate then takes the newest unbroken discharge run from FindLatestDischargeRun
 * and divides its level drop by its duration. When that run is too short or too flat,
 * BlendedDischargeRate scans older windows for a usable rate instead. The percent-per-hour rate
 * divides the newest level to give hours left, and each failure path returns
 * BatteryEstimate.Unavailable with a localized reason and a sample count.
 */
using EasyBluetooth.Models;
using Localization;

namespace Core;

public sealed class BatteryEstimator
{
#region Public and internal API
    private readonly BatteryHistoryCache HistoryService;
    /// <summary>
    /// Smallest level drop, in percentage points, that a run needs to yield a rate.
    /// </summary>
    private const int MinimumDrop = 1;
    /// <summary>
    /// One sixth of an hour, that is 10 minutes; a shorter run yields no rate of its own.
    /// </summary>
    private const double MinimumHours = 0.16666666666666666;
    /// <summary>
    /// A gap longer than this between neighbouring samples ends a run.
    /// </summary>
    private const double SampleGapMinutes = 30;
    /// <summary>
    /// A run stops growing once it spans this many hours back from its newest sample, and it keeps
    /// the sample that crossed the limit.
    /// </summary>
    private const double WindowHours = 24;
    /// <summary>
    /// A newer sample more than this many points above the older one before it counts as charging
    /// and ends a run; e.g. 46 then 50 ends it, 46 then 49 does not.
    /// </summary>
    private const double ChargingReversal = 3;
    /// <summary>
    /// Caps how many older windows BlendedDischargeRate tries before it returns 0.
    /// </summary>
    private const double MinimumConfidenceSamples = 5;

    public BatteryEstimator(BatteryHistoryCache historyService)
    {
        HistoryService = historyService;
    }

    public async Task<BatteryEstimate> EstimateAsync(string connectionId, string deviceId, TimeSpan cacheWindow)
    {
        DateTimeOffset since = DateTimeOffset.Now.AddDays(-30);
        IReadOnlyList<BatteryHistorySample> samples = await HistoryService.GetHistoryAsync(connectionId, deviceId, since, null).ConfigureAwait(false);
        return GetEstimate(samples);
    }

    private static BatteryEstimate GetEstimate(IReadOnlyList<BatteryHistorySample> samples)
    {
        if (samples == null || samples.Count < 2)
        {
            // Two samples are the least that give a slope; a null list is reported as zero
            // samples.
            return BatteryEstimate.Unavailable(StringTable.BatteryNoDischargeSamples(), samples != null ? samples.Count : 0);
        }

        DischargeWindow segment = FindLatestDischargeRun(samples);
        if (segment == null)
        {
            return BatteryEstimate.Unavailable(StringTable.BatteryNoDischargeSegment(), samples.Count);
        }

        // The window is oldest first, so start minus end is the points lost, positive while
        // draining.
        int drop = segment.StartLevel - segment.EndLevel;
        double hours = (segment.EndTime - segment.StartTime).TotalHours;
        double rate;
        bool direct = false;
        // A charge rise or gap right after the newest sample leaves a one-sample run with drop 0
        // and hours 0, which lands here.
        if (drop < MinimumDrop || hours < MinimumHours)
        {
            double blended = BlendedDischargeRate(samples, segment, out direct);
            if (blended <= 0)
            {
                return BatteryEstimate.Unavailable(StringTable.BatteryInsufficientDischargeNow(), samples.Count);
            }

            rate = blended;
        }
        else
        {
            // Integer drop over double hours gives a double rate; e.g. 80% down to 70% over 2
            // hours gives 5 points per hour.
            rate = drop / hours;
        }

        // Continuing the example, 70 / 5 gives 14 hours; a newest level of 0 gives 0 hours and is
        // rejected below.
        double remainingHours = segment.CurrentLevel / rate;
        if (double.IsNaN(remainingHours) || double.IsInfinity(remainingHours) || remainingHours <= 0)
        {
            return BatteryEstimate.Unavailable(StringTable.BatteryInvalidCurrentRemainingCalculation(), samples.Count);
        }

        // Only the blended path sets direct to true, so the flag picks the blended status text;
        // Confidence is fixed at 1.0 for any available result.
        return new BatteryEstimate
        {
            IsAvailable = true,
            Status = direct ? StringTable.BatteryBlendedDischargeCalculated() : StringTable.BatteryBasedDirectDischarge(),
            SampleCount = segment.Samples.Count,
            CurrentBattery = segment.CurrentLevel,
            DischargeRatePercentPerHour = rate,
            RemainingTime = TimeSpan.FromHours(remainingHours),
            Confidence = 1.0
        };
    }

    /// <summary>
    /// Walks back through up to five consecutive windows older than the newest run and returns the
    /// first rate with enough drop and duration, setting direct; returns 0 when none qualifies.
    /// </summary>
    private static double BlendedDischargeRate(IReadOnlyList<BatteryHistorySample> input, DischargeWindow segment, out bool direct)
    {
        direct = false;
        List<BatteryHistorySample> ordered = [.. input.OrderByDescending(sample => sample.Timestamp)];

        // Anchors on the first newest-first sample whose time equals the run's newest time; with
        // no match there is nothing to scan from.
        int currentIndex = ordered.FindIndex(sample => sample.Timestamp == segment.EndTime);
        if (currentIndex < 0)
        {
            return 0;
        }

        int oldest = currentIndex + 1;
        for (int index = 0; oldest < ordered.Count && index < MinimumConfidenceSamples; index++)
        {
            int start = oldest;
            int end = oldest;
            // Grows the window toward older samples using the same three stop rules as
            // FindLatestDischargeRun, measuring the 24 hours from this window's newest sample.
            for (int current = oldest + 1; current < ordered.Count; current++)
            {
                BatteryHistorySample next = ordered[current];
                BatteryHistorySample currentSample = ordered[current - 1];
                if (currentSample.BatteryLevel > next.BatteryLevel + ChargingReversal)
                {
                    end = current - 1;
                    break;
                }

                TimeSpan gap = currentSample.Timestamp - next.Timestamp;
                if (gap.TotalMinutes > SampleGapMinutes)
                {
                    end = current - 1;
                    break;
                }

                DateTimeOffset lastTimestamp = ordered[start].Timestamp;
                TimeSpan span = lastTimestamp - next.Timestamp;
                if (span.TotalHours >= WindowHours)
                {
                    end = current;
                    break;
                }

                end = current;
            }

            // This list is newest first, so window[0] is newest; a window stopped at its first
            // step holds one sample and is skipped.
            List<BatteryHistorySample> window = [.. ordered.Skip(start).Take(end - start + 1)];
            if (window.Count >= 2)
            {
                // Oldest minus newest level; e.g. 70 at 10:00 and 60 at 12:00 give 10 points over
                // 2 hours, 5 per hour.
                int drop = window[^1].BatteryLevel - window[0].BatteryLevel;
                double hours = (window[0].Timestamp - window[^1].Timestamp).TotalHours;
                if (drop >= MinimumDrop && hours >= MinimumHours)
                {
                    direct = true;
                    return drop / hours;
                }
            }

            // end is never before start, so each pass moves at least one sample further back.
            oldest = end + 1;
        }

        return 0;
    }

    /// <summary>
    /// Walks back from the newest sample until a charge rise, a gap over 30 minutes or a 24-hour
    /// span, and returns null for fewer than two samples.
    /// </summary>
    private static DischargeWindow FindLatestDischargeRun(IReadOnlyList<BatteryHistorySample> input)
    {
        if (input.Count < 2)
        {
            return null;
        }

        List<BatteryHistorySample> ordered = [.. input.OrderByDescending(sample => sample.Timestamp)];
        BatteryHistorySample current = ordered[0];
        int oldest = 0;
        for (int index = 1; index < ordered.Count; index++)
        {
            BatteryHistorySample older = ordered[index];
            BatteryHistorySample previous = ordered[index - 1];
            if (previous.BatteryLevel > older.BatteryLevel + ChargingReversal)
            {
                // The older sample precedes the charge, so the run ends at the newer one.
                oldest = index - 1;
                break;
            }

            TimeSpan gap = previous.Timestamp - older.Timestamp;
            if (gap.TotalMinutes > SampleGapMinutes)
            {
                oldest = index - 1;
                break;
            }

            if ((current.Timestamp - older.Timestamp).TotalHours >= WindowHours)
            {
                oldest = index;
                break;
            }

            oldest = index;
        }

        // Keeps the newest oldest+1 samples and puts them in ascending time, so index 0 is the
        // run's start.
        List<BatteryHistorySample> segment = [.. ordered.Take(oldest + 1).OrderBy(sample => sample.Timestamp)];
        return new DischargeWindow
        {
            Samples = segment,
            StartTime = segment[0].Timestamp,
            EndTime = segment[^1].Timestamp,
            StartLevel = segment[0].BatteryLevel,
            EndLevel = segment[^1].BatteryLevel,
            CurrentLevel = segment[^1].BatteryLevel
        };
    }
#endregion
#region Private methods
    /// <summary>
    /// One run in ascending time; EndLevel and CurrentLevel both come from the newest sample.
    /// </summary>
    private sealed class DischargeWindow
    {
        public List<BatteryHistorySample> Samples { get; set; } = [];
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public int StartLevel { get; set; }
        public int EndLevel { get; set; }
        public int CurrentLevel { get; set; }
    }
#endregion
}

public sealed class BatteryEstimate
{
    public bool IsAvailable { get; set; }
    public string Status
    {
        get => DisplayStatus;
        set => DisplayStatus = value;
    }
    public int SampleCount { get; set; }
    public int CurrentBattery { get; set; }
    public double DischargeRatePercentPerHour { get; set; }
    public TimeSpan RemainingTime { get; set; }
    public double Confidence { get; set; }

    private string DisplayStatus = string.Empty;

    /// <summary>
    /// Zeroes every number so callers can read the fields without checking IsAvailable first.
    /// </summary>
    public static BatteryEstimate Unavailable(string status, int sampleCount) => new()
    {
        IsAvailable = false,
        Status = status,
        SampleCount = sampleCount,
        CurrentBattery = 0,
        DischargeRatePercentPerHour = 0,
        RemainingTime = TimeSpan.Zero,
        Confidence = 0
    };
}
