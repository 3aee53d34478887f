/*
 * Third profile section, which has no members and carries no data.
 */
namespace GALREVAN.Identity.Business
{
    public class UserProfile3
    {
    }
}
