using System;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.DB
{
    /// <summary>
    /// A named setting of one application; Code is unique within the application.
    /// </summary>
    public class SysParameter : BaseEntity<SysParameter>
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One recorded activity of a user, for ILogHandler.
    /// </summary>
    public class SysLog
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? UserId { get; set; }
        public string Action { get; set; }
        public string Description { get; set; }
        public DateTime CreatedOnDate { get; set; }
    }
}
