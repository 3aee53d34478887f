/*
 * Carries the outcome of a password check: the status, plus the matching user and its id.
 */
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business.Services.Results
{
    public class VerifyPasswordResult
    {
        public Guid? UserId { get; set; }

        public IdmUser IdmUser { get; set; } = null!;
        public VerifyPasswordStatusEnum Status { get; set; }
    }
}
