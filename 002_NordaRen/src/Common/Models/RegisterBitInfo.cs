/*
 * Represents one bit of a register field shown in the UI. Setting BitValue merges that bit into
 * the owning RegisterBitsInfo.Value, whose setter in turn patches the full register value in
 * RegisterInfo. BitChangeCommand then writes that full register value to the chip through the
 * shared context and stores the returned status. RegisterBitsInfo must be assigned before BitValue
 * changes, because the setter dereferences it.
 */
namespace NordaRen.Common.Models
{
    using System;
    using Prism.Commands;
    using Prism.Mvvm;

    using NordaRen.Chip.GALMEZO5791StateMachine;
    using NordaRen.ViewModels;

    /// <summary>
    /// 寄存器位信息类
    /// </summary>
    class RegisterBitInfo : BindableBase
    {
        /// <summary>
        /// 寄存器位值
        /// </summary>
        public byte _bitValue;

        /// <summary>
        /// GALMEZO5791状态机上下文实例
        /// </summary>
        private GALMEZO5791Context _galmezo5791Context;

        /// <summary>
        /// 位改变命令
        /// </summary>
        public DelegateCommand BitChangeCommand { get; init; }
        /// <summary>
        /// 寄存器位位置
        /// </summary>
        public byte BitLocation { get; set; }
        /// <summary>
        /// 寄存器位值
        /// </summary>
        public byte BitValue
        {
            get { return _bitValue; }
            set
            {
                // This check stops the two setters from calling each other forever. When
                // RegisterBitsInfo.Value pushes bits back into this object, the bit already
                // matches and nothing more happens.
                if (_bitValue != value)
                {
                    SetProperty(ref _bitValue, value);
                    UInt16 waitChangeBit;

                    waitChangeBit = 1;
                    // Builds a one-bit mask at this bit's position within the field, not within
                    // the whole register.
                    waitChangeBit <<= BitLocation;

                    // Clears the bit and ORs in the new value. For a field value of 0b0101,
                    // BitLocation 1 and a new bit of 1: 0b0101 & ~0b0010 = 0b0101, then OR 0b0010
                    // gives 0b0111. The bit value must be 0 or 1, or it spills into higher bits.
                    RegisterBitsInfo.Value = (UInt16)((RegisterBitsInfo.Value & ~waitChangeBit) | (_bitValue << BitLocation));
                }
            }
        }
        /// <summary>
        /// 寄存器位信息所属的寄存器位信息集合
        /// </summary>
        public RegisterBitsInfo RegisterBitsInfo { get; set; }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="bitLocation">位偏移量</param>
        /// <param name="bitValue">位值</param>
        public RegisterBitInfo(byte bitLocation, byte bitValue)
        {
            BitLocation = bitLocation;
            // Assigns the field directly so no write-back runs during construction, while
            // RegisterBitsInfo is still unset.
            _bitValue = bitValue;

            _galmezo5791Context = GALMEZO5791Context.GetInstance();

            this.BitChangeCommand = new DelegateCommand(BitChange);
        }
        /// <summary>
        /// 位改变命令委托方法
        /// </summary>
        private void BitChange()
        {
            // The event is held reset for the duration of the write, so anything waiting on it
            // blocks until the write call returns.
            MainWindowViewModel.ReadChipIDResetEvent.Reset();
            // Sends the whole register value, not just this bit or field, and records the write
            // result on the register.
            this.RegisterBitsInfo.RegisterInfo.Status = this._galmezo5791Context.WriteRegister(this.RegisterBitsInfo.Address, this.RegisterBitsInfo.RegisterInfo.Value);
            MainWindowViewModel.ReadChipIDResetEvent.Set();
        }
    }
}
