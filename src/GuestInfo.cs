/*
 * Holds a single guest count.
 */
namespace Brarovo.Front.Api.MiriZo
{
    public class GuestInfo
    {
        public int count { get; set; }
    }
}
