namespace GALREVAN.Identity.Entities.Enums
{
    /// <summary>
    /// Where a navigation entry is shown; entries without a position are on the left sidebar.
    /// </summary>
    public enum PositionEnum
    {
        LEFT_SIDEBAR,
        RIGHT_SIDEBAR
    }

    public enum UserTypeEnum
    {
        Default
    }
}
