/*
 * Declares an empty public class with no members or behavior.
 */
namespace SqlHelperLB
{
    public class SqlHelperMarker
    {
    }
}
