/*
 * Declares the log level names; Error is the only level.
 */
namespace DiiBookUpdate
{
    public enum LogLevels
    {
        Error
    }
}
