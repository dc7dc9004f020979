#pragma warning disable IDISP004, IDISP002, IDISP001, IDISP006, CS8618, CS8603, CS1998, CA2208, CA1416, CA1806, CA1860, CA1860, CA1873, CA5394, CS4014, CS0612

namespace Localization2
{
    /// <summary>
    /// Only stores the path given to it.
    /// </summary>
    internal sealed class MarkerFileLock
    {
        private string _path;

        public MarkerFileLock(string path)
        {
            _path = path;
        }
    }
}
