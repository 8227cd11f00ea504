/*
 * Opens a packed archive, checks a load key and an optional decrypt key against salted hashes in
 * its header, then reads the entry table and each entry's bytes. LoadPvkFile runs ReadHeader, then
 * key validation through SecurityService, then ReadFileEntry for each entry, then ReadFileData,
 * which seeks to absolute offsets. Failed checks and read errors show a MessageBox and return an
 * empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ModManagerGUI.Services;

namespace ModManagerGUI
{
/// <summary>
/// PVK文件加载器
/// </summary>
public class PvkLoader
{
/// <summary>
/// Supplies key hashing and entry decryption for every load by this loader.
/// </summary>
private SecurityService security = new SecurityService();

/// <summary>
/// 加载PVK文件，支持Lkey作为打开条件，Ckey作为解密条件
/// </summary>
public List<PvkFileEntry> LoadPvkFile(string pvkPath, string lkey, string ckey, out bool loadKeyValid, out bool decryptKeyValid)
{
// Returns before validation leave both flags false; decryptKeyValid turns true only on a matching
// Ckey hash or when the header requires none.
loadKeyValid = false;
decryptKeyValid = false;
var entries = new List<PvkFileEntry>();

try
{
if (!File.Exists(pvkPath))
{
MessageBox.Show("PVK文件不存在", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
return entries;
}

using var fileStream = new FileStream(pvkPath, FileMode.Open, FileAccess.Read, FileShare.Read);
using var reader = new BinaryReader(fileStream);

// 读取文件头
var header = this.ReadHeader(reader);
if (header == null)
{
MessageBox.Show("无效的PVK文件头", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
return entries;
}

// 强制检查加载密钥 - 必须有正确的Lkey才能打开文件
if (string.IsNullOrEmpty(lkey))
{
MessageBox.Show("必须提供加载密钥(Lkey)才能打开PVK文件", "安全验证", MessageBoxButton.OK, MessageBoxImage.Warning);
return entries;
}

// A wrong Lkey stops loading before any Ckey or entry work.
loadKeyValid = this.ValidateLoadKey(header, lkey);
if (!loadKeyValid)
{
MessageBox.Show("加载密钥验证失败，无法打开文件", "安全验证失败", MessageBoxButton.OK, MessageBoxImage.Error);
return entries; // 直接返回，不继续处理
}

// 检查解密密钥要求
var decryptKeyRequired = this.IsDecryptKeyRequired(header);
if (decryptKeyRequired && string.IsNullOrEmpty(ckey))
{
// 显示警告，告知用户需要解密密钥
MessageBox.Show("此PVK文件需要解密密钥(Ckey)才能加载", "需要解密密钥", MessageBoxButton.OK, MessageBoxImage.Warning);
entries.Clear(); // 清空条目，不加载任何内容
return entries;
}

// 验证解密密钥 - 如果需要解密但提供了无效的Ckey，也不应该继续
if (decryptKeyRequired && !string.IsNullOrEmpty(ckey))
{
decryptKeyValid = this.ValidateDecryptKey(header, ckey);
if (!decryptKeyValid)
{
MessageBox.Show("解密密钥验证失败，无法加载文件", "解密失败", MessageBoxButton.OK, MessageBoxImage.Error);
entries.Clear(); // 清空条目，不加载任何内容
return entries;
}
}
else if (!decryptKeyRequired)
{
// 如果不需要解密密钥，则认为解密密钥验证通过
decryptKeyValid = true;
}

// 到这里意味着Lkey验证通过，可以继续处理

// 每个文件条目至少包含两个长度字段、五个UInt32字段和一个UInt64时间戳
const long minEntrySize = 2 + 2 + 4 * 5 + 8;
// Refuses counts the remaining bytes cannot hold; the 32-byte minimum assumes empty names.
// Example: 320 bytes after the header allow 10 entries, so a count of 11 is refused.
if (header.FileCount > (fileStream.Length - fileStream.Position) / minEntrySize)
{
MessageBox.Show("无效的PVK文件头", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
return entries;
}

// 读取文件条目
for (int i = 0; i < header.FileCount; i++)
{
// An entry that fails to parse comes back null and is dropped, so the list can be shorter than
// FileCount.
var entry = this.ReadFileEntry(reader);
if (entry != null)
{
entries.Add(entry);
}
}

// 检查是否有加密文件但没有提供有效的解密密钥或解密密钥验证失败
var hasEncryptedFiles = false;
foreach (var entry in entries)
{
if ((entry.Flags & 0x0001) != 0) // FLAG_ENCRYPTED
{
hasEncryptedFiles = true;
break;
}
}

// 如果有加密文件但没有提供有效的解密密钥，则不加载此PVK文件
if (hasEncryptedFiles)
{
// Also covers entries flagged encrypted when the header requires no Ckey: decryptKeyValid is then
// true, so only an empty Ckey stops the load.
if (string.IsNullOrEmpty(ckey) || !decryptKeyValid)
{
// 解密密钥验证失败，不加载任何文件
MessageBox.Show("PVK文件中包含加密文件，必须提供有效的解密密钥(Ckey)才能加载", "需要解密密钥", MessageBoxButton.OK, MessageBoxImage.Error);
entries.Clear(); // 清空条目，不加载任何内容
return entries;
}
}

// 读取文件数据
foreach (var entry in entries)
{
// Data is read after the whole table because ReadFileData seeks by absolute offset; a throw for
// any entry reaches the catch below and discards all entries.
this.ReadFileData(reader, entry, ckey, header.Salt, decryptKeyValid);
}

return entries;
}
catch (Exception ex)
{
MessageBox.Show($"加载PVK文件失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
entries.Clear(); // 部分读取的条目不可用
return entries;
}
}

/// <summary>
/// 读取文件头
/// </summary>
private PvkFileHeader ReadHeader(BinaryReader reader)
{
try
{
// The header is a fixed 120 bytes: a 4-byte signature, five UInt32s, a 16-byte salt, two 32-byte
// hashes, a CRC and three reserved UInt32s.
var header = new PvkFileHeader();

// 读取Magic
header.Magic = reader.ReadBytes(4);
// A bad signature returns null; a stream too short for the reads below throws, and the catch also
// returns null.
if (header.Magic[0] != 0x50 || header.Magic[1] != 0x56 || header.Magic[2] != 0x4B || header.Magic[3] != 0x00)
return null;

// 读取各个字段
header.Version = reader.ReadUInt32();
header.FileCount = reader.ReadUInt32();
header.Flags = reader.ReadUInt32();
header.HeaderSize = reader.ReadUInt32();
header.DataOffset = reader.ReadUInt32();
header.Salt = reader.ReadBytes(16);
header.LoadKeyHash = reader.ReadBytes(32);
header.DecryptKeyHash = reader.ReadBytes(32);
header.Crc32 = reader.ReadUInt32();

// 读取保留字段
header.Reserved = new uint[3];
for (int i = 0; i < 3; i++)
{
header.Reserved[i] = reader.ReadUInt32();
}

return header;
}
catch
{
return null;
}
}

/// <summary>
/// 读取文件条目
/// </summary>
private PvkFileEntry ReadFileEntry(BinaryReader reader)
{
try
{
var entry = new PvkFileEntry();

// 读取文件名长度和文件名
var nameLength = reader.ReadUInt16();
var nameBytes = reader.ReadBytes(nameLength);
entry.FileName = Encoding.UTF8.GetString(nameBytes);

// 读取文件路径长度和文件路径
var pathLength = reader.ReadUInt16();
var pathBytes = reader.ReadBytes(pathLength);
entry.FilePath = Encoding.UTF8.GetString(pathBytes);

// 读取其他字段
entry.FileSize = reader.ReadUInt32();
entry.CompressedSize = reader.ReadUInt32();
entry.Offset = reader.ReadUInt32();
entry.Flags = reader.ReadUInt32();
entry.Crc32 = reader.ReadUInt32();
entry.Timestamp = reader.ReadUInt64();

Console.WriteLine($"读取文件条目: 文件名='{entry.FileName}', 路径='{entry.FilePath}', 偏移={entry.Offset:X8}");

return entry;
}
catch
{
return null;
}
}

/// <summary>
/// 读取文件数据
/// </summary>
private void ReadFileData(BinaryReader reader, PvkFileEntry entry, string ckey, byte[] salt, bool decryptKeyValid)
{
try
{
// 保存当前文件指针位置
long currentPosition = reader.BaseStream.Position;

// 跳转到文件数据开始位置
reader.BaseStream.Seek(
entry.Offset,
SeekOrigin.Begin);

// 读取文件数据（压缩时使用压缩大小）
uint dataSize = (entry.Flags & 0x0002) != 0 ? entry.CompressedSize : entry.FileSize;
if (dataSize == 0)
{
// 文件大小为0的情况
entry.Data = new byte[0];
return;
}

long streamLength = reader.BaseStream.Length;
// Checking Offset first keeps the subtraction non-negative, and the int.MaxValue bound keeps the
// cast lossless. Example: in a 1000-byte file, Offset 900 with size 200 fails since 200 > 100.
if (entry.Offset > streamLength || dataSize > streamLength - entry.Offset || dataSize > int.MaxValue)
{
throw new InvalidOperationException($"读取文件数据失败: {entry.FileName}, 期望大小: {dataSize}, 超出文件范围");
}

byte[] rawData = reader.ReadBytes((int)dataSize);

// 验证是否成功读取数据
if (!reader.BaseStream.CanRead || rawData.Length != (int)dataSize)
{
throw new InvalidOperationException($"读取文件数据失败: {entry.FileName}, 期望大小: {dataSize}, 实际大小: {rawData.Length}");
}

byte[] data = rawData;

// 如果是加密的，进行解密
if ((entry.Flags & 0x0001) != 0) // FLAG_ENCRYPTED
{
if (!decryptKeyValid || string.IsNullOrEmpty(ckey))
{
throw new InvalidOperationException($"加密文件 {entry.FileName} 无法读取：未提供有效解密密钥");
}
// Uses the Ckey with the header salt that also salts both key hashes.
data = security.EncryptDecryptData(rawData, ckey, salt);
}

// 验证数据完整性
if (entry.Crc32 != 0)
{
uint calculatedCrc = SecurityService.CalculateCrc32(data);
if (calculatedCrc != entry.Crc32)
{
throw new InvalidOperationException($"CRC32校验失败: {entry.FileName}, 期望: {entry.Crc32:X8}, 实际: {calculatedCrc:X8}");
}
}

entry.Data = data;

// 恢复文件指针位置
reader.BaseStream.Seek(currentPosition, SeekOrigin.Begin);

Console.WriteLine($"文件处理完成: {entry.FileName} ({entry.Data.Length} 字节)");
}
catch (Exception ex)
{
// Range, key and CRC errors are rewrapped with the entry name and reach LoadPvkFile's handler.
throw new InvalidOperationException($"读取文件数据失败 {entry.FileName}: {ex.Message}");
}
}

/// <summary>
/// 检查是否需要解密密钥
/// </summary>
private bool IsDecryptKeyRequired(PvkFileHeader header)
{
// 检查CKey哈希是否全为0（表示无解密密钥要求）
foreach (byte b in header.DecryptKeyHash)
{
// Any nonzero byte makes a Ckey required.
if (b != 0)
return true;
}
return false;
}

/// <summary>
/// 验证加载密钥
/// </summary>
private bool ValidateLoadKey(PvkFileHeader header, string lkey)
{
// Both key checks hash the given string with the header salt and compare it to the stored hash.
var expectedHash = security.CalculateLoadKeyHash(lkey, header.Salt);
return CompareHashes(expectedHash, header.LoadKeyHash);
}

/// <summary>
/// 验证解密密钥
/// </summary>
private bool ValidateDecryptKey(PvkFileHeader header, string ckey)
{
var expectedHash = security.CalculateDecryptKeyHash(ckey, header.Salt);
return CompareHashes(expectedHash, header.DecryptKeyHash);
}

/// <summary>
/// 比较哈希值
/// </summary>
private bool CompareHashes(byte[] hash1, byte[] hash2)
{
// A length mismatch fails at once; otherwise the first differing byte returns false.
if (hash1.Length != hash2.Length)
return false;

for (int i = 0; i < hash1.Length; i++)
{
if (hash1[i] != hash2[i])
return false;
}

return true;
}
}
}
