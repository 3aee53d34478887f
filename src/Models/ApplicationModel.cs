/*
 * Data shapes for applications: a shared base holding parent, name, code and description, a full
 * model that adds an id and timestamps, a paged query with optional filters, and separate create
 * and update payloads.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Enums;
using GALREVAN.Framework.Entities;
using GALREVAN.Identity.DB.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALREVAN.Identity.Business.Models
{
    public class BaseApplicationModel
    {
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }
    public class ApplicationModel : BaseApplicationModel, IIdEntity, ICodeEntity, INameEntity, IDescriptionEntity
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Both timestamps default to the local clock when the object is constructed, so a model
        /// built without them carries the object's creation time rather than that of any stored
        /// record.
        /// </summary>
        public DateTime? LastModifiedOnDate { get; set; } = DateTime.Now;
        public DateTime? CreatedOnDate { get; set; } = DateTime.Now;
    }

    public class ApplicationQueryModel : PaginationRequest
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public Guid? ParentId { get; set; }
    }

    public class ApplicationCreateModel: BaseApplicationModel
    {
        public Guid? Id { get; set; }
        public Guid? TemplateApp { get; set; }
    }

    public class ApplicationUpdateModel: BaseApplicationModel
    {
        public Guid Id { get; set; }
    }
}
