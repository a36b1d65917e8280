/*
 * Uploads the sensor control board firmware to the chip from a .bin file at a fixed relative path.
 * The constructor checks that file, reports its size, and enables DownloadCommand only while the
 * file exists and no download is running. Download runs IAP_DataLoad on a pool thread with
 * MainWindowViewModel.ReadChipIDResetEvent reset around it. IAP_DataLoad reads the whole file and
 * steps the shared GALMEZO5791Context through the IAP commands in a fixed order, stopping at the
 * first failure. Progress events from the USB or UART mode drive IAPProgress.
 */
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace NordaRen.ViewModels.Dialogs
{
    internal class FirmwareUpdateViewModel : BindableBase, IDialogAware
    {
        private string _scbFirmwarePath;
        
        private string _firmwareStatusMessage;
        private bool _isFirmwareFileExists;
        /// <summary>
        /// Starts true, so at first only the file check decides whether the download command is
        /// enabled.
        /// </summary>
        private bool _isDownloadBtnEnable = true;
        private double _IAPProgress;
        private GALMEZO5791Context _galmezo5791Context;
        public DelegateCommand DownloadCommand { get; init; }

        #region 属性
        public string? SCBFirmwarePath 
        { 
            get => _scbFirmwarePath; 
            set => SetProperty(ref _scbFirmwarePath, value); 
        }
        
        
        
        public string? FirmwareStatusMessage 
        { 
            get => _firmwareStatusMessage; 
            set => SetProperty(ref _firmwareStatusMessage, value); 
        }
        
        public bool IsFirmwareFileExists 
        { 
            get => _isFirmwareFileExists; 
            set => SetProperty(ref _isFirmwareFileExists, value); 
        }

        public double IAPProgress
        {
            get => _IAPProgress;
            set => SetProperty(ref _IAPProgress, value);
        }
        public bool IsDownloadBtnEnable
        {
            get => _isDownloadBtnEnable;
            set
            {
                SetProperty(ref _isDownloadBtnEnable,value);
                // CanDownload reads this flag, so the command is told to re-query it on every
                // change; this is what refuses a second click while a download runs.
                DownloadCommand.RaiseCanExecuteChanged();
            }
        }
        public string Title => "固件更新界面";
        #endregion

        #region
        public event Action<IDialogResult> RequestClose;

        public FirmwareUpdateViewModel(IEventAggregator eventAggregator)
        {
            _galmezo5791Context = GALMEZO5791Context.GetInstance();

            // ProgressUpdate filters the progress events so that only USB or UART mode sources
            // move the bar.
            eventAggregator.GetEvent<TransProgressDataEvent>().Subscribe(ProgressUpdate);
            // 初始化命令
            DownloadCommand = new DelegateCommand(async () => await Download(), CanDownload);

            // 初始化文件路径
            SCBFirmwarePath=@".\Config\SensorControlBoard.bin";

            // 检查固件文件是否存在
            CheckFirmwareFileExists();
        }

        /// <summary>
        /// 执行下载
        /// </summary>
        /// <returns></returns>
        private async Task Download()
        {
            // Disabling through the setter here also disables DownloadCommand for the whole
            // upload.
            IsDownloadBtnEnable = false;

            // The upload runs on a pool thread. ReadChipIDResetEvent is reset before IAP_DataLoad
            // and set again when it returns, whatever result it gives. The button then stays
            // disabled for a further 2000 ms.
            await Task.Run(() =>
            {
                //阻断状态点线程
                MainWindowViewModel.ReadChipIDResetEvent.Reset();
                IAP_DataLoad(SCBFirmwarePath);
                MainWindowViewModel.ReadChipIDResetEvent.Set();
                Thread.Sleep(2000);
            });

            IsDownloadBtnEnable = true;
        }
        
        /// <summary>
        /// 检查是否可以执行下载
        /// </summary>
        /// <returns></returns>
        private bool CanDownload()
        {
            // False while a download is in progress, or when the firmware file was missing at the
            // last check.
            return IsDownloadBtnEnable && IsFirmwareFileExists;
        }

        /// <summary>
        /// 检查固件文件是否存在
        /// </summary>
        private void CheckFirmwareFileExists()
        {
            // Checked once, from the constructor. DownloadCommand must already exist by then
            // because the end of this method raises its CanExecuteChanged.
            IsFirmwareFileExists = File.Exists(SCBFirmwarePath);
            
            
            if (!IsFirmwareFileExists)
            {
                FirmwareStatusMessage = "SCB固件文件不存在，请确认文件是否存在";
            }
            else
            {
                FileInfo scbFileInfo = new FileInfo(SCBFirmwarePath);
                
                
                // For example, a 65536-byte file gives a ready message that reports 65536 bytes.
                FirmwareStatusMessage = $"SCB固件文件已就绪，文件大小：{scbFileInfo.Length} 字节";
            }
            
            // 更新命令可执行状态
            DownloadCommand.RaiseCanExecuteChanged();
        }

        private void ProgressUpdate(ProgressDataEventArgs args)
        {
            switch (args.Source)
            {
                case "GALMEZO5791USBMode":
                case "GALMEZO5791UARTMode":
                    // The progress value is copied unchanged; no scaling happens here.
                    IAPProgress = args.Data;
                    break;

                default: break;
            }
        }


        #endregion

        #region 升级相关
        /// <summary>
        /// Returns true only if every step after bootloader entry succeeds. A missing or unopenable
        /// file re-enables the button and returns false before any chip command. Each failed IAP
        /// step shows its own error box and returns false, and exceptions from the chip calls are
        /// caught and reported the same way.
        /// </summary>
        private bool IAP_DataLoad(string loadPath)
        {
            
            byte[] bytes= new byte[] { };
            FileStream fileStream;
            try
            {
                // 检查文件是否存在
                if (!File.Exists(loadPath))
                {
                    // Checked again because the file may have been removed since the constructor
                    // checked it.
                    MessageBox.Show($"SCB固件文件不存在：{loadPath}\n请确认文件是否存在！", "文件错误", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    IsDownloadBtnEnable = true;
                    return false;
                }
                
                fileStream = new FileStream(loadPath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法打开固件文件：{ex.Message}", "文件错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                IsDownloadBtnEnable = true;
                return false;
            }

            BinaryReader reader = new BinaryReader(fileStream);
            // The whole file is read in one call, and both streams are closed before any chip
            // command, so the file is not held open during the upload.
            int fileSize = (int)fileStream.Length;

            bytes = reader.ReadBytes(fileSize);
            
            reader.Close();
            fileStream.Close();

            // Order matters: enter the bootloader, start, write the bytes, end, check against the
            // same bytes, then return to the application. A negative return from any step after
            // entry stops the sequence.
            try
            {
                //发送跳转bootloader
                _galmezo5791Context.SCB_Enter_IAP();
                //发送 IAP擦除 命令
                if (_galmezo5791Context.SCB_IAP_Start() < 0)
                {
                    MessageBox.Show("SCB IAP启动失败！\r\n请不要移除设备，再次尝试 或者 重启上位机进行固件更新！！！", "更新失败", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                //发送 IAP写入 命令
                if (_galmezo5791Context.SCB_IAP_Write(bytes) < 0)
                {
                    MessageBox.Show("SCB IAP写入异常！\r\n请不要移除设备，再次尝试 或者 重启上位机进行固件更新！！！", "更新失败", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                //发送 IAP结束 命令
                if (_galmezo5791Context.SCB_IAP_End() < 0)
                {
                    MessageBox.Show("SCB IAP结束异常！\r\n请不要移除设备，再次尝试 或者 重启上位机进行固件更新！！！", "更新失败", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                //发送 IAP校验 命令
                if (_galmezo5791Context.SCB_IAP_Check(bytes) < 0)
                {
                    MessageBox.Show("SCB IAP数据校验异常！\r\n请不要移除设备，再次尝试 或者 重启上位机进行固件更新！！！", "更新失败", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                //发送跳转APP
                if (_galmezo5791Context.SCB_Quit_IAP() < 0)
                {
                    // A failed return to the application gives false with no message box.
                    return false;
                }
                MessageBox.Show("SCB固件更新完成！\n", "更新成功", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"SCB固件更新过程中发生异常：{ex.Message}", "更新失败", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        #endregion

        
        #region 对话框定义
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            
        }
        
        
        #endregion



    }
}
