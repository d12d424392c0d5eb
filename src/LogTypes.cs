/*
 * Declares the log categories; Update is the only category.
 */
namespace DiiBookUpdate
{
    public enum LogTypes
    {
        Update
    }
}
