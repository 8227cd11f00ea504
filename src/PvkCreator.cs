/*
 * Packs a list of in-memory file entries into one PVK archive on disk. CreatePvkFile first
 * normalizes the output path and rewrites each entry's stored folder and name relative to a base
 * directory. It then writes a header, a table of entries and the file data, in that order. Data
 * offsets are only known once the data is written, so the entry table is written twice. The header
 * is also written twice so its CRC32 can be filled in last. Key hashes, the salt and optional data
 * encryption come from the single SecurityService instance held in the field.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using ModManagerGUI.Services;

namespace ModManagerGUI
{
    /// <summary>
    /// PVK文件创建器
    /// </summary>
    public class PvkCreator
    {
        /// <summary>
        /// One instance serves every call on this creator; it supplies the salt, the key hashes and
        /// the data encryption used while writing an archive.
        /// </summary>
        private SecurityService security = new SecurityService();

        /// <summary>
        /// 创建PVK文件
        /// </summary>
        public bool CreatePvkFile(string outputPath, List<PvkFileEntry> files, PvkConfig config, string baseDirectory, bool isSingleFile = false)
        {
            // Returns true when the archive was written and exists afterward. Any exception is
            // caught below, shown in a message box and turned into false; this includes an invalid
            // path from ValidateAndNormalizePvkPath and a failed delete of an existing file. The
            // entries in files are changed in place: FilePath, FileName, Offset, Crc32 and
            // Timestamp are overwritten, so callers see the stored values afterward.
            try
            {
                // 清理和验证路径
                outputPath = ValidateAndNormalizePvkPath(outputPath);
                
                // Console trace only; none of these lines affect what is written to the archive.
                Console.WriteLine($"=== 开始创建PVK文件 ===");
                Console.WriteLine($"输出路径: {outputPath}");
                Console.WriteLine($"基础目录: {baseDirectory}");
                Console.WriteLine($"文件数量: {files.Count}");
                Console.WriteLine($"单文件模式: {isSingleFile}");
                
                // 如果文件已存在，先删除
                if (File.Exists(outputPath))
                {
                    // An existing archive is removed first; if it is locked or read-only, the
                    // failure is rethrown as a general exception, which the outer catch reports.
                    try
                    {
                        File.Delete(outputPath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"删除已存在文件失败: {ex.Message}");
                        throw new Exception($"无法覆盖已存在的文件: {ex.Message}");
                    }
                }
                
                // 确保输出目录存在
                string outputDir = Path.GetDirectoryName(outputPath);
                // outputPath is already absolute here, so this is its parent folder, and any
                // missing folders in that chain are created before the stream opens.
                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                    Console.WriteLine($"创建输出目录: {outputDir}");
                }
                
                // In batch mode this is the last folder name of baseDirectory, e.g.
                // C:\mods\sn0123\ gives sn0123. Trailing separators are trimmed first so
                // GetFileName does not return empty. Single-file mode leaves it empty, so no
                // prefix is stripped later.
                string baseFolderName = isSingleFile ? "" : Path.GetFileName(baseDirectory.TrimEnd(Path.DirectorySeparatorChar));
                
                // 准备路径信息 - 模仿PvkView的路径构建逻辑
                foreach (var file in files)
                {
                    // Entries are only rewritten when a base directory is given; otherwise their
                    // FilePath and FileName go into the archive exactly as supplied.
                    if (!string.IsNullOrEmpty(baseDirectory))
                    {
                        // The entry's current folder and name are resolved against baseDirectory
                        // to get the on-disk path they describe.
                        string fullPath = Path.Combine(baseDirectory, file.FilePath ?? "", file.FileName);
                        string relativePath = "";
                        
                        if (isSingleFile)
                        {
                            // 单个文件模式：不需要保持文件夹结构
                            relativePath = Path.GetFileName(fullPath);
                            Console.WriteLine($"单文件模式处理: {fullPath}");
                            Console.WriteLine($"相对路径: {relativePath}");
                            
                            // Only the bare file name is kept, so the archive stores every file at
                            // its root in this mode.
                            file.FilePath = ""; // 单文件没有目录结构
                            file.FileName = Path.GetFileName(fullPath);
                        }
                        else
                        {
                            // 批量模式：保持文件夹结构
                            
                            // 1. 先获取相对于基础目录的路径
                            relativePath = GetRelativePath(fullPath, baseDirectory);
                            Console.WriteLine($"处理文件: {fullPath}");
                            Console.WriteLine($"相对路径: {relativePath}");
                            
                            // 2. 如果相对路径包含基础文件夹名称，需要调整
                            if (!string.IsNullOrEmpty(baseFolderName) && relativePath.StartsWith(baseFolderName + Path.DirectorySeparatorChar))
                            {
                                // Drops a leading copy of the base folder name plus separator.
                                // With base C:\mods\sn0123 and FilePath sn0123\tex holding a.tga,
                                // the relative path sn0123\tex\a.tga becomes tex\a.tga. This
                                // comparison is case-sensitive.
                                relativePath = relativePath.Substring(baseFolderName.Length + 1);
                                Console.WriteLine($"移除基础文件夹前缀后: {relativePath}");
                            }
                            
                            // 3. 提取文件夹路径和文件名
                            var directoryPath = Path.GetDirectoryName(relativePath);
                            
                            // 4. 检查是否需要根据文件类型推断文件夹名称
                            if (string.IsNullOrEmpty(directoryPath))
                            {
                                // A file sitting at the root of the base directory may get a
                                // folder inferred. If its extension is in the list below or its
                                // name starts with sn, the folder becomes the output archive's
                                // name without extension. With output D:\out\sn0123.pvk, a root
                                // file body.gmc is stored as sn0123\body.gmc; other root files
                                // stay at the root.
                                string fileName = Path.GetFileName(relativePath);
                                // Name and extension are lowercased so the checks below ignore
                                // case, e.g. BODY.GMC matches .gmc and SN01.txt matches the sn
                                // prefix.
                                string lowerFileName = fileName.ToLower();
                                string ext = Path.GetExtension(fileName).ToLower();
                                
                                // 检查是否是怪物相关文件
                                string[] monsterExtensions = { ".gmc", ".gmb", ".pst", ".cob", ".des", ".pak", ".jpg", ".tga", ".bmp", ".pvb" };
                                bool isMonsterFile = false;
                                
                                foreach (string monsterExt in monsterExtensions)
                                {
                                    if (ext == monsterExt)
                                    {
                                        isMonsterFile = true;
                                        break;
                                    }
                                }
                                
                                // 检查文件名是否包含怪物ID模式
                                if (!isMonsterFile && lowerFileName.StartsWith("sn"))
                                {
                                    // A name starting with sn marks the file even when its
                                    // extension is not in the list.
                                    isMonsterFile = true;
                                }
                                
                                if (isMonsterFile)
                                {
                                    // 使用输出文件名推断文件夹名称
                                    string pvkName = Path.GetFileNameWithoutExtension(outputPath);
                                    // Both branches assign the same value: the output file name
                                    // without its extension, whether or not it starts with sn.
                                    if (pvkName.StartsWith("sn") && pvkName.Length >= 4)
                                    {
                                        directoryPath = pvkName;
                                    }
                                    else
                                    {
                                        // 如果PVK文件名也不是怪物ID格式，使用PVK文件名本身
                                        directoryPath = pvkName;
                                    }
                                    Console.WriteLine($"推断文件夹路径: {directoryPath}");
                                }
                            }
                            
                            // An empty directory means the file stays at the archive root.
                            file.FilePath = string.IsNullOrEmpty(directoryPath) ? "" : directoryPath;
                            file.FileName = Path.GetFileName(fullPath);
                        }
                        
                        // 输出调试信息
                        string showPath = string.IsNullOrEmpty(file.FilePath) ? file.FileName : 
                            Path.Combine(file.FilePath, file.FileName);
                        Console.WriteLine($"最终文件路径: {showPath}");
                        Console.WriteLine($"---");
                    }
                }

                // FileMode.Create truncates or creates the file, and FileShare.None keeps other
                // processes out until the writer is disposed. ReadWrite access is needed because
                // the header bytes are read back at the end to compute their CRC32.
                using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    // 创建文件头
                    var header = new PvkFileHeader
                    {
                        FileCount = (uint)files.Count,
                        Salt = security.GenerateSalt()
                    };
                    // This one salt feeds both key hashes and the data encryption, so the whole
                    // archive shares a single salt.
                    Console.WriteLine($"生成Salt: {BitConverter.ToString(header.Salt).Replace("-", " ")}");

                    // 设置加密密钥哈希
                    if (!string.IsNullOrEmpty(config.Lkey))
                    {
                        // A key hash is only filled in when that key is given; otherwise the
                        // header keeps the hash array it was constructed with.
                        header.LoadKeyHash = security.CalculateLoadKeyHash(config.Lkey, header.Salt);
                        Console.WriteLine($"LKey哈希: {BitConverter.ToString(header.LoadKeyHash).Replace("-", " ")}");
                    }
                    
                    if (!string.IsNullOrEmpty(config.Ckey))
                    {
                        header.DecryptKeyHash = security.CalculateDecryptKeyHash(config.Ckey, header.Salt);
                        Console.WriteLine($"CKey哈希: {BitConverter.ToString(header.DecryptKeyHash).Replace("-", " ")}");
                    }

                    // 写入文件头（占位）
                    WriteHeader(writer, header);
                    // The header just written is a placeholder: its CRC32 field is computed and
                    // the whole header rewritten at the end.
                    Console.WriteLine($"文件头写入完成，位置: {fs.Position}");

                    // 记录文件条目写入的起始位置
                    long fileEntriesStartPos = fs.Position;
                    // Remembering where the entry table starts lets the second pass seek back and
                    // rewrite it in place.
                    Console.WriteLine($"开始写入文件条目，起始位置: {fileEntriesStartPos}");

                    // 写入文件条目和记录每个文件条目的起始位置
                    // 注意：先直接写入文件条目，此时FilePath字段已经被处理好
                    foreach (var file in files)
                    {
                        // First pass: Offset, Crc32 and Timestamp still hold whatever the caller
                        // set, so these entries only reserve space. Each entry takes 2 + name
                        // bytes + 2 + path bytes + 28 bytes, so the table size depends only on the
                        // UTF-8 lengths of FileName and FilePath.
                        WriteFileEntry(writer, file);
                        Console.WriteLine($"写入文件条目: {file.FilePath}\\{file.FileName}, 偏移: {file.Offset:X8}");
                    }
                    
                    // Data begins right after the entry table; this position becomes the first
                    // file's offset.
                    long dataStartPos = fs.Position;
                    Console.WriteLine($"文件条目写入完成，位置: {dataStartPos}");
                    
                    // 写入文件数据并记录偏移量
                    uint currentOffset = (uint)fs.Position;
                    Console.WriteLine($"开始写入文件数据，起始偏移: {currentOffset:X8}");
                    
                    // Offsets are absolute positions from the start of the archive. With data
                    // starting at 300 and files of 100 and 50 bytes, the offsets become 300 and
                    // 400.
                    foreach (var file in files)
                    {
                        // 设置当前文件的偏移量
                        file.Offset = currentOffset;
                        
                        // 现在可以正确计算所有字段
                        file.Crc32 = ModManagerGUI.Services.SecurityService.CalculateCrc32(file.Data);
                        // The CRC32 just above is taken from entry.Data before WriteFileData may
                        // encrypt it, so it describes the unencrypted content. The timestamp is
                        // the current local time as a FILETIME, which PvkExtractor turns back with
                        // DateTime.FromFileTime.
                        file.Timestamp = (ulong)DateTime.Now.ToFileTime();
                        
                        Console.WriteLine($"准备写入文件数据: {file.FileName}");
                        WriteFileData(writer, file, config, header.Salt);
                        
                        // 更新下一个文件的偏移量
                        currentOffset += (uint)file.Data.Length;
                    }
                    
                    long finalPos = fs.Position;
                    Console.WriteLine($"所有文件数据写入完成，位置: {finalPos}");
                    
                    // 回到文件条目位置，更新文件偏移量
                    fs.Seek(fileEntriesStartPos, SeekOrigin.Begin);
                    Console.WriteLine($"回到文件条目区域更新偏移量，位置: {fs.Position}");
                    
                    // Second pass, now that Offset, Crc32 and Timestamp are set. It overwrites the
                    // first pass exactly only because FileName and FilePath are unchanged between
                    // the passes, so each entry keeps its length. Changing them in between would
                    // shift entries into the data area.
                    foreach (var file in files)
                    {
                        // 确保文件条目被正确重写
                        WriteFileEntry(writer, file);
                        Console.WriteLine($"更新文件条目偏移量: {file.FileName} -> {file.Offset:X8}");
                    }
                    
                    // 更新文件头CRC32
                    fs.Seek(0, SeekOrigin.Begin);
                    // The first HeaderSize bytes are read back and checksummed while the Crc32
                    // field still holds the value from the first write. The checksum therefore
                    // covers the header with that field at its initial value, and the result is
                    // then written over the header at offset 0.
                    byte[] headerData = new byte[header.HeaderSize];
                    fs.Read(headerData, 0, (int)header.HeaderSize);
                    header.Crc32 = ModManagerGUI.Services.SecurityService.CalculateCrc32(headerData);
                    fs.Seek(0, SeekOrigin.Begin);
                    WriteHeader(writer, header);
                    Console.WriteLine($"文件头CRC32更新: {header.Crc32:X8}");
                    
                    Console.WriteLine($"=== PVK文件创建成功 ===");
                    Console.WriteLine($"总文件大小: {fs.Length} 字节");
                    
                    // 验证文件是否真的创建成功
                    if (File.Exists(outputPath))
                    {
                        // The stream is still open at this check; the last buffered bytes reach
                        // disk when the using blocks dispose it.
                        var fileInfo = new FileInfo(outputPath);
                        Console.WriteLine($"文件创建验证: 大小={fileInfo.Length}字节, 路径={outputPath}");
                        return true;
                    }
                    else
                    {
                        Console.WriteLine($"错误: 文件创建后不存在: {outputPath}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // I/O and permission errors get a message listing likely causes, while any other
                // exception shows its own message. The method returns false instead of rethrowing,
                // so callers only see the boolean.
                string errorMessage = "创建PVK文件失败: " + ex.Message;
                Console.WriteLine($"创建PVK文件时发生异常: {ex}");
                
                // 在UnauthorizedAccessException或IOException时提供更具体的错误信息
                if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    errorMessage = $"文件访问失败: {ex.Message}\n\n可能的原因:\n• 文件被其他程序占用\n• 没有写入权限\n• 路径包含无效字符";
                }
                
                MessageBox.Show(errorMessage, "创建失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        
        /// <summary>
        /// 获取相对路径，模仿PvkView的路径处理逻辑
        /// </summary>
        private string GetRelativePath(string fullPath, string baseDirectory)
        {
            // Computes fullPath relative to baseDirectory, e.g. C:\mods\pack with
            // C:\mods\pack\tex\a.tga gives tex\a.tga. The trailing separator is required: without
            // it, Uri.MakeRelativeUri treats pack as a file name and it reappears in the result.
            // Forward slashes from the URI are turned back into the platform separator, and
            // percent escapes such as %20 are decoded.
            try
            {
                // 确保baseDirectory以反斜杠结尾
                if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDirectory += Path.DirectorySeparatorChar;
                }
                
                // 使用Uri进行路径比较
                Uri baseUri = new Uri(baseDirectory);
                Uri fileUri = new Uri(fullPath);
                
                // 获取相对路径
                return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
            }
            catch (UriFormatException ex)
            {
                // Uri rejects relative paths, so this fallback resolves both paths against the
                // current directory and strips the base prefix by string comparison. A file
                // outside the base yields just its file name.
                Console.WriteLine($"URI方法失败，使用Path回退方法: {ex.Message}");
                // 回退到传统方法
                string normalizedFull = Path.GetFullPath(fullPath);
                string normalizedBase = Path.GetFullPath(baseDirectory);
                
                if (!normalizedBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    normalizedBase += Path.DirectorySeparatorChar;
                }
                
                if (normalizedFull.StartsWith(normalizedBase))
                {
                    return normalizedFull.Substring(normalizedBase.Length);
                }
                
                return Path.GetFileName(fullPath);
            }
            catch (Exception ex)
            {
                // Any other error also falls back to the bare file name, so the entry is then
                // handled like a file at the base root.
                Console.WriteLine($"计算相对路径失败: {ex.Message}");
                return Path.GetFileName(fullPath);
            }
        }

        /// <summary>
        /// Fields go out in declaration order. BinaryWriter writes each uint as 4 little-endian
        /// bytes and byte arrays raw with no length prefix, so the header's size follows the array
        /// lengths actually held in Salt and the hash fields.
        /// </summary>
        private void WriteHeader(BinaryWriter writer, PvkFileHeader header)
        {
            writer.Write(header.Magic);
            writer.Write(header.Version);
            writer.Write(header.FileCount);
            writer.Write(header.Flags);
            writer.Write(header.HeaderSize);
            writer.Write(header.DataOffset);
            writer.Write(header.Salt);
            writer.Write(header.LoadKeyHash);
            writer.Write(header.DecryptKeyHash);
            writer.Write(header.Crc32);
            foreach (var reserved in header.Reserved)
                writer.Write(reserved);
        }

        /// <summary>
        /// Writes one table entry; its layout must match what a reader expects, and its length
        /// depends only on the two strings.
        /// </summary>
        private void WriteFileEntry(BinaryWriter writer, PvkFileEntry entry)
        {
            // 文件名
            byte[] fileNameBytes = Encoding.UTF8.GetBytes(entry.FileName);
            // Strings are stored as a 16-bit byte count followed by UTF-8 bytes, with no
            // terminator; the name comes before the folder path.
            writer.Write((ushort)fileNameBytes.Length);
            writer.Write(fileNameBytes);
            
            // 相对路径
            byte[] pathBytes = Encoding.UTF8.GetBytes(entry.FilePath ?? "");
            writer.Write((ushort)pathBytes.Length);
            writer.Write(pathBytes);
            
            // 其他字段
            writer.Write(entry.FileSize);
            writer.Write(entry.CompressedSize);
            writer.Write(entry.Offset);
            writer.Write(entry.Flags);
            writer.Write(entry.Crc32);
            writer.Write(entry.Timestamp);
        }

        /// <summary>
        /// Only the bytes written are passed through EncryptDecryptData, with the header's salt and
        /// only when both EnableEncryption is set and Ckey is non-empty; entry.Data itself is left
        /// as it was.
        /// </summary>
        private void WriteFileData(BinaryWriter writer, PvkFileEntry entry, PvkConfig config, byte[] salt)
        {
            byte[] data = entry.Data;
            
            // 加密数据
            if (config.EnableEncryption && !string.IsNullOrEmpty(config.Ckey))
            {
                data = security.EncryptDecryptData(data, config.Ckey, salt);
            }
            
            writer.Write(data);
        }

        // 验证和规范化PVK文件路径
        private string ValidateAndNormalizePvkPath(string filePath)
        {
            // Every rejection below, and any exception from Path.GetFullPath, is rethrown as an
            // ArgumentException wrapping the original, which CreatePvkFile's catch then reports.
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("文件路径不能为空");
                }

                // 清理路径中的无效字符
                if (filePath.Contains("://") || filePath.Contains("file://"))
                {
                    // Strings containing a URI scheme separator are refused before they reach
                    // Path.GetFullPath.
                    throw new ArgumentException("文件路径不能包含URI格式");
                }

                // 验证路径的有效性
                char[] invalidChars = Path.GetInvalidPathChars();
                if (filePath.IndexOfAny(invalidChars) >= 0)
                {
                    throw new ArgumentException("文件路径包含无效字符");
                }

                // 获取文件名并验证
                string normalizedPath = Path.GetFullPath(filePath);
                string fileName = Path.GetFileName(normalizedPath);
                // A path ending in a separator has no file name and is refused.
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentException("文件名不能为空");
                }

                // 验证文件名的有效性
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                if (fileName.IndexOfAny(invalidFileNameChars) >= 0)
                {
                    throw new ArgumentException($"文件名包含无效字符: {fileName}");
                }

                // 确保有正确的扩展名
                if (!fileName.EndsWith(".pvk", StringComparison.OrdinalIgnoreCase))
                {
                    // The extension is appended to the full path, e.g. out\pack becomes
                    // out\pack.pvk under the current directory, and pack.zip becomes pack.zip.pvk.
                    // A name already ending in .pvk, in any case, is kept as it is.
                    normalizedPath += ".pvk";
                }

                Console.WriteLine($"路径验证通过: {normalizedPath}");
                return normalizedPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"路径验证失败: {filePath}, 错误: {ex.Message}");
                throw new ArgumentException($"文件路径无效: {ex.Message}", ex);
            }
        }
    }
}
