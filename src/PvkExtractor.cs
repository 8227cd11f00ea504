/*
 * Writes archive entries already held in memory out to a folder, either flattened or under their
 * stored folder paths. Each target is checked against the output folder with IsWithinFolder,
 * renamed by GetUniqueFilePath if a file already exists there, and given the entry's stored
 * timestamp. Entry data is written exactly as held in PvkFileEntry.Data.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ModManagerGUI.Services;

namespace ModManagerGUI
{
    /// <summary>
    /// PVK文件解包器
    /// </summary>
    public class PvkExtractor
    {
        /// <summary>
        /// 解包PVK文件
        /// </summary>
        public bool ExtractPvkFiles(List<PvkFileEntry> files, string outputFolder, bool preserveFolderStructure, bool decryptKeyValid)
        {
            // The first exception stops the loop, leaves files already written in place, shows a
            // message box and returns false. Entries whose target falls outside the output folder
            // are skipped with only a console line.
            try
            {
                if (!Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }

                // 获取目标文件夹的文件夹名
                string outputFolderName = Path.GetFileName(outputFolder.TrimEnd('\\', '/'));
                
                foreach (var file in files)
                {
                    string outputPath;
                    
                    if (preserveFolderStructure && !string.IsNullOrEmpty(file.FilePath))
                    {
                        // 避免路径重复
                        string relativePath = file.FilePath;
                        
                        // 如果相对路径以目标文件夹名开头，需要去掉这部分
                        if (!string.IsNullOrEmpty(relativePath) && 
                            relativePath.StartsWith(outputFolderName + "\\", StringComparison.OrdinalIgnoreCase))
                        {
                            // A stored path that repeats the output folder's name is shortened so
                            // that folder is not nested twice. Extracting into D:\out\sn0123,
                            // FilePath sn0123\tex becomes tex, and FilePath sn0123 alone maps to
                            // the folder itself. Only a backslash separator is recognised here,
                            // and case is ignored.
                            relativePath = relativePath.Substring(outputFolderName.Length + 1);
                        }
                        else if (relativePath.Equals(outputFolderName, StringComparison.OrdinalIgnoreCase))
                        {
                            // 如果路径完全等于文件夹名，说明这是根级文件
                            relativePath = "";
                        }
                        
                        string fileDir = string.IsNullOrEmpty(relativePath) ? outputFolder : Path.Combine(outputFolder, relativePath);
                        string fullFilePath = Path.Combine(fileDir, file.FileName);
                        
                        // Stored paths containing .. or a rooted path could resolve outside
                        // outputFolder; such entries are skipped before any directory is created.
                        if (!IsWithinFolder(fileDir, outputFolder) || !IsWithinFolder(fullFilePath, outputFolder))
                        {
                            Console.WriteLine($"跳过超出输出目录的文件: {file.FilePath}\\{file.FileName}");
                            continue;
                        }
                        
                        // 创建目录结构
                        if (!Directory.Exists(fileDir))
                        {
                            Directory.CreateDirectory(fileDir);
                        }
                        outputPath = fullFilePath;
                        
                        Console.WriteLine($"还原文件夹结构（已调整）: {file.FilePath}\\{file.FileName} -> {outputPath}");
                    }
                    else
                    {
                        // 平铺到输出目录
                        outputPath = Path.Combine(outputFolder, file.FileName);
                        
                        // A flat file name can escape too, e.g. one containing .. or a rooted
                        // path, so it gets the same check.
                        if (!IsWithinFolder(outputPath, outputFolder))
                        {
                            Console.WriteLine($"跳过超出输出目录的文件: {file.FileName}");
                            continue;
                        }
                    }

                    // 确保文件名唯一
                    outputPath = GetUniqueFilePath(outputPath);

                    // 写入文件
                    File.WriteAllBytes(outputPath, file.Data);
                    
                    // 设置文件时间戳
                    if (file.Timestamp > 0)
                    {
                        // The stored FILETIME is converted back to local time, matching how
                        // PvkCreator produced it. Invalid values are ignored so one bad timestamp
                        // does not abort extraction.
                        try
                        {
                            DateTime fileTime = DateTime.FromFileTime((long)file.Timestamp);
                            File.SetLastWriteTime(outputPath, fileTime);
                        }
                        catch
                        {
                            // 忽略时间戳设置错误
                        }
                    }
                }

                Console.WriteLine($"解包完成: 共处理 {files.Count} 个文件，输出到 {outputFolder}");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("解包过程出错: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 判断路径是否位于指定文件夹之内（或就是该文件夹）
        /// </summary>
        private static bool IsWithinFolder(string path, string baseFolder)
        {
            // Both paths are made absolute and end with exactly one separator before the prefix
            // test, ignoring case. With base D:\out, D:\out\a passes, D:\out itself passes, and
            // D:\out2\a fails.
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取唯一的文件路径（避免文件名冲突）
        /// </summary>
        private string GetUniqueFilePath(string filePath)
        {
            // Returns the path unchanged if nothing is there; otherwise tries name (1).ext, name
            // (2).ext and so on until one is free. If a.gmc and a (1).gmc both exist, the result
            // is a (2).gmc. This also keeps entries with the same name in one run from overwriting
            // each other.
            if (!File.Exists(filePath))
            {
                return filePath;
            }

            string directory = Path.GetDirectoryName(filePath);
            string nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            
            int counter = 1;
            string uniquePath;
            
            do
            {
                uniquePath = Path.Combine(directory, $"{nameWithoutExt} ({counter}){extension}");
                counter++;
            }
            while (File.Exists(uniquePath));

            Console.WriteLine($"文件名冲突处理: {filePath} -> {uniquePath}");
            return uniquePath;
        }
    }
}
