/*
 * Adds no members, so it exposes only the base user fields.
 */
namespace GALREVAN.Identity.Business
{
    public class UserSimpleInfoResponseModel : UserBaseModel
    {
    }
}
