namespace ModManagerGUI
{
    /// <summary>
    /// PVK创建进度枚举
    /// 用于跟踪PVK创建过程中的各个阶段
    /// </summary>
    public enum CreationProgress
    {
        Initializing = 0,      // 初始化
        CollectingFileHeaders = 10,  // 收集文件头
        CalculatingKeyHash = 20,     // 计算密钥哈希
        PreparingFileHeader = 30,    // 准备文件头
        WritingFileEntries = 40,     // 写入文件条目
        WritingFileData = 50,        // 写入文件数据
        CalculatingCRC32 = 60,       // 计算CRC32
        UpdatingOffsets = 70,        // 更新偏移量
        UpdatingHeaderCRC32 = 80,    // 更新文件头CRC32
        Finalizing = 90,             // 最终化
        Completed = 100              // 完成
    }
}
