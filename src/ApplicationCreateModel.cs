/*
 * Input for creating an application; both the identifier and the template application are
 * optional.
 */
using GALREVAN.Framework.Common;
using System;

namespace GALREVAN.Identity.Business
{
    public class ApplicationCreateModel : BaseApplicationModel
    {
        public Guid? Id { get; set; }
        public Guid? TemplateApp { get; set; }
    }
}
