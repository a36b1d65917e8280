namespace NordaRen.Common.Models
{
    using System;

    /// <summary>
    /// 角度-原始值数据点
    /// 模型层数据结构体
    /// </summary>
    public struct DataPoint
    {
        /// <summary>
        /// 角度值 (0-360度)
        /// </summary>
        public double Angle;

        /// <summary>
        /// X轴原始值 (0-65535)
        /// </summary>
        public ushort X;

        /// <summary>
        /// Y轴原始值 (0-65535)
        /// </summary>
        public ushort Y;

        /// <summary>
        /// 时间戳
        /// </summary>
        public DateTime Timestamp;

        public DataPoint(double angle, ushort x, ushort y)
        {
            Angle = angle;
            X = x;
            Y = y;
            // Timestamp is local wall-clock time at construction. default(DataPoint) leaves it as
            // DateTime.MinValue.
            Timestamp = DateTime.Now;
        }
    }
}
