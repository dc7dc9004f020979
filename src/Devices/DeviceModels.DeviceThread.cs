using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MelroLia.Devices;

namespace Devices;

/// <summary>
/// The D4X device maps and the device thread: calls into the MelroLia component run one at a time
/// on one thread, and a caller waits up to DefaultTimeoutMs for its call.
/// </summary>
internal static partial class DeviceModels
{
	private static readonly ConcurrentDictionary<string, D4XDevice> devicesByKey;

	private static readonly ConcurrentDictionary<string, D4XDevice> boundDevicesByKey;

	private static readonly ConcurrentDictionary<string, ConcurrentQueue<DevicePacket>> queuesByKey;

	private static readonly BlockingCollection<Action> deviceWork = new();

	private static readonly Lazy<Thread> deviceThread = new(() =>
	{
		var thread = new Thread(() =>
		{
			foreach (Action work in deviceWork.GetConsumingEnumerable())
			{
				work();
			}
		}) { IsBackground = true, Name = "D4X device thread" };
		thread.Start();
		return thread;
	});

	/// <summary>
	/// Runs action on the device thread. False (Failed) when it threw; true with Queued when it is
	/// still running after DefaultTimeoutMs, in which case result is false.
	/// </summary>
	private static bool TryRunOnDeviceThread(string operation, Func<bool> action, out bool result, out SendOutcome outcome, out string error)
	{
		result = false;
		error = string.Empty;
		_ = deviceThread.Value;
		var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (!deviceWork.TryAdd(() =>
		{
			try
			{
				completion.SetResult(action());
			}
			catch (Exception ex)
			{
				completion.SetException(ex);
			}
		}))
		{
			outcome = SendOutcome.Dropped;
			error = operation;
			return false;
		}

		if (!completion.Task.Wait(DefaultTimeoutMs) && !completion.Task.IsCompleted)
		{
			outcome = SendOutcome.Queued;
			return true;
		}

		if (completion.Task.IsFaulted)
		{
			outcome = SendOutcome.Failed;
			error = operation + ": " + DescribeException(completion.Task.Exception!.InnerException!);
			return false;
		}

		result = completion.Task.Result;
		outcome = SendOutcome.Sent;
		return true;
	}
}
