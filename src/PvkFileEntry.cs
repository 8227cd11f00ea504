using System;
using ModManagerGUI.Services;

namespace ModManagerGUI
{
    /// <summary>
    /// PVK文件头结构
    /// </summary>
    public class PvkFileHeader
    {
        public byte[] Magic = { 0x50, 0x56, 0x4B, 0x00 }; // "PVK\0"
        public uint Version = 3;
        public uint FileCount;
        public uint Flags;
        public uint HeaderSize = 112;
        public uint DataOffset;
        public byte[] Salt = new byte[16]; // 随机盐值
        public byte[] LoadKeyHash = new byte[32]; // LKey哈希
        public byte[] DecryptKeyHash = new byte[32]; // CKey哈希
        public uint Crc32;
        public uint[] Reserved = new uint[3];
    }

    /// <summary>
    /// PVK文件条目，用于管理模组中的单个文件
    /// 包含文件元数据（大小、偏移、校验和等）和文件内容数据
    /// </summary>
    public class PvkFileEntry
    {
        /// <summary>
        /// 文件名（不包含路径）
        /// </summary>
        public string FileName { get; set; } = "";
        
        /// <summary>
        /// 文件在PVK包中的相对路径
        /// </summary>
        public string FilePath { get; set; } = "";
        
        /// <summary>
        /// 文件数据内容
        /// </summary>
        public byte[] Data { get; set; } = new byte[0];
        
        /// <summary>
        /// 文件大小（字节）
        /// </summary>
        public uint FileSize { get; set; }
        
        /// <summary>
        /// 压缩后的大小（如果适用）
        /// </summary>
        public uint CompressedSize { get; set; }
        
        /// <summary>
        /// 在PVK文件中的偏移量
        /// </summary>
        public uint Offset { get; set; }
        
        /// <summary>
        /// 文件标志（如加密、压缩等）
        /// </summary>
        public uint Flags { get; set; }
        
        /// <summary>
        /// 文件CRC32校验和
        /// </summary>
        public uint Crc32 { get; set; }
        
        /// <summary>
        /// 文件时间戳
        /// </summary>
        public ulong Timestamp { get; set; }

        /// <summary>
        /// 文件是否已加载到内存
        /// </summary>
        public bool IsLoaded { get; set; }
        
        /// <summary>
        /// 原始PVK文件路径（用于跟踪来源）
        /// </summary>
        public string PvkFilePath { get; set; } = "";
    }
}
