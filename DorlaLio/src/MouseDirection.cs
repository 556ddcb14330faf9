/*
 * Enumerates direction modes: horizontal, vertical, both together, or none.
 */
namespace DorlaLio
{
    public enum MouseDirection
    {
        Herizontal,
        Vertical,
        H_and_V,
        None
    }
}
