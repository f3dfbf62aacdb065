/*
 * Declares an empty internal class with no members.
 */
namespace DZQZ.SignBase
{
    class JavaImage
    {
    }
}
