/*
 * Declares an empty internal class with no members or behavior.
 */
namespace client
{
    internal class list
    {
    }
}
