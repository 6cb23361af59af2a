/*
 * Supplies extension guards that throw ArgumentNullException for a null argument, or for strings
 * also an empty one, naming the argument and, when given, the calling member.
 */
using System;

namespace KeyStone.EventHub.Utility
{
    internal static class Guard
    {
        internal static void ThrowArgumentNullExceptionIfNullOrEmpty(this string target, string name, string member = "")
        {
            if (string.IsNullOrEmpty(target))
            {
                throw new ArgumentNullException(name, string.Format("'{0}' called with null or emtpy '{1}' argument", member, name));
            }
        }

        internal static void ThrowArgumentNullExceptionIfNull<T>(this T target, string name, string member = "")
        {
            // For a non-nullable value type T this comparison is always false, so only references
            // and empty nullable values throw.
            if (target == null)
            {
                throw new ArgumentNullException(name, string.Format("'{0}' called with null '{1}' argument", member, name));
            }
        }
    }
}
