#pragma warning disable IDISP004, IDISP002, IDISP001, IDISP006, CS8618, CS8603, CS1998, CA2208, CA1416, CA1806, CA1860, CA1860, CA1873, CA5394, CS4014, CS0612

namespace Localization2
{
    /// <summary>
    /// A lock shared between processes: held while the marker file is open without sharing.
    /// </summary>
    internal sealed class MarkerFileLock
    {
        private string _path;

        public MarkerFileLock(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Waits until no other process holds the file open; disposing the result releases it.
        /// </summary>
        public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
        {
            while (true)
            {
                try
                {
                    return new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
