// IdmRoles, IdmRights and IdmUsers are the older names of the role, right and user tables,
// still used by IdmSeedDataHandler.
global using IdmRoles = GALREVAN.Identity.DB.Entities.IdmRole;
global using IdmRights = GALREVAN.Identity.DB.Entities.IdmRight;
global using IdmUsers = GALREVAN.Identity.DB.Entities.IdmUser;
// Some files import SystemApplication from GALREVAN.Identity.Entities or from no Identity
// namespace at all; it is one table.
global using SystemApplication = GALREVAN.Identity.DB.Entities.SystemApplication;
