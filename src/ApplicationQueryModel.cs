/*
 * Paged query filters for applications by name, code and parent; each filter may be left null.
 */
using GALREVAN.Framework.Common;
using System;

namespace GALREVAN.Identity.Business
{
    public class ApplicationQueryModel : PaginationRequest
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public Guid? ParentId { get; set; }
    }
}
