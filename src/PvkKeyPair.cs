/*
 * Holds two key strings and a modification time; the encryption flag always reads false and
 * ignores assignments.
 */
using System;


namespace ModManagerGUI
{
/// <summary>
/// PVK密钥对数据结构
/// </summary>
public class PvkKeyPair
{
public string CKey { get; set; } = "";
public string LKey { get; set; } = "";
public bool EnableEncryption { get => false; set { } }
public DateTime LastModified { get; set; } = DateTime.Now;
}
}
