using System;
using System.Collections.Generic;
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business;

public class BaseApiModel
{
    public Guid Id { get; set; }
    
    public string Name { get; set; }

    /// <summary>
    /// URL API
    /// </summary>
    public string ApiUrl { get; set; }

    /// <summary>
    /// HTTP Method
    /// </summary>
    public string HttpMethod { get; set; }

    /// <summary>
    /// Cho phép tất cả người dùng sử dụng
    /// </summary>
    public bool AllowAllUser { get; set; }

    /// <summary>
    /// Nhóm API
    /// </summary>
    public string GroupApi { get; set; }

    /// <summary>
    /// Trạng thái
    /// </summary>
    public bool Status { get; set; }
}

public class ApiModel:BaseApiModel
{
    public List<Guid> ListRoleId { get; set; }
    
    /// <summary>
    /// ID phần mềm
    /// </summary>
    public Guid ApplicationId { get; set; }
    
    /// <summary>
    /// Mô tả
    /// </summary>
    public string Description { get; set; }
}

public class ApiDetailModel : ApiModel
{
}

/// <summary>
/// Filters by exact URL and name; paging, sort, id and full-text fields come from
/// PaginationRequest.
/// </summary>
public class ApiQueryModel : PaginationRequest
{
    public string ApiUrl { get; set; }
    public string Name { get; set; }
}

public class ApiCreateModel : ApiModel
{
}

public class ApiUpdateModel : ApiModel
{
    /// <summary>
    /// Set to the creation time of the request model; UpdateToEntity sets the entity's own time
    /// again when it runs.
    /// </summary>
    public DateTime LastModifiedOnDate { get; set; } = DateTime.Now;

    /// <summary>
    /// Copies every editable field, so a field left empty in the request overwrites the stored
    /// value; ListRoleId and ApplicationId are not copied, because role links are stored apart from
    /// the endpoint.
    /// </summary>
    public void UpdateToEntity(GALREVAN.Identity.DB.Entities.IdmApi entity)
    {
        entity.ApiUrl = this.ApiUrl;
        entity.Name = this.Name;
        entity.HttpMethod = this.HttpMethod;
        entity.AllowAllUser = this.AllowAllUser;
        entity.Status = this.Status;
        entity.Description = this.Description;
        entity.GroupApi = this.GroupApi;
        entity.LastModifiedOnDate = DateTime.Now;
    }
}


public class ApiRoleModel
{
    public Guid ApiId { get; set; }
    
    /// <summary>
    /// ID role
    /// </summary>
    public Guid RoleId { get; set; }

    /// <summary>
    /// ID phần mềm
    /// </summary>
    public Guid ApplicationId { get; set; }
}

/// <summary>
/// Changes the endpoints one role may call in one application: the ids in the delete list are
/// unlinked and the ids in the add list are linked.
/// </summary>
public class ApiRoleUpdateModel
    {
        public List<Guid> ListAddApiId { get; set; }
        public List<Guid> ListDeleteApiId { get; set; }
        /// <summary>
        /// ID role
        /// </summary>
        public Guid RoleId { get; set; }

        /// <summary>
        /// ID phần mềm
        /// </summary>
        public Guid ApplicationId { get; set; }
    }
