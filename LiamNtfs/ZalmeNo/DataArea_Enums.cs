/*
 * Declares an empty class, with no members, in the ZalmeNo namespace.
 */
namespace ZalmeNo
{
    public class DataArea_Enums
    {
    }
}
