/*
 * A bindable model of one chip register: its address, reset value, read-only flag and the bit
 * fields listed under it. Entering a value through either command writes it to the chip through
 * the shared GALMEZO5791Context and stores the result in Status. Setting Value recomputes every
 * bit field.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using ViewModel = NordaRen.ViewModels.MainWindowViewModel;
using Newtonsoft.Json;

namespace NordaRen.Common.Models
{
  internal class RegisterInfo : BindableBase
  {
    private ushort _value;
    private bool _status;
    private Chip.GALMEZO5791StateMachine.GALMEZO5791Context _galmezo5791Context;

    [DataMember]
    public ObservableCollection<RegisterBitsInfo> RegisterBitsList { get; set; } = new ObservableCollection<RegisterBitsInfo>();
    public RegisterInfo()
    {
      _galmezo5791Context = Chip.GALMEZO5791StateMachine.GALMEZO5791Context.GetInstance();

      UserEnterCommand = new DelegateCommand<string>(UserEnter);
      UserHexEnterCommand = new DelegateCommand<string>(UserHexEnter);
    }
    private void UserHexEnter(string obj)
    {
      // One to four hex digits, so any match fits in 16 bits ("FFFF" gives 65535); other input is
      // ignored and nothing is written.
      string pattern = "^[0-9a-fA-F]{1,4}$";

      if (!string.IsNullOrEmpty(obj) && Regex.IsMatch(obj, pattern))
      {
        var data = Convert.ToUInt16(obj, 16);
        // Value is updated before the write, so it changes even when the write returns false.
        Value = data;
        // ReadChipIDResetEvent stays reset while the write runs and is set again afterwards.
        ViewModel.ReadChipIDResetEvent.Reset();

        Status = _galmezo5791Context.WriteRegister(Address, data);
        ViewModel.ReadChipIDResetEvent.Set();
      }
    }

    private void UserEnter(string obj)
    {
      // Decimal input; TryParse rejects text outside 0–65535, such as "70000", and then nothing is
      // written.
      if (!string.IsNullOrEmpty(obj) && UInt16.TryParse(obj, out ushort result))
      {
        Value = result;
        ViewModel.ReadChipIDResetEvent.Reset();

        Status = _galmezo5791Context.WriteRegister(Address, result);
        ViewModel.ReadChipIDResetEvent.Set();
      }
    }

    [JsonIgnore]
    public DelegateCommand<string> UserEnterCommand { get; set; }

    [JsonIgnore]
    public DelegateCommand<string> UserHexEnterCommand { get; set; }

    [DataMember]
    public byte Address { get; set; }

    [DataMember]
    public ushort Value
    {
      get { return _value; }
      set { 
        // Because of this check, assigning the same value again does not recompute the bit fields.
        if(_value != value)
        {
          SetProperty(ref _value, value);
          foreach (var item in RegisterBitsList)
          {
            // Shifting left by movingBits drops the bits above the field, and shifting right by
            // outputBias moves the field down to bit 0. For example, BitBias 4, BitNum 3 and value
            // 0x00F0 give movingBits 9 and outputBias 13; 0x00F0<<9 truncates to 0xE000, and >>13
            // gives 7. This only holds when BitNum + BitBias is at most 16.
            byte movingBits = (byte)(16 - (item.BitNum + item.BitBias));
            byte outputBias = (byte)(movingBits + item.BitBias);

            item.Value = (ushort)((ushort)(_value << movingBits) >> outputBias);
          }
        }
      }
    }

    [JsonIgnore]
    public bool Status { 
      get { return _status; }
      set { SetProperty(ref _status , value); }
    }

    [DataMember]
    public ushort ResetValue { get; set; }

    [DataMember]
    public bool IsReadOnly { get; set; }
  }
}
