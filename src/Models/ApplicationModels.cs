/*
 * Holds the fields applications share: an optional parent id, plus name, code, description, image
 * URL and domains.
 */
using System;

namespace GALREVAN.Identity.Business
{
    public class BaseApplicationModel
    {
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string Domains { get; set; }
    }
}
