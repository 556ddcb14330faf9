/*
 * Declares a class with no members, so its instances carry no data.
 */
namespace TelsaTec
{
    public class EmptyEntity
    {
    }
}
