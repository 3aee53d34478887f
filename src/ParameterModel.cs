/*
 * A parameter with a name, code and value plus a free-text description.
 */
namespace GALREVAN.Identity.Business
{
    public class ParameterModel : BaseParameterModel
    {
        public string Description { get; set; }
    }
}
