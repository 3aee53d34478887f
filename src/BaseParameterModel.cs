/*
 * Shared parameter fields: a name, a code and a value, all stored as plain strings.
 */
using System.ComponentModel.DataAnnotations;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;

namespace GALREVAN.Identity.Business
{
    public class BaseParameterModel : BaseModel
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Value { get; set; }
    }
}
