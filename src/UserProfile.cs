/*
 * First profile section, holding customer type, company, tax and identity numbers and address
 * fields, all as strings.
 */
namespace GALREVAN.Identity.Business
{
    public class UserProfile
    {
        public string CustomerType { get; set; }
        public string CompanyName { get; set; }

        public string TaxNo { get; set; }

        public string IDNumber { get; set; }

        public string Address { get; set; }

        public string Headquarters { get; set; }

        public string Districts { get; set; }

        public string Wards { get; set; }
    }
}
