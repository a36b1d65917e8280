namespace NordaRen.Common.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 角度校准结果 - 包含两轮数据和增益计算结果
    /// </summary>
    public class AngleCalibrationResult
    {
        /// <summary>
        /// 校准时间
        /// </summary>
        public DateTime CalibrationTime { get; set; }

        /// <summary>
        /// 芯片ID
        /// </summary>
        public string ChipId { get; set; }

        /// <summary>
        /// Round1数据：基线读取
        /// </summary>
        public List<SegmentData> Round1Segments { get; set; } = new();

        /// <summary>
        /// Round2数据：验证读取
        /// </summary>
        public List<SegmentData> Round2Segments { get; set; } = new();

        /// <summary>
        /// 计算出的增益
        /// </summary>
        public double Gain { get; set; }

        /// <summary>
        /// X轴偏移
        /// </summary>
        public double XOffset { get; set; }

        /// <summary>
        /// Y轴偏移
        /// </summary>
        public double YOffset { get; set; }

        /// <summary>
        /// X轴幅值 (Amp_X)
        /// </summary>
        public double XAmp { get; set; }

        /// <summary>
        /// Y轴幅值 (Amp_Y)
        /// </summary>
        public double YAmp { get; set; }

        /// <summary>
        /// 目标参考段索引 (0-359)
        /// </summary>
        public int ReferenceSegmentIndex { get; set; }

        /// <summary>
        /// 实测参考角度
        /// </summary>
        public double ReferenceAngle { get; set; }

        /// <summary>
        /// 第一轮最大误差（度）
        /// </summary>
        public double Round1MaxError { get; set; }

        /// <summary>
        /// 第二轮最大误差（度）
        /// </summary>
        public double Round2MaxError { get; set; }

        /// <summary>
        /// 第一轮平均误差
        /// </summary>
        public double Round1AvgError { get; set; }

        /// <summary>
        /// 第二轮平均误差
        /// </summary>
        public double Round2AvgError { get; set; }

        /// <summary>
        /// 误差改善百分比
        /// </summary>
        public double ErrorImprovementPercent { get; set; }

        /// <summary>
        /// 是否合格
        /// </summary>
        public bool IsQualified { get; set; }
    }
}
