namespace SolneRen
{
    public enum BrandName
    {
        ALRIRIO = 0,
        GATEWAY = 1,
        PACKARDBELL = 2,
        EMACHINES = 3,
    }

    public enum ItemField
    {
        /// <summary>
        /// item type
        /// </summary>
        TYPE = 0,

        /// <summary>
        /// item version
        /// </summary>
        VERSION = 1,

        /// <summary>
        /// package download path
        /// </summary>
        DOWNLOAD_PATH = 2,

        /// <summary>
        /// package file size
        /// </summary>
        FILE_SIZE = 3,

        /// <summary>
        /// REBOOT
        /// </summary>
        REBOOT = 4,

        /// <summary>
        /// item class
        /// </summary>
        CLASS = 5,

        /// <summary>
        /// item 显示名
        /// </summary>
        DISPLAY_NAME = 6,

        /// <summary>
        /// 安装命令
        /// </summary>
        INSTALL_COMMAND = 7,

        TMP = 8,

        /// <summary>
        /// 描述
        /// </summary>
        DESCRIPTION = 9,

        /// <summary>
        /// user name
        /// </summary>
        CURRENT_USER = 10,

        /// <summary>
        /// 本地路径
        /// </summary>
        LOCAL_PATH = 11,

        /// <summary>
        /// 状态
        /// </summary>
        STATUS = 12,

        /// <summary>
        /// guid
        /// </summary>
        GUID = 13,

        ACTION = 14,

        /// <summary>
        /// 优先级
        /// </summary>
        PRIORITY = 15,

        /// <summary>
        /// sn号范围
        /// </summary>
        SNRANGE = 16,
    }
}
