/*
 * Keeps a set of tracked physical keys per async flow. BeginScope installs a fresh
 * case-insensitive set, and disposing its handle restores the previous set. Outside any scope,
 * Track does nothing and IsTracked returns false.
 */
using System.Threading;

namespace App.Codecs;

/// <summary>
/// 当前异步流程共享的物理键跟踪名单
/// </summary>
internal static class DeviceScope
{
	private sealed class ScopeHandle : IDisposable
	{
		private Action release;

		public ScopeHandle(Action action)
		{
			release = action;
		}

		public void Dispose()
		{
			// The exchange makes the restore run at most once, even when Dispose is called
			// repeatedly or concurrently.
			global::System.Threading.Interlocked.Exchange(ref release, null)?.Invoke();
		}
	}

	private static readonly AsyncLocal<HashSet<string>> trackedKeys = new AsyncLocal<HashSet<string>>();

	internal static IDisposable BeginScope()
	{
		HashSet<string> previous = trackedKeys.Value;
		trackedKeys.Value = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		return new ScopeHandle(delegate
		{
			trackedKeys.Value = previous;
		});
	}

	internal static void Track(string physicalKey)
	{
		trackedKeys.Value?.Add(physicalKey);
	}

	internal static bool IsTracked(string physicalKey)
	{
		return trackedKeys.Value?.Contains(physicalKey) ?? false;
	}
}
