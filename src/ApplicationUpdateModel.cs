/*
 * Input for updating an application, identified by a required, non-nullable Id.
 */
using System;

namespace GALREVAN.Identity.Business
{
    public class ApplicationUpdateModel : BaseApplicationModel
    {
        public Guid Id { get; set;}
    }
}
