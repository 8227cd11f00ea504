namespace ModManagerGUI
{
    /// <summary>
    /// 文件类型枚举
    /// </summary>
    public enum FileType
    {
        File = 0,       // 普通文件
        Folder = 1      // 文件夹
    }
}

namespace ModManagerGUI.PVKModules
{
    /// <summary>
    /// PVK密钥上下文类
    /// </summary>
    public class PvkKeyContext
    {
        /// <summary>
        /// PVK文件路径
        /// </summary>
        public string PvkPath { get; set; }

        /// <summary>
        /// PVK名称
        /// </summary>
        public string PvkName { get; set; }

        /// <summary>
        /// MOD名称
        /// </summary>
        public string ModName { get; set; }

        /// <summary>
        /// 密钥对
        /// </summary>
        public PvkKeyPair Keys { get; set; }
    }
}
