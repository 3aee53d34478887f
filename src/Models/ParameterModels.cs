namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// A new system parameter; the id is assigned on save.
    /// </summary>
    public class ParameterCreateModel : ParameterModel
    {
    }

    public class ParameterUpdateModel : ParameterModel
    {
    }
}
