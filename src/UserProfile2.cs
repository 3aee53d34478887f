/*
 * Second profile section, with OrgId, OrgCode and OrgName strings.
 */
namespace GALREVAN.Identity.Business
{
    public class UserProfile2
    {
        public string OrgId { get; set; }
        public string OrgCode { get; set; }
        public string OrgName { get; set; }
    }
}
