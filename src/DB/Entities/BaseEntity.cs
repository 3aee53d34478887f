using System;

namespace GALREVAN.Identity.DB.Entities
{
    /// <summary>
    /// Application scope and audit columns shared by the application-scoped entities. InitCreate
    /// and InitUpdate stamp them and return the entity itself, so calls can be chained inside an
    /// Add or an assignment.
    /// </summary>
    public abstract class BaseEntity<T> where T : BaseEntity<T>
    {
        public Guid ApplicationId { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }

        /// <summary>
        /// Marks the entity as created now by actorId; both the created and modified columns get
        /// the same values. A null applicationId keeps the current one.
        /// </summary>
        public T InitCreate(Guid? applicationId, Guid? actorId = null)
        {
            InitUpdate(applicationId, actorId);
            CreatedByUserId = actorId;
            CreatedOnDate = LastModifiedOnDate;
            return (T)this;
        }

        /// <summary>
        /// Marks the entity as modified now by actorId. A null applicationId keeps the current one.
        /// </summary>
        public T InitUpdate(Guid? applicationId, Guid? actorId = null)
        {
            ApplicationId = applicationId ?? ApplicationId;
            LastModifiedByUserId = actorId;
            LastModifiedOnDate = DateTime.Now;
            return (T)this;
        }
    }
}
