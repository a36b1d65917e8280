/*
 * Describes a named field inside a chip register: BitNum bits starting at BitBias of the register
 * at Address. Setting Value merges the field into the parent RegisterInfo.Value and then pushes
 * each bit out to the RegisterBitList entries. UserBitsEnterCommand parses typed input, bounds it
 * to the field width, applies it, and writes the whole register to the chip. RegisterInfo must be
 * set before Value changes. Otherwise the null access is swallowed by the catch, and only the
 * field's own value changes.
 */
namespace NordaRen.Common.Models
{
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;
    using Newtonsoft.Json;
    using Prism.Commands;
    using Prism.Mvvm;

    using NordaRen.Chip.GALMEZO5791StateMachine;
    using NordaRen.ViewModels;

    /// <summary>
    /// 寄存器位信息集合类
    /// </summary>
    class RegisterBitsInfo : BindableBase
    {
        /// <summary>
        /// 寄存器位信息列表
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<RegisterBitInfo> RegisterBitList { get; set; } = new ObservableCollection<RegisterBitInfo>();
        /// <summary>
        /// 用户位输入命令
        /// </summary>
        [JsonIgnore]
        public DelegateCommand<string> UserBitsEnterCommand { get; set; }
        /// <summary>
        /// 寄存器名称
        /// </summary>
        [DataMember]
        public string Name { get; init; }
        /// <summary>
        /// 寄存器位地址
        /// </summary>
        [DataMember]
        public byte Address { get; set; }
        /// <summary>
        /// 寄存器位偏移
        /// </summary>
        [DataMember]
        public byte BitBias { get; set; }
        /// <summary>
        /// 寄存器位数量
        /// </summary>
        [DataMember]
        public byte BitNum { get; set; }

        /// <summary>
        /// Holds the field alone, aligned to bit 0, not the shifted register contents.
        /// </summary>
        private UInt16 _value;
        /// <summary>
        /// 寄存器值
        /// </summary>
        [DataMember]
        public UInt16 Value
        {
            get { return _value; }
            set
            {
                // Equal values skip everything, which also ends the round trip when
                // RegisterBitInfo.BitValue writes back into this property.
                if (_value != value)
                {
                    SetProperty(ref _value, value);

                    try
                    {
                        // 更新寄存器对象中该字段的值
                        UInt16 mask = 0;
                        // Builds BitNum one-bits and shifts them to BitBias. Example: BitNum 3 and
                        // BitBias 4 give mask 0x70. A register value of 0x1234 becomes 0x1204, and
                        // a field value of 5 then ORs in 0x50 to give 0x1254. The field value is
                        // not masked, so it must already fit in BitNum bits.
                        for (int i = 0; i < BitNum; i++)
                        {
                            mask <<= 1;
                            mask++;
                        }
                        mask <<= BitBias;
                        this.RegisterInfo.Value = (UInt16)((this.RegisterInfo.Value & ~mask) | (_value << BitBias));

                        // 更新寄存器位信息列表中的值
                        foreach (RegisterBitInfo bitInfo in RegisterBitList)
                        {
                            // BitLocation counts from the field's lowest bit. For a field value of
                            // 5 (101) and BitLocation 2, (5 & 4) >> 2 = 1.
                            UInt16 bitMask = (UInt16)(1 << bitInfo.BitLocation);
                            // Goes through the BitValue setter, so each changed bit calls back
                            // into this setter with the value it already holds, which the equality
                            // check ignores.
                            bitInfo.BitValue = (byte)((_value & bitMask) >> bitInfo.BitLocation);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }
        /// <summary>
        /// 寄存器位是否只读
        /// </summary>
        [DataMember]
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// 寄存器对象
        /// </summary>
        [JsonIgnore]
        public RegisterInfo RegisterInfo { get; set; }
        /// <summary>
        /// 状态机上下文实例
        /// </summary>
        GALMEZO5791Context _galmezo5791Context;

        /// <summary>
        /// 构造函数
        /// </summary>
        public RegisterBitsInfo()
        {
            this._galmezo5791Context = GALMEZO5791Context.GetInstance();
            this.UserBitsEnterCommand = new DelegateCommand<string>(UserBitsEnter);
        }
        /// <summary>
        /// 用户位输入方法
        /// </summary>
        /// <param name="obj">输入值</param>
        void UserBitsEnter(string obj)
        {
            // Only non-empty text that parses as an unsigned 16-bit number is accepted. Negative
            // or over-range input is ignored without any message.
            if (!string.IsNullOrEmpty(obj) && UInt16.TryParse(obj, out UInt16 userValue))
            {
                // The field holds values below 2^BitNum. With BitNum 3 the limit is 8, so 7 is
                // accepted and 8 is dropped.
                double fieldLimit = Math.Pow(2, this.BitNum);
                if (userValue < fieldLimit)
                {
                    // Assigning Value first merges the field into RegisterInfo.Value, so the write
                    // below sends the updated register. If the value is unchanged, the write still
                    // happens.
                    this.Value = userValue;
                    MainWindowViewModel.ReadChipIDResetEvent.Reset();
                    this.RegisterInfo.Status = this._galmezo5791Context.WriteRegister(this.Address, this.RegisterInfo.Value);
                    MainWindowViewModel.ReadChipIDResetEvent.Set();
                }
            }
        }
    }
}
