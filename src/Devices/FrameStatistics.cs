namespace Devices;

/// <summary>
/// What one D4X channel saw between ResetChannel and TakeChannelSnapshot: valid frames queued,
/// frames refused (the last one kept), and the queued frames drained at the snapshot.
/// </summary>
internal readonly record struct FrameStatistics(int CandidateFrames, int NonCandidateFrames, int DiscardedAtClose, byte[]? LastNonCandidatePayload)
{
    public int ReceivedFrames => CandidateFrames + NonCandidateFrames;
}
