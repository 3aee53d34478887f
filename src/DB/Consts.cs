namespace GALREVAN.Identity.DB
{
    /// <summary>
    /// Right values. A right's code is its value in upper-case hex (ToString("X")), so each value
    /// must be unique. The administration values are also the values of the Identity right enums,
    /// so the default navigation entries of a new application match its default rights.
    /// </summary>
    public static class Consts
    {
        public const int ADMIN_USER = 0x1001;
        public const int ADMIN_ROLE = 0x1002;
        public const int ADMIN_RIGHT = 0x1003;
        public const int ADMIN_NAV = 0x1004;
        public const int ADMIN_SYSPARAM = 0x1005;
        public const int ADMIN_SYSPARAM_CATEGORY = 0x1006;

        public const int RIGHT_GRANTED = 0x2001;
        public const int RIGHT_QUERY = 0x2002;
        public const int RIGHT_CREATE = 0x2003;
        public const int RIGHT_MODIFY = 0x2004;
        public const int RIGHT_VISIBLE = 0x2005;
        public const int RIGHT_DELETE = 0x2006;
        public const int RIGHT_REVIEW = 0x2007;
        public const int RIGHT_APPROVAL = 0x2008;
        public const int RIGHT_CONFIRM = 0x2009;
        public const int RIGHT_GroupVisible = 0x200A;

        public const int CATALOG = 0xE701;
        public const int CATALOG_CUSTOMER_GROUP = 0xE741;
        public const int VOUCHER_MANAGEMENT_BANK_ACCOUNT = 0xE801;

        public const int FILENET_FOLDER_ORGANIZATION = 0xF101;
        public const int FILENET_METADATA = 0xF102;
        public const int FILENET_ARRCHIVE_TYPE = 0xF103;
        public const int FILENET_ARCHIVAL_FOND = 0xF104;
        public const int FILENET_ARCHIVE_RECORD = 0xF105;
        public const int ARCHIVE_RECORD_COLLECTION = 0xF106;

        public const int PROJECT_MANAGEMENT = 0xF201;
        public const int PROJECT = 0xF202;
        public const int ISSUE = 0xF203;
    }
}
