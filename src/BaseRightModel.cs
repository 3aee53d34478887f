/*
 * Shared right fields: a code and a name, both strings with no length limits.
 */
using System.ComponentModel.DataAnnotations;
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class BaseRightModel : BaseModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
