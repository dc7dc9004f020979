/*
 * Exception carrying only a message string, passed straight to the base.
 */
namespace UsbCapture
{
    public sealed class FilterException : Exception
    {
        public FilterException(string message) : base(message) { }
    }
}
