/*
 * Declares a fixed menu tree as public static BsdNavigation objects, grouped into nested classes
 * that each hold top-level entries and their children. A child names its parent by setting
 * ParentCode to the parent's Code, and every Code in this file is distinct. Group entries leave
 * UrlRewrite empty and set HasChild, while entries that open a page carry a route. Access is given
 * as hexadecimal strings built from Consts values or int literals, either as a RightCodeObj list
 * or as a single RightCode. Children read Root.Code in their initializers, so each Root is
 * declared first, because C# runs a class's static field initializers in textual order.
 */
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.Identity.Business.Constants.NavigationsContants;

/// <summary>
/// NavigationList holds no fields of its own; it only namespaces the nested groups, so an entry is
/// reached as NavigationList.AdminManagement.Root, for example.
/// </summary>
public class NavigationList
{
    /// <summary>
    /// System administration group: one level-1 root and seven leaf entries beneath it, each
    /// guarded by a single admin right.
    /// </summary>
    public class AdminManagement
    {
        /// <summary>
        /// The root's RightCodeObj holds exactly the six rights its children use, so a child with a
        /// new right needs that right added here as well. ToString("X") writes a value as uppercase
        /// hexadecimal, so an int of 255 would become "FF"; the stored codes are these strings, not
        /// the numbers.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            Name = "Quản trị hệ thống",
            Code = "menu.admin-management.root",
            IconClass = "fas fa-cogs",
            LanguageCode = "menu.admin-management.root",
            UrlRewrite = "",
            HasChild = true,
            c_level = 1,
            Order = 999, IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_USER.ToString("X"),
                Consts.ADMIN_ROLE.ToString("X"),
                Consts.ADMIN_RIGHT.ToString("X"),
                Consts.ADMIN_NAV.ToString("X"),
                Consts.ADMIN_SYSPARAM_CATEGORY.ToString("X"),
                Consts.ADMIN_SYSPARAM.ToString("X")
            }
        };

        /// <summary>
        /// Leaf for the route base/users. It shares Name, LanguageCode, icon, right and Order 9
        /// with UsersMng, so only Code and UrlRewrite tell the two apart.
        /// </summary>
        public static BsdNavigation UserBaseMng = new()
        {
            ParentCode = Root.Code,
            Name = "Users",
            Code = "menu.admin-management.base-users",
            IconClass = "fas fa-users",
            LanguageCode = "menu.admin-management.users",
            UrlRewrite = "base/users",
            HasChild = false,
            Order = 9,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_USER.ToString("X")
            }
        };

        /// <summary>
        /// Leaf for admin-management/users, guarded only by ADMIN_USER. Like every child here it
        /// reads Root.Code during static initialization, which works because Root is declared above
        /// it.
        /// </summary>
        public static BsdNavigation UsersMng = new()
        {
            ParentCode = Root.Code,
            Name = "Users",
            Code = "menu.admin-management.users",
            IconClass = "fas fa-users",
            LanguageCode = "menu.admin-management.users",
            UrlRewrite = "admin-management/users",
            HasChild = false,
            Order = 9, IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_USER.ToString("X")
            }
        };
        /// <summary>
        /// Leaf for admin-management/role, guarded by ADMIN_ROLE. The Order values 9, 20 and 35 of
        /// the users, roles and navigations entries reappear on their counterparts in
        /// AdminMngAdvance.
        /// </summary>
        public static BsdNavigation RolesMng = new()
        {
            ParentCode = Root.Code,
            Name = "Roles",
            Code = "menu.admin-management.roles",
            IconClass = "fas fa-user-tag",
            LanguageCode = "menu.admin-management.roles",
            UrlRewrite = "admin-management/role",
            HasChild = false,
            Order = 20, IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_ROLE.ToString("X")
            }
        };

        /// <summary>
        /// Leaf for the navigations route, guarded by ADMIN_NAV; its Code and LanguageCode are the
        /// same string, as with most entries in this file.
        /// </summary>
        public static BsdNavigation NavigationsMng = new()
        {
            ParentCode = Root.Code,
            Name = "Navigations",
            Code = "menu.admin-management.navigations",
            IconClass = "fas fa-bars",
            LanguageCode = "menu.admin-management.navigations",
            UrlRewrite = "admin-management/navigations",
            HasChild = false,
            Order = 35, IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_NAV.ToString("X")
            }
        };

        /// <summary>
        /// Leaf for admin-management/sys-application. It is the only child of this root that
        /// carries ADMIN_RIGHT, which is why that right appears in Root's list.
        /// </summary>
        public static BsdNavigation ApplicationsMng = new()
        {
            ParentCode = Root.Code,
            Name = "Applications",
            Code = "menu.admin-management.application",
            IconClass = "fas fa-rocket",
            LanguageCode = "menu.admin-management.application",
            UrlRewrite = "admin-management/sys-application",
            HasChild = false,
            Order = 78,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_RIGHT.ToString("X")
            }
        };

        /// <summary>
        /// Leaf for system parameter categories, guarded by ADMIN_SYSPARAM_CATEGORY. Its Name
        /// matches SysParamMng's, so the two differ only by Code, LanguageCode, icon, route and
        /// right.
        /// </summary>
        public static BsdNavigation SysParamCategoryMng = new()
        {
            ParentCode = Root.Code,
            Name = "System parameter",
            Code = "menu.admin-management.system-parameter-categories",
            IconClass = "fas fa-toolbox",
            LanguageCode = "menu.admin-management.system-parameter-categories",
            UrlRewrite = "admin-management/sys-param-category",
            HasChild = false,
            Order = 93,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_SYSPARAM_CATEGORY.ToString("X")
            }
        };

        /// <summary>
        /// Leaf for admin-management/sys-param with Order 99, the highest in this group.
        /// FilenetMng.Labels uses the route admin-management/sys-param/labels beneath this one,
        /// under a different parent, and asks for the same ADMIN_SYSPARAM right.
        /// </summary>
        public static BsdNavigation SysParamMng = new()
        {
            ParentCode = Root.Code,
            Name = "System parameter",
            Code = "menu.admin-management.system-parameter",
            IconClass = "fas fa-tools",
            LanguageCode = "menu.admin-management.system-parameter",
            UrlRewrite = "admin-management/sys-param",
            HasChild = false,
            Order = 99,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_SYSPARAM.ToString("X")
            }
        };
    }

    /// <summary>
    /// Parallel admin group whose three leaves open advance-view routes. Their Codes and
    /// LanguageCodes carry an advance suffix, so they differ from the AdminManagement entries they
    /// mirror.
    /// </summary>
    public class AdminMngAdvance
    {
        /// <summary>
        /// Order 9997 sorts this root after AdminManagement.Root, which has 999. Its RightCodeObj
        /// repeats the user, role, right and menu rights of AdminManagement.Root, its children's.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            Name = "Quản trị hệ thống - advance",
            Code = "menu.admin-management.adv",
            IconClass = "fas fa-cogs",
            LanguageCode = "menu.admin-management.adv",
            UrlRewrite = "",
            HasChild = true,
            c_level = 1,
            Order = 9997,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_USER.ToString("X"),
                Consts.ADMIN_ROLE.ToString("X"),
                Consts.ADMIN_RIGHT.ToString("X"),
                Consts.ADMIN_NAV.ToString("X")
            }
        };

        /// <summary>
        /// Counterpart of AdminManagement.UsersMng with the same right and Order 9, but its own
        /// Code, LanguageCode and advance route.
        /// </summary>
        public static BsdNavigation UsersMng = new()
        {
            ParentCode = Root.Code,
            Name = "Users",
            Code = "menu.admin-management.users-advance",
            IconClass = "fas fa-users",
            LanguageCode = "menu.admin-management.users-advance",
            UrlRewrite = "admin-management/users-advance-view",
            HasChild = false,
            Order = 9,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_USER.ToString("X")
            }
        };

        /// <summary>
        /// Roles counterpart in the advance group, guarded by ADMIN_ROLE with Order 20.
        /// </summary>
        public static BsdNavigation RolesMng = new()
        {
            ParentCode = Root.Code,
            Name = "Roles",
            Code = "menu.admin-management.roles-advance",
            IconClass = "fas fa-user-tag",
            LanguageCode = "menu.admin-management.roles-advance",
            UrlRewrite = "admin-management/roles-advance-view",
            HasChild = false,
            Order = 20,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_ROLE.ToString("X")
            }
        };

        /// <summary>
        /// Navigations counterpart, guarded by ADMIN_NAV with Order 35; the last leaf of this
        /// group.
        /// </summary>
        public static BsdNavigation NavigationsMng = new()
        {
            ParentCode = Root.Code,
            Name = "Navigations",
            Code = "menu.admin-management.navigation-advance",
            IconClass = "fas fa-bars",
            LanguageCode = "menu.admin-management.navigation-advance",
            UrlRewrite = "admin-management/navigations-advance-view",
            HasChild = false,
            Order = 35,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_NAV.ToString("X")
            }
        };
    }

    /// <summary>
    /// Catalog group. Its root is the parent of the four entries declared here and also of
    /// PIMNavs.Root, which names it by the literal string rather than by Root.Code.
    /// </summary>
    public class BaseNavs
    {
        /// <summary>
        /// RightCodeObj gathers the rights of the entries beneath this root, including the numeric
        /// codes of PIMNavs: 59153, 59169 and 59185 appear in PIMNavs.Root as well. These int
        /// literals are formatted with "X" just like the Consts values, so they yield the same kind
        /// of hexadecimal string.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            Name = "Danh mục hệ thống",
            Code = "menu.catalog-manager",
            IconClass = "anticon anticon-database",
            LanguageCode = "menu.catalog-manager",
            UrlRewrite = "",
            HasChild = true,
            c_level = 1,
            Order = 98,
            IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.CATALOG_CUSTOMER_GROUP.ToString("X"),
                Consts.VOUCHER_MANAGEMENT_BANK_ACCOUNT.ToString("X"),
                Consts.CATALOG.ToString("X"),
                59153.ToString("X"),
                59169.ToString("X"),
                59185.ToString("X"),
                59217.ToString("X"),
                59233.ToString("X")
            }
        };

        /// <summary>
        /// Level-2 leaf under the catalog root, guarded by CATALOG. It sets LanguageCode, which
        /// CustomerGroup, ResBankAccount and ResCustomerSupplier leave out.
        /// </summary>
        public static BsdNavigation DepartmentGroup = new()
        {
            ParentCode = Root.Code,
            Name = "Danh mục phòng ban",
            Code = "menu.catalog-manager.department-group",
            IconClass = "fas fa-list-alt",
            LanguageCode = "menu.catalog-manager.department-group",
            UrlRewrite = "base/base-category/department-group",
            c_level = 2,
            Order = 248,
            IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.CATALOG.ToString("X")
            }
        };

        /// <summary>
        /// Attaches to the catalog root through the literal "menu.catalog-manager" rather than
        /// Root.Code. The two are equal now, but a change to Root.Code would not reach this string.
        /// It uses the single-string RightCode instead of a list.
        /// </summary>
        public static BsdNavigation CustomerGroup = new()
        {
            ParentCode = "menu.catalog-manager",
            Name = "Nhóm khách hàng",
            Code = "menu.catalog-manager.customer-group",
            IconClass = "",
            UrlRewrite = "base/base-category/customer-group",
            c_level = 2,
            Order = 238,
            IsActive = true,
            RightCode = Consts.CATALOG_CUSTOMER_GROUP.ToString("X")
        };
        
        /// <summary>
        /// Its Code and route are in the voucher-management namespace, yet ParentCode sets its
        /// parent to the catalog root regardless of that prefix.
        /// </summary>
        public static BsdNavigation ResBankAccount = new()
        {
            ParentCode = Root.Code,
            Name = "Tài khoản ngân hàng",
            Code = "menu.voucher-management.res-bank-account",
            IconClass = "",
            UrlRewrite = "voucher-management/res-bank-account",
            c_level = 2,
            Order = 200,
            IsActive = true,
            RightCode = Consts.VOUCHER_MANAGEMENT_BANK_ACCOUNT.ToString("X")
        };

        /// <summary>
        /// Partner list under the catalog root, guarded by a single RightCode. With Orders 200,
        /// 234, 238 and 248, the four children here keep widely spaced numbers.
        /// </summary>
        public static BsdNavigation ResCustomerSupplier = new()
        {
            ParentCode = Root.Code,
            Name = "Đối tác",
            Code = "menu.catalog-manager.res-partner.customer-supplier",
            IconClass = "",
            UrlRewrite = "catalog/res-partner/customer-supplier",
            c_level = 2,
            Order = 234,
            IsActive = true,
            RightCode = Consts.VOUCHER_MANAGEMENT_BANK_ACCOUNT.ToString("X")
        };
    }

    /// <summary>
    /// File and folder group. The root and all three children set PositionObj to
    /// PositionEnum.RIGHT_SIDEBAR, where most other groups leave PositionObj unset.
    /// </summary>
    public class FileMng
    {
        /// <summary>
        /// Group root with an empty route and HasChild set. All three children are guarded by
        /// FILENET_FOLDER_ORGANIZATION, the only right named in this list.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            Name = "Hồ sơ tài liệu",
            Code = "menu.file-management.root",
            IconClass = "fas fa-folder",
            LanguageCode = "menu.filenet-management.root",
            UrlRewrite = "",
            HasChild = true,
            PositionObj = PositionEnum.RIGHT_SIDEBAR,
            c_level = 1,
            Order = 80,
            IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.FILENET_FOLDER_ORGANIZATION.ToString("X"),
                Consts.FILENET_FOLDER_ORGANIZATION.ToString("X")
            }
        };

        /// <summary>
        /// The folder view by roles, a level-2 entry under the file-management root.
        /// </summary>
        public static BsdNavigation FileFolderByRoles = new()
        {
            ParentCode = Root.Code,
            Name = "Hồ sơ/tài liệu theo quyền hạn",
            Code = "menu.file-management.file-folder-master.folder",
            IconClass = "fas fa-folder",
            LanguageCode = "menu.file-management.file-folder-master.folder",
            UrlRewrite = "file-management/file-folder-master/FOLDER",
            PositionObj = PositionEnum.RIGHT_SIDEBAR,
            c_level = 2,
            Order = 14,
            IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.FILENET_FOLDER_ORGANIZATION.ToString("X")
            }
        };

        /// <summary>
        /// The last segment of UrlRewrite, ORGANIZATION, is upper case like FOLDER and PROJECT in
        /// the sibling routes. The three entries share one route prefix and differ only in that
        /// segment.
        /// </summary>
        public static BsdNavigation FileFolderOrganization = new()
        {
            ParentCode = Root.Code,
            Name = "Hồ sơ/tài liệu theo tổ chức",
            Code = "menu.file-management.file-folder-master.organization",
            IconClass = "fas fa-sitemap",
            LanguageCode = "menu.file-management.file-folder-master.organization",
            UrlRewrite = "file-management/file-folder-master/ORGANIZATION",
            PositionObj = PositionEnum.RIGHT_SIDEBAR,
            c_level = 2,
            Order = 15,
            IsActive = true,
            RightCode = Consts.FILENET_FOLDER_ORGANIZATION.ToString("X")
        };

        /// <summary>
        /// Project folder view, the last of the three children with Orders 14, 15 and 20; it uses
        /// the single RightCode form.
        /// </summary>
        public static BsdNavigation FileFolderProject = new()
        {
            ParentCode = Root.Code,
            Name = "Hồ sơ/tài liệu theo dự án",
            Code = "menu.file-management.file-folder-master.project",
            IconClass = "fas fa-project-diagram",
            LanguageCode = "menu.file-management.file-folder-master.project",
            UrlRewrite = "file-management/file-folder-master/PROJECT",
            PositionObj = PositionEnum.RIGHT_SIDEBAR,
            c_level = 2,
            Order = 20,
            IsActive = true,
            RightCode = Consts.FILENET_FOLDER_ORGANIZATION.ToString("X")
        };
    }

    /// <summary>
    /// Archive catalog group built as a two-level subtree: Root holds two record leaves plus
    /// RootCategories, and RootCategories holds five catalog leaves. RootCategories reads Root.Code
    /// and the later leaves read RootCategories.Code, so the declaration order Root,
    /// RootCategories, then its children must be kept.
    /// </summary>
    public class FilenetMng
    {
        /// <summary>
        /// Root's seven rights are the union of its leaves' rights: ARCHIVE_RECORD_COLLECTION and
        /// FILENET_ARCHIVE_RECORD for the two direct leaves, and the other five for the leaves
        /// under RootCategories.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            Name = "Hồ sơ tài liệu",
            Code = "menu.filenet-management.root",
            IconClass = "fas fa-book",
            LanguageCode = "menu.filenet-management.root",
            UrlRewrite = "",
            HasChild = true,
            c_level = 1,
            Order = 65,
            RightCodeObj = new List<string>
            {
                Consts.CATALOG.ToString("X"),
                Consts.FILENET_METADATA.ToString("X"),
                Consts.FILENET_ARRCHIVE_TYPE.ToString("X"),
                Consts.FILENET_ARCHIVAL_FOND.ToString("X"),
                Consts.ARCHIVE_RECORD_COLLECTION.ToString("X"),
                Consts.FILENET_ARCHIVE_RECORD.ToString("X"),
                Consts.ADMIN_SYSPARAM.ToString("X")
            }
        };

        /// <summary>
        /// Direct leaf of Root, Order 7, guarded by ARCHIVE_RECORD_COLLECTION.
        /// </summary>
        public static BsdNavigation RecordCollection = new()
        {
            ParentCode = Root.Code,
            Name = "Danh mục mục lục hồ sơ",
            Code = "menu.filenet-management.record-collection",
            IconClass = "fas fa-list-alt",
            LanguageCode = "menu.filenet-management.record-collection",
            UrlRewrite = "catalog/filenet-record-collection",
            c_level = 2,
            Order = 7,
            RightCodeObj = new List<string>
            {
                Consts.ARCHIVE_RECORD_COLLECTION.ToString("X")
            }
        };

        /// <summary>
        /// Direct leaf of Root, Order 10, guarded by FILENET_ARCHIVE_RECORD. If siblings are sorted
        /// by ascending Order, the record collection entry with 7 comes before it.
        /// </summary>
        public static BsdNavigation Record = new()
        {
            ParentCode = Root.Code,
            Name = "Danh mục hồ sơ",
            Code = "menu.filenet-management.record",
            IconClass = "fas fa-book",
            LanguageCode = "menu.filenet-management.record",
            UrlRewrite = "catalog/filenet-records",
            c_level = 2,
            Order = 10,
            RightCodeObj = new List<string>
            {
                Consts.FILENET_ARCHIVE_RECORD.ToString("X")
            }
        };

        /// <summary>
        /// Intermediate container: ParentCode makes it a child of Root, while HasChild and the
        /// empty route mark it as a group. Its RightCodeObj repeats Root's seven-item list, which
        /// covers the five leaves below it.
        /// </summary>
        public static BsdNavigation RootCategories = new()
        {
            ParentCode = Root.Code,
            Name = "Hồ sơ tài liệu",
            Code = "menu.filenet-management.categories",
            IconClass = "fas fa-book",
            LanguageCode = "menu.filenet-management.categories",
            UrlRewrite = "",
            HasChild = true,
            c_level = 1,
            Order = 65,
            RightCodeObj = new List<string>
            {
                Consts.CATALOG.ToString("X"),
                Consts.FILENET_METADATA.ToString("X"),
                Consts.FILENET_ARRCHIVE_TYPE.ToString("X"),
                Consts.FILENET_ARCHIVAL_FOND.ToString("X"),
                Consts.ARCHIVE_RECORD_COLLECTION.ToString("X"),
                Consts.FILENET_ARCHIVE_RECORD.ToString("X"),
                Consts.ADMIN_SYSPARAM.ToString("X")
            }
        };
        
        /// <summary>
        /// Organization catalog leaf under RootCategories, guarded by CATALOG. Its Code is in the
        /// catalog-manager namespace, but its parent is the archive categories node.
        /// </summary>
        public static BsdNavigation Org = new()
        {
            ParentCode = RootCategories.Code,
            Name = "organization",
            Code = "menu.catalog-manager.organization",
            IconClass = "fas fa-address-book",
            LanguageCode = "menu.catalog-manager.organization",
            UrlRewrite = "base/base-category/organization",
            HasChild = false,
            Order = 88,
            RightCodeObj = new List<string>
            {
                Consts.CATALOG.ToString("X")
            }
        };

        /// <summary>
        /// Metadata leaf under RootCategories, Order 99, guarded by FILENET_METADATA.
        /// </summary>
        public static BsdNavigation Metadata = new()
        {
            ParentCode = RootCategories.Code,
            Name = "Danh mục metadata",
            Code = "menu.filenet-management.metadata",
            IconClass = "far fa-bookmark",
            LanguageCode = "menu.filenet-management.metadata",
            UrlRewrite = "file-management/metadata-class",
            c_level = 2,
            Order = 99,
            RightCodeObj = new List<string>
            {
                Consts.FILENET_METADATA.ToString("X")
            }
        };

        /// <summary>
        /// Keeps the admin-management Code, LanguageCode and route but sits under RootCategories
        /// through ParentCode. It requires ADMIN_SYSPARAM, which RootCategories and Root also list.
        /// </summary>
        public static BsdNavigation Labels = new()
        {
            ParentCode = RootCategories.Code,
            Name = "Nhãn trong hệ thống",
            Code = "menu.admin-management.system-parameter-labels",
            IconClass = "fas fa-tags",
            LanguageCode = "menu.admin-management.system-parameter-labels",
            UrlRewrite = "admin-management/sys-param/labels",
            c_level = 2,
            Order = 99,
            RightCodeObj = new List<string>
            {
                Consts.ADMIN_SYSPARAM.ToString("X")
            }
        };

        /// <summary>
        /// Archive type leaf with Order 3, the smallest among RootCategories' children, guarded by
        /// FILENET_ARRCHIVE_TYPE.
        /// </summary>
        public static BsdNavigation ArchiveType = new()
        {
            ParentCode = RootCategories.Code,
            Name = "Danh mục loại hình tài liệu",
            Code = "menu.filenet-management.archive-type",
            IconClass = "fas fa-archive",
            LanguageCode = "menu.filenet-management.archive-type",
            UrlRewrite = "catalog/filenet-archive-type",
            c_level = 2,
            Order = 3,
            RightCodeObj = new List<string>
            {
                Consts.FILENET_ARRCHIVE_TYPE.ToString("X")
            }
        };

        /// <summary>
        /// Archival fond leaf, Order 5, guarded by FILENET_ARCHIVAL_FOND; the last entry in this
        /// group.
        /// </summary>
        public static BsdNavigation ArchivalFond = new()
        {
            ParentCode = RootCategories.Code,
            Name = "Danh mục phông lưu trữ",
            Code = "menu.filenet-management.archival-fond",
            IconClass = "fas fa-font",
            LanguageCode = "menu.filenet-management.archival-fond",
            UrlRewrite = "catalog/filenet-archival-fond",
            c_level = 2,
            Order = 5,
            RightCodeObj = new List<string>
            {
                Consts.FILENET_ARCHIVAL_FOND.ToString("X")
            }
        };
    }

    /// <summary>
    /// Human resources group: one root and one staff-records leaf.
    /// </summary>
    public class HRNavs
    {
        /// <summary>
        /// The root lists ten general action rights such as RIGHT_QUERY, RIGHT_CREATE and
        /// RIGHT_APPROVAL rather than feature-specific ones. Its only child needs RIGHT_GRANTED,
        /// which is among them.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            Name = "Tiền lương bảo hiểm",
            Code = "menu.hr-management",
            IconClass = "anticon anticon-user",
            LanguageCode = "menu.hr-management",
            UrlRewrite = "",
            HasChild = true,
            c_level = 1,
            Order = 30,
            IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.RIGHT_GRANTED.ToString("X"),
                Consts.RIGHT_QUERY.ToString("X"),
                Consts.RIGHT_CREATE.ToString("X"),
                Consts.RIGHT_MODIFY.ToString("X"),
                Consts.RIGHT_VISIBLE.ToString("X"),
                Consts.RIGHT_DELETE.ToString("X"),
                Consts.RIGHT_REVIEW.ToString("X"),
                Consts.RIGHT_APPROVAL.ToString("X"),
                Consts.RIGHT_CONFIRM.ToString("X"),
                Consts.RIGHT_GroupVisible.ToString("X")
            }
        };

        /// <summary>
        /// Staff records leaf at hr-management/summary/staff, level 2, Order 7.
        /// </summary>
        public static BsdNavigation HRManagementSummaryStaff = new()
        {
            ParentCode = Root.Code,
            Name = "Hồ sơ nhân sự",
            Code = "menu.hr-management.summary.staff",
            IconClass = "fas fa-list-alt",
            LanguageCode = "menu.hr-management.summary.staff",
            UrlRewrite = "hr-management/summary/staff",
            c_level = 2,
            Order = 7,
            IsActive = true,
            RightCodeObj = new List<string>
            {
                Consts.RIGHT_GRANTED.ToString("X")
            }
        };
    }

    /// <summary>
    /// Language administration group holding a single entry.
    /// </summary>
    public class LanguageMng
    {
        /// <summary>
        /// Level-1 entry with no ParentCode and neither RightCode nor RightCodeObj, so no right
        /// code is attached to it here. It sets HasChild yet also has its own route, and no entry
        /// in this file names its Code as ParentCode.
        /// </summary>
        public static BsdNavigation LanguageManagement = new()
        {
            Name = "language-management",
            Code = "menu.language-management.root",
            IconClass = "anticon anticon-database",
            LanguageCode = "menu.language-management.root",
            UrlRewrite = "language-management",
            HasChild = true,
            c_level = 1,
            Order = 926,
            IsActive = true
        };
    }

    /// <summary>
    /// License group: a validator entry and a license management entry with two children, none of
    /// which carries a right code.
    /// </summary>
    public class LicenseMngNavs
    {
        /// <summary>
        /// Stand-alone level-1 leaf, Order 100, routed to license/license-validator.
        /// </summary>
        public static BsdNavigation LicenseValidator = new()
        {
            Name = "license-validator",
            Code = "menu.license-management.validator",
            IconClass = "fa fa-check-square-o",
            LanguageCode = "menu.license-management.validator",
            UrlRewrite = "license/license-validator",
            HasChild = false,
            c_level = 1,
            Order = 100,
            IsActive = true
        };

        /// <summary>
        /// Level-1 parent, Order 200, that also has its own route. LicenseManagementCreateNew and
        /// LicenseManagementTemplate attach to it through its Code, so it must stay declared above
        /// them.
        /// </summary>
        public static BsdNavigation LicenseManagement = new()
        {
            Name = "license-management",
            Code = "menu.license-management.license-management",
            IconClass = "fa fa-id-card-o",
            LanguageCode = "menu.license-management.license-management",
            UrlRewrite = "license/license-management",
            HasChild = true,
            c_level = 1,
            Order = 200,
            IsActive = true
        };

        /// <summary>
        /// Child of LicenseManagement. Its Order 210 continues from the parent's 200, as the
        /// template's 220 does.
        /// </summary>
        public static BsdNavigation LicenseManagementCreateNew = new()
        {
            ParentCode = LicenseManagement.Code,
            Name = "license-management-new",
            Code = "menu.license-management.license-management-new",
            IconClass = "fa fa-plus-square",
            LanguageCode = "menu.license-management.license-management-new",
            UrlRewrite = "license/license-management-new",
            HasChild = false,
            c_level = 2,
            Order = 210,
            IsActive = true
        };

        /// <summary>
        /// Second child at level 2, routed to license/license-management-template, a path that
        /// differs from the license-template suffix of its Code.
        /// </summary>
        public static BsdNavigation LicenseManagementTemplate = new()
        {
            ParentCode = LicenseManagement.Code,
            Name = "license-template",
            Code = "menu.license-management.license-template",
            IconClass = "fa fa-book",
            LanguageCode = "menu.license-management.license-template",
            UrlRewrite = "license/license-management-template",
            HasChild = false,
            c_level = 2,
            Order = 220,
            IsActive = true
        };
    }

    /// <summary>
    /// Product information group that sits inside the catalog tree as a level-2 container with one
    /// level-3 leaf.
    /// </summary>
    public class PIMNavs
    {
        /// <summary>
        /// Links to the catalog root through the literal "menu.catalog-manager", the current value
        /// of BaseNavs.Root.Code, so a change to that Code will not carry over here. Its three
        /// numeric rights are also listed in BaseNavs.Root, and its LanguageCode is empty.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            ParentCode = "menu.catalog-manager",
            Name = "Quản lý sản phẩm",
            Code = "menu.product-info-management",
            IconClass = "anticon anticon-snippets",
            LanguageCode = "",
            UrlRewrite = "",
            HasChild = true,
            c_level = 2,
            Order = 258,
            RightCodeObj = new List<string>
            {
                59153.ToString("X"),
                59185.ToString("X"),
                59169.ToString("X"),
            }
        };
        
        /// <summary>
        /// Level-3 leaf under PIMNavs.Root, guarded by the single code 59185 formatted as
        /// hexadecimal, one of the three codes its parent lists.
        /// </summary>
        public static BsdNavigation ProductType = new()
        {
            ParentCode = Root.Code,
            Name = "Loại sản phẩm",
            Code = "menu.catalog-manager.product-type",
            IconClass = "",
            UrlRewrite = "base/base-category/product-type",
            c_level = 3,
            Order = 4,
            RightCode = 59185.ToString("X")
        };
    }

    /// <summary>
    /// Project management group. The root and all four children set PositionObj to
    /// PositionEnum.LEFT_SIDEBAR.
    /// </summary>
    public class ProjectManagementNavs
    {
        /// <summary>
        /// The root's rights are the union of its children's: ISSUE for the two task entries,
        /// PROJECT for project administration and PROJECT_MANAGEMENT for templates. Its Order 80
        /// equals FileMng.Root's, so this value alone does not rank those two roots.
        /// </summary>
        public static BsdNavigation Root = new()
        {
            Name = "Quản lý dự án",
            Code = "menu.project-management.root",
            IconClass = "fas fa-project-diagram",
            LanguageCode = "menu.project-management.root",
            UrlRewrite = "",
            HasChild = true,
            PositionObj = PositionEnum.LEFT_SIDEBAR,
            c_level = 1,
            Order = 80,
            RightCodeObj = new List<string>
            {
                Consts.PROJECT_MANAGEMENT.ToString("X"),
                Consts.PROJECT.ToString("X"),
                Consts.ISSUE.ToString("X")
            }
        };
        
        /// <summary>
        /// Leaf routed to project-management/issue-assignee-me. It shares the ISSUE right with
        /// TaskMng and comes first, with Order 3 against 5.
        /// </summary>
        public static BsdNavigation MyTasks = new()
        {
            ParentCode = Root.Code,
            Name = "Công việc của tôi",
            Code = "menu.project-management.my-issue",
            IconClass = "fas fa-tasks",
            LanguageCode = "menu.project-management.my-issue",
            UrlRewrite = "project-management/issue-assignee-me",
            PositionObj = PositionEnum.LEFT_SIDEBAR,
            c_level = 2,
            Order = 3,
            RightCode = Consts.ISSUE.ToString("X")
        };

        /// <summary>
        /// Task list leaf at project-management/issue, Order 5, guarded by ISSUE.
        /// </summary>
        public static BsdNavigation TaskMng = new()
        {
            ParentCode = Root.Code,
            Name = "Công việc",
            Code = "menu.project-management.issue",
            IconClass = "fas fa-tasks",
            LanguageCode = "menu.project-management.issue",
            UrlRewrite = "project-management/issue",
            PositionObj = PositionEnum.LEFT_SIDEBAR,
            c_level = 2,
            Order = 5,
            RightCode = Consts.ISSUE.ToString("X")
        };
        
        /// <summary>
        /// Project administration leaf, Order 9, guarded by PROJECT.
        /// </summary>
        public static BsdNavigation ProjectMng = new()
        {
            ParentCode = Root.Code,
            Name = "Quản trị dự án",
            Code = "menu.project-management.project",
            IconClass = "fas fa-project-diagram",
            LanguageCode = "menu.project-management.project",
            UrlRewrite = "project-management/project",
            PositionObj = PositionEnum.LEFT_SIDEBAR,
            c_level = 2,
            Order = 9,
            RightCode = Consts.PROJECT.ToString("X")
        };

        /// <summary>
        /// Template leaf, Order 77, the only child in this group that uses a RightCodeObj list
        /// instead of RightCode; it needs PROJECT_MANAGEMENT.
        /// </summary>
        public static BsdNavigation ProjectTemplate = new()
        {
            ParentCode = Root.Code,
            Name = "Mẫu công việc",
            Code = "menu.project-management.project-template",
            IconClass = "fas fa-clone",
            LanguageCode = "menu.project-management.project-template",
            UrlRewrite = "project-management/project-template",
            PositionObj = PositionEnum.LEFT_SIDEBAR,
            c_level = 2,
            Order = 77,
            RightCodeObj = new List<string>
            {
                Consts.PROJECT_MANAGEMENT.ToString("X")
            }
        };
    }
}
