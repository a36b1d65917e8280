namespace NordaRen.Common.Models
{
    /// <summary>
    /// 用户偏好设置
    /// </summary>
    public class UserPreferences
    {
        /// <summary>
        /// 用户角色
        /// </summary>
        public int UserRoleIndex { get; set; } = 0;

        /// <summary>
        /// 通信模式 (0=USB, 1=串口)
        /// </summary>
        public int CommunicationModeIndex { get; set; } = 1;

        /// <summary>
        /// 选中的COM口
        /// </summary>
        public string SelectedComPort { get; set; } = "COM1";

        /// <summary>
        /// Initialised so newly created preferences always carry production defaults rather than
        /// null.
        /// </summary>
        public ProductionTestPreferences ProductionTestPreferences { get; set; } = new ProductionTestPreferences();

        /// <summary>
        /// 保存时间
        /// </summary>
        public DateTime SavedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Nothing here checks that PlaneMagLowerLimit (0) stays at or below PlaneMagUpperLimit
    /// (10000), or that MaxRetryCount (5) is positive. Consumers must validate these values.
    /// </summary>
    public class ProductionTestPreferences
    {
        /// <summary>
        /// 芯片复位\n通行门限
        /// </summary>
        public bool IsChipResetEnabled { get; set; } = true;

        /// <summary>
        /// 自动校准\n画圆校准
        /// </summary>
        public bool IsAutoCalibrationEnabled { get; set; } = true;

        /// <summary>
        /// 自动霍尔档位检测
        /// </summary>
        public bool IsToothTestEnabled { get; set; } = true;

        /// <summary>
        /// 平面磁通限制
        /// </summary>
        public double PlaneMagUpperLimit { get; set; } = 10000;

        /// <summary>
        /// 最大尝试次数
        /// </summary>
        public int MaxRetryCount { get; set; }  = 5;

        /// <summary>
        /// 自动检测启动
        /// </summary>
        public bool IsAutoTestEnabled { get; set; } = false;

        /// <summary>
        /// 平面磁通检测启动
        /// </summary>
        public bool IsPlaneMagTestEnabled { get; set; } = false;

        /// <summary>
        /// 平面磁通下限
        /// </summary>
        public double PlaneMagLowerLimit { get; set; } = 0;
    }
}
