namespace NordaRen.Common.Models
{
    using System.ComponentModel.DataAnnotations;
    using System.Text.Json.Serialization;

    /// <summary>
    /// 生产配置模型，包含所有KTH5791芯片的可配置校准参数
    /// </summary>
    public class ProductionConfig
    {
        /// <summary>
        /// 配置名称（默认："生产配置模板1"）
        /// </summary>
        [JsonPropertyName("ConfigurationName")]
        public string ConfigurationName { get; set; } = "生产配置模板1";

        /// <summary>
        /// 工作面选择（默认：XY）
        /// </summary>
        [JsonPropertyName("PlaneSelection")]
        [Required]
        public string PlaneSelection { get; set; } = "XY";

        /// <summary>
        /// 是否反转方向
        /// </summary>
        [JsonPropertyName("IsRotationReverse")]
        public bool IsRotationReverse { get; set; }

        /// <summary>
        /// 启用虚拟AB输出
        /// </summary>
        [JsonPropertyName("VirtualABEnable")]
        public bool VirtualABEnable { get; set; }

        /// <summary>
        /// 在轴/离轴模式（默认：在轴）
        /// </summary>
        [JsonPropertyName("OnOffAxisMode")]
        public string OnOffAxisMode { get; set; } = "在轴";

        /// <summary>
        /// 间距输出方式（默认：AB输出）
        /// </summary>
        [JsonPropertyName("IntervalOutputMethod")]
        public string IntervalOutputMethod { get; set; } = "AB输出";

        /// <summary>
        /// 齿数（范围1-128，默认：24）
        /// </summary>
        [JsonPropertyName("ToothNumber")]
        [Range(1, 128)]
        public int ToothNumber { get; set; } = 24;

        /// <summary>
        /// 禁止区范围（范围1-4，默认：3）
        /// </summary>
        [JsonPropertyName("DeathRange")]
        [Range(1, 4)]
        public int DeathRange { get; set; } = 3;

        /// <summary>
        /// 休眠模式配置
        /// </summary>
        [JsonPropertyName("SleepSettings")]
        public SleepConfig SleepSettings { get; set; } = new SleepConfig();

        /// <summary>
        /// 工作采样率（默认：100Hz）
        /// </summary>
        [JsonPropertyName("WorkingSampleFrequency")]
        public string WorkingSampleFrequency { get; set; } = "100Hz";

        /// <summary>
        /// 高速检测阈值（范围1-64，默认：6）
        /// </summary>
        [JsonPropertyName("HighSpeedJudge")]
        [Range(1, 64)]
        public int HighSpeedJudge { get; set; } = 6;

        /// <summary>
        /// 是否启用滤波功能
        /// </summary>
        [JsonPropertyName("FilterEnable")]
        public bool FilterEnable { get; set; }

        /// <summary>
        /// 滤波时间（范围1-256，默认：150）
        /// </summary>
        [JsonPropertyName("FilterTime")]
        [Range(1, 256)]
        public int FilterTime { get; set; } = 150;

        /// <summary>
        /// 启用唤醒AB输出
        /// </summary>
        [JsonPropertyName("WakeUpABDelayEnable")]
        public bool WakeUpABDelayEnable { get; set; }

        /// <summary>
        /// 使用离轴校准参数
        /// </summary>
        [JsonPropertyName("UseOffAxisParameter")]
        public bool UseOffAxisParameter { get; set; }

        /// <summary>
        /// 离轴校准参数
        /// </summary>
        [JsonPropertyName("OffAxisCalibrationParams")]
        public OffAxisCalibrationParams OffAxisCalibrationParams { get; set; } = new OffAxisCalibrationParams();
    }

    /// <summary>
    /// 休眠功能配置参数
    /// </summary>
    public class SleepConfig
    {
        /// <summary>
        /// 是否启用休眠功能
        /// </summary>
        [JsonPropertyName("IsSleepEnabled")]
        public bool IsSleepEnabled { get; set; } = true;

        /// <summary>
        /// 休眠期采样时间（范围0-63，默认：31）
        /// </summary>
        [JsonPropertyName("SleepSampleTime")]
        [Range(0, 63)]
        public int SleepSampleTime { get; set; } = 31;

        /// <summary>
        /// 进入休眠时长（范围1-128，默认：4）
        /// </summary>
        [JsonPropertyName("EnterSleepTime")]
        [Range(1, 128)]
        public int EnterSleepTime { get; set; } = 4;

        /// <summary>
        /// 唤醒阈值（范围1-8，默认：2）
        /// </summary>
        [JsonPropertyName("WakeUpThreshold")]
        [Range(1, 8)]
        public int WakeUpThreshold { get; set; } = 2;
    }

    /// <summary>
    /// 离轴校准参数（16进制格式）
    /// </summary>
    public class OffAxisCalibrationParams
    {
        /// <summary>
        /// 离轴校准参数FG
        /// </summary>
        public ushort FG { get; set; }

        /// <summary>
        /// 离轴校准参数FXO
        /// </summary>
        public ushort FXO { get; set; }

        /// <summary>
        /// 离轴校准参数FYO
        /// </summary>
        public ushort FYO { get; set; }

        /// <summary>
        /// 离轴校准参数SG
        /// </summary>
        public ushort SG { get; set; }

        /// <summary>
        /// 离轴校准参数SXO
        /// </summary>
        public ushort SXO { get; set; }

        /// <summary>
        /// 离轴校准参数SYO
        /// </summary>
        public ushort SYO { get; set; }
    }
}
