/*
 * Application record with a required identifier and two timestamps.
 */
using GALREVAN.Framework.Entities;
using System;

namespace GALREVAN.Identity.Business
{
    public class ApplicationModel : BaseApplicationModel, IIdEntity, ICodeEntity, INameEntity, IDescriptionEntity
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Both timestamps default to local time at construction, not UTC, unless a caller
        /// overwrites them.
        /// </summary>
        public DateTime? LastModifiedOnDate { get; set; } = DateTime.Now;
        public DateTime? CreatedOnDate { get; set; } = DateTime.Now;
    }
}
