using System;
using System.Collections.Generic;

namespace ModManagerGUI.PVKModules
{
    #region 批量操作类型定义

    /// <summary>
    /// 批量处理进度类
    /// 用于报告批量操作的实时进度
    /// </summary>
    public class BatchProgress
    {
        /// <summary>
        /// 当前处理的项（如MOD名）
        /// </summary>
        public string CurrentItem { get; set; }

        /// <summary>
        /// 当前处理的索引
        /// </summary>
        public int CurrentIndex { get; set; }

        /// <summary>
        /// 总数量
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// 当前操作进度
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// 状态描述
        /// </summary>
        public string Status { get; set; }
    }

    /// <summary>
    /// 批量操作结果类
    /// 包含成功/失败统计和详细列表
    /// </summary>
    public class BatchOperationResult
    {
        /// <summary>
        /// 成功数量
        /// </summary>
        public int SuccessCount { get; set; }

        /// <summary>
        /// 总数量（成功+失败）
        /// </summary>
        public int TotalCount => SuccessCount + FailedItems.Count;

        /// <summary>
        /// 失败项列表
        /// </summary>
        public List<string> FailedItems { get; set; } = new List<string>();

        /// <summary>
        /// 是否全部成功
        /// </summary>
        public bool AllSuccess => FailedItems.Count == 0;
    }

    #endregion
}
