/*
 * Paged query filters for parameters by value and name.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class ParameterQueryModel : PaginationRequest
    {
        public string Value { get; set; }
        public string Name { get; set; }
    }
}
