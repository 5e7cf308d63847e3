/*
 * Declares CursorExtensions, a class whose only member is an empty public constructor.
 */
namespace PriviNix.Utilities
{
    public class CursorExtensions
    {
        public CursorExtensions()
        {
        }
    }
}
