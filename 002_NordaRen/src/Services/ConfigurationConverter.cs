/*
 * Converts a production configuration into packed 16-bit register words and back, checks it
 * against data annotations and fixed option lists, and builds comparison and display rows.
 * ConvertToRegisterConfig and ConvertFromRegisterConfig use the same bit layout for the four
 * registers. Counted settings are stored as the value minus one and decoded as the raw bits plus
 * one. The two lookup dictionaries are shared by encoding, decoding and validation, so adding an
 * option there changes all three.
 */
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NordaRen.Services;

/// <summary>
/// Holds no state other than the two read-only lookup maps, so one instance can be reused across
/// calls.
/// </summary>
public class ConfigurationConverter : IConfigurationConverter
{
    // Plane selection mapping (0x61)
    private readonly Dictionary<string, byte> _planeSelectionMap = new()
    {
        { "XY", 0b00 }, { "YZ", 0b01 }, { "XZ", 0b10 }
    };
    // Working sample frequency mapping (0x66)
    private readonly Dictionary<string, byte> _workingSampleFrequencyMap = new()
    {
        { "100Hz", 0b00 }, { "150Hz", 0b01 }, { "200Hz", 0b10 }, { "500Hz", 0b11 }
    };

    /// <summary>
    /// Builds each register word from zero by OR-ing masked and shifted fields. Values outside a
    /// field's range are not rejected here, so run ValidateConfig first.
    /// </summary>
    public Dictionary<byte, ushort> ConvertToRegisterConfig(ProductionConfig productionConfig)
    {
        // Keys are the register address bytes taken from the Register_ADD enum, and values are the
        // full 16-bit words to write.
        var registerConfig = new Dictionary<byte, ushort>();

        // 0x03 - IO端口低11位，沉睡起始评估
        ushort register0x03 = 0; // 初始化为0

        // Bit[6:0] - 齿数
        byte toothNumValue = (byte)(productionConfig.ToothNumber - 1);
        // The mask keeps seven bits, so tooth counts 1 to 128 fit. For example, 60 is stored as 59
        // (0x3B), while 130 becomes 129 & 0x7F = 1 and later reads back as 2.
        register0x03 |= (ushort)(toothNumValue & 0x7F);

        // Bit[7] - 旋转方向
        if (productionConfig.IsRotationReverse)
        {
            // The bit is set only for reverse rotation; forward rotation leaves it at zero.
            register0x03 |= (1 << 7);
        }

        // Bit[8] - 间隔输出方式
        if (productionConfig.IntervalOutputMethod == "AB输出")
        {
            // Only the exact text "AB输出" sets the bit. Any other text, including "串口输出", leaves it
            // at zero, and decoding reads zero as "串口输出".
            register0x03 |= (1 << 8);
        }

        // Bit[9] - 在轴/离轴模式
        if (productionConfig.OnOffAxisMode == "在轴")
        {
            // Only the exact text "在轴" sets the bit; every other value decodes as "离轴".
            register0x03 |= (1 << 9);
        }

        // Bit[10] - 虚拟AB使能
        if (productionConfig.VirtualABEnable)
        {
            // This is the last bit of the low 11-bit group.
            register0x03 |= (1 << 10);
        }

        // 0x03 - Bit[13:11] - 唤醒阈值
        byte wakeUpThresholdValue = (byte)(productionConfig.SleepSettings.WakeUpThreshold - 1);
        // This field has three bits, so thresholds 1 to 8 fit. For example, threshold 3 becomes 2
        // << 11 = 0x1000.
        register0x03 |= (ushort)(wakeUpThresholdValue << 11);

        // 0x03 - Bit[15:14] - 平面选择 (0x61)
        if (_planeSelectionMap.TryGetValue(productionConfig.PlaneSelection, out byte planeValue))
        {
            // An unknown plane name leaves bits 15:14 at 00, which decodes as "XY".
            register0x03 |= (ushort)(planeValue << 14);
        }

        // 将计算出的0x03值赋给寄存器
        registerConfig[(byte)Register_ADD.Config_ADD] = register0x03;

        // 0x04 - 未用寄存器保存，睡眠相关
        ushort register0x04 = 0; // 初始化为0

        // Bit[6:0] - 睡眠时间
        byte enterSleepTimeValue = (byte)(productionConfig.SleepSettings.EnterSleepTime - 1);
        // The seven-bit mask gives a range of 1 to 128, using the same minus-one rule as the tooth
        // count.
        register0x04 |= (ushort)(enterSleepTimeValue & 0x7F);

        // Bit[7] - 睡眠使能
        if (productionConfig.SleepSettings.IsSleepEnabled)
        {
            // The bit is set only when sleep is enabled.
            register0x04 |= (1 << 7);
        }

        // Bit[13:8] - 睡眠采样时间
        register0x04 |= (ushort)((productionConfig.SleepSettings.SleepSampleTime & 0x3F) << 8);

        // Bit[15:14] - 死区大小
        byte deathRangeValue = (byte)(productionConfig.DeathRange - 1);
        // The two-bit mask gives death range levels 1 to 4. For example, level 4 is stored as 3 <<
        // 14 = 0xC000.
        register0x04 |= (ushort)((deathRangeValue & 0x03) << 14);

        // 将计算出的0x04值赋给寄存器
        registerConfig[(byte)Register_ADD.Config2_ADD] = register0x04;

        // 0x06 - 带宽控制区域
        ushort register0x06 = 0; // 初始化为0

        // Bit[1:0] - 工作采样频率
        if (_workingSampleFrequencyMap.TryGetValue(productionConfig.WorkingSampleFrequency, out byte workingSampleFrequencyValue))
        {
            // Unlike the other fields, this value comes from the map and not from the minus-one
            // rule. An unknown frequency leaves the bits at 00, which reads back as "100Hz".
            register0x06 |= workingSampleFrequencyValue;
        }

        // Bit[9:2] - 过滤窗口时间
        byte filterTimeValue = (byte)(productionConfig.FilterTime - 1);
        // The byte cast already limits the value to eight bits, giving 1 to 256. For example,
        // filter time 10 becomes 9 << 2 = 0x24.
        register0x06 |= (ushort)((filterTimeValue & 0xFF) << 2);

        // Bit[15:10] - 高速判定
        byte highSpeedJudgeValue = (byte)(productionConfig.HighSpeedJudge - 1);
        // This field has six bits, so values 1 to 64 fit. For example, 64 becomes 63 << 10 =
        // 0xFC00.
        register0x06 |= (ushort)((highSpeedJudgeValue & 0x3F) << 10);

        // 将计算出的0x06值赋给寄存器
        registerConfig[(byte)Register_ADD.Config3_ADD] = register0x06;

        // 0x07 - 其它控制区域
        ushort register0x07 = 0; // 初始化为0

        // Bit[0] - 过滤窗口使能
        if (productionConfig.FilterEnable)
        {
            // Bit 0 is set only when the filter window is enabled.
            register0x07 |= (1 << 0);
        }

        // Bit[1] - 唤醒后AB延时使能
        if (productionConfig.WakeUpABDelayEnable)
        {
            // Bit 1 is set only when the AB delay after wake-up is enabled.
            register0x07 |= (1 << 1);
        }

        // 将计算出的0x07值赋给寄存器
        registerConfig[(byte)Register_ADD.Config4_ADD] = register0x07;

        // Each call writes the same four register keys. ConvertFromRegisterConfig reads exactly
        // those keys.
        return registerConfig;
    }
/// <summary>
/// 将寄存器配置转换为生产配置
/// </summary>
/// <param name="registerConfig">寄存器配置</param>
/// <returns>生产配置</returns>
public ProductionConfig ConvertFromRegisterConfig(Dictionary<byte, ushort> registerConfig)
{
    // A register missing from the input leaves its fields at the ProductionConfig defaults, so a
    // partial map gives a partly default result.
    var productionConfig = new ProductionConfig();

    // 0x03 - IO端口低11位，沉睡起始评估
    if (registerConfig.TryGetValue((byte)Register_ADD.Config_ADD, out ushort register0x03))
    {
        // Bit[6:0] - 齿数
        byte toothNumValue = (byte)(register0x03 & 0x7F);
        // Adding one reverses the encoding, so a raw 0 becomes tooth count 1.
        productionConfig.ToothNumber = toothNumValue + 1;

        // Bit[7] - 旋转方向
        productionConfig.IsRotationReverse = (register0x03 & (1 << 7)) != 0;

        // Bit[8] - 间隔输出方式
        productionConfig.IntervalOutputMethod = (register0x03 & (1 << 8)) != 0 ? "AB输出" : "串口输出";

        // Bit[9] - 在轴/离轴模式
        productionConfig.OnOffAxisMode = (register0x03 & (1 << 9)) != 0 ? "在轴" : "离轴";

        // Bit[10] - 虚拟AB使能
        productionConfig.VirtualABEnable = (register0x03 & (1 << 10)) != 0;

        // 0x03 - Bit[13:11] - 唤醒阈值
        byte wakeUpThresholdValue = (byte)((register0x03 >> 11) & 0x07);
        // Masking to three bits after the shift gives thresholds 1 to 8.
        productionConfig.SleepSettings.WakeUpThreshold = wakeUpThresholdValue + 1;

        // 0x03 - Bit[15:14] - 平面选择 (0x61)
        byte planeValue = (byte)((register0x03 >> 14) & 0x03);
        // The raw value 3 has no map entry, so FirstOrDefault returns a default pair with a null
        // key and the fallback gives "XY".
        productionConfig.PlaneSelection = _planeSelectionMap.FirstOrDefault(x => x.Value == planeValue).Key ?? "XY";
    }

    // 0x04 - 未用寄存器保存，睡眠相关
    if (registerConfig.TryGetValue((byte)Register_ADD.Config2_ADD, out ushort register0x04))
    {
        // Bit[6:0] - 睡眠时间
        byte enterSleepTimeValue = (byte)(register0x04 & 0x7F);
        // Uses the same plus-one rule as the tooth count, so raw values 0 to 127 become 1 to 128.
        productionConfig.SleepSettings.EnterSleepTime = enterSleepTimeValue + 1;

        // Bit[7] - 睡眠使能
        productionConfig.SleepSettings.IsSleepEnabled = (register0x04 & (1 << 7)) != 0;

        // Bit[13:8] - 睡眠采样时间
        productionConfig.SleepSettings.SleepSampleTime = (register0x04 >> 8) & 0x3F;

        // Bit[15:14] - 死区大小
        byte deathRangeValue = (byte)((register0x04 >> 14) & 0x03);
        // Raw values 0 to 3 become levels 1 to 4.
        productionConfig.DeathRange = deathRangeValue + 1;
    }

    // 0x06 - 带宽控制区域
    if (registerConfig.TryGetValue((byte)Register_ADD.Config3_ADD, out ushort register0x06))
    {
        // Bit[1:0] - 工作采样频率
        byte frequencyValue = (byte)(register0x06 & 0x03);
        // Each of the four two-bit values has an entry in the frequency map, so the lookup finds a
        // name for every raw value.
        productionConfig.WorkingSampleFrequency = _workingSampleFrequencyMap.FirstOrDefault(x => x.Value == frequencyValue).Key ?? "100Hz";

        // Bit[9:2] - 过滤窗口时间
        byte filterTimeValue = (byte)((register0x06 >> 2) & 0xFF);
        // The eight-bit field gives filter times 1 to 256.
        productionConfig.FilterTime = filterTimeValue + 1;

        // Bit[15:10] - 高速判定
        byte highSpeedJudgeValue = (byte)((register0x06 >> 10) & 0x3F);
        // The six-bit field gives values 1 to 64.
        productionConfig.HighSpeedJudge = highSpeedJudgeValue + 1;
    }

    // 0x07 - 其它控制区域
    if (registerConfig.TryGetValue((byte)Register_ADD.Config4_ADD, out ushort register0x07))
    {
        // Bit[0] - 过滤窗口使能
        productionConfig.FilterEnable = (register0x07 & (1 << 0)) != 0;

        // Bit[1] - 唤醒后AB延时使能
        productionConfig.WakeUpABDelayEnable = (register0x07 & (1 << 1)) != 0;
    }

    // Boolean flags from a missing register 0x07 keep their defaults.
    return productionConfig;
}

/// <summary>
/// 验证生产配置是否符合数据要求
/// </summary>
/// <param name="productionConfig">生产配置</param>
/// <returns>验证结果</returns>
public ConfigValidationResult ValidateConfig(ProductionConfig productionConfig)
{
    // The result starts as valid. Each failed check clears the flag and adds a message, so one
    // pass collects every problem instead of stopping at the first.
    var result = new ConfigValidationResult
    {
        IsValid = true // 默认为真
    };

    // 使用数据注解验证基本属性范围
    var validationContext = new System.ComponentModel.DataAnnotations.ValidationContext(productionConfig);
    var validationResults = new System.Collections.Generic.List<System.ComponentModel.DataAnnotations.ValidationResult>();

    // The last argument, true, makes the validator check every validation attribute and not only
    // the required ones.
    bool isValid = System.ComponentModel.DataAnnotations.Validator.TryValidateObject(
        productionConfig, validationContext, validationResults, true);

    if (!isValid)
    {
        result.IsValid = false;
        // All annotation messages are added before the business-rule messages, so the list order
        // follows the check order.
        result.ErrorMessages.AddRange(validationResults.Select(vr => vr.ErrorMessage));
    }

    // 验证自定义特定业务规则
    // 验证平面选择
    if (!_planeSelectionMap.ContainsKey(productionConfig.PlaneSelection))
    {
        result.IsValid = false;
        // Dictionary.ContainsKey throws ArgumentNullException on a null key, so a null
        // PlaneSelection ends validation with an exception instead of a message.
        result.ErrorMessages.Add($"平面选择值无效: {productionConfig.PlaneSelection}，必须为XY、YZ或XZ");
    }

    // 验证在轴/离轴模式
    if (productionConfig.OnOffAxisMode != "在轴" && productionConfig.OnOffAxisMode != "离轴")
    {
        result.IsValid = false;
        // This uses the same exact literals that the encoder tests, so a value that passes here
        // encodes as intended.
        result.ErrorMessages.Add($"在轴/离轴模式值无效: {productionConfig.OnOffAxisMode}，必须为'在轴'或'离轴'");
    }

    // 验证间隔输出方式
    if (productionConfig.IntervalOutputMethod != "AB输出" && productionConfig.IntervalOutputMethod != "串口输出")
    {
        result.IsValid = false;
        // Both accepted values match the strings the decoder produces.
        result.ErrorMessages.Add($"间隔输出方式值无效: {productionConfig.IntervalOutputMethod}，必须为'AB输出'或'串口输出'");
    }

    // 验证工作采样频率
    if (!_workingSampleFrequencyMap.ContainsKey(productionConfig.WorkingSampleFrequency))
    {
        result.IsValid = false;
        // The list in the message matches the keys of _workingSampleFrequencyMap.
        result.ErrorMessages.Add($"工作采样频率值无效: {productionConfig.WorkingSampleFrequency}，必须为100Hz、150Hz、200Hz或500Hz");
    }

    // IsValid is true only when no check added a message.
    return result;
}

/// <summary>
/// 比较两个配置的差异
/// </summary>
/// <param name="config1">导入的配置</param>
/// <param name="config2">芯片读取的配置</param>
/// <returns>比较结果</returns>
public ConfigComparisonResult CompareConfigs(ProductionConfig config1, ProductionConfig config2)
{
    // Treats config1 as the imported side and config2 as the chip side, matching the ImportedValue
    // and ChipValue fields below.
    var result = new ConfigComparisonResult();

    // 定义要比较的字段及其对应的值和显示名称
    var fieldsToCompare = new List<(string Name, string Value1, string Value2)>
    {
        ("平面选择", config1.PlaneSelection, config2.PlaneSelection),
        ("在轴/离轴模式", config1.OnOffAxisMode, config2.OnOffAxisMode),
        ("间隔输出方式", config1.IntervalOutputMethod, config2.IntervalOutputMethod),
        ("旋转方向", config1.IsRotationReverse ? "反向" : "正向", config2.IsRotationReverse ? "反向" : "正向"),
        ("齿轮齿数", config1.ToothNumber.ToString(), config2.ToothNumber.ToString()),
        ("死区大小", config1.DeathRange.ToString(), config2.DeathRange.ToString()),
        ("虚拟AB使能", config1.VirtualABEnable.ToString(), config2.VirtualABEnable.ToString()),
        ("睡眠使能", config1.SleepSettings.IsSleepEnabled ? "启用" : "禁用", config2.SleepSettings.IsSleepEnabled ? "启用" : "禁用"),
        ("睡眠采样时间", config1.SleepSettings.SleepSampleTime.ToString(), config2.SleepSettings.SleepSampleTime.ToString()),
        ("进入睡眠时间", config1.SleepSettings.EnterSleepTime.ToString(), config2.SleepSettings.EnterSleepTime.ToString()),
        ("唤醒阈值", config1.SleepSettings.WakeUpThreshold.ToString(), config2.SleepSettings.WakeUpThreshold.ToString()),
        ("工作采样频率", config1.WorkingSampleFrequency, config2.WorkingSampleFrequency),
        ("高速判定", config1.HighSpeedJudge.ToString(), config2.HighSpeedJudge.ToString()),
        ("过滤窗口使能", config1.FilterEnable.ToString(), config2.FilterEnable.ToString()),
        ("过滤窗口时间", config1.FilterTime.ToString(), config2.FilterTime.ToString()),
        ("唤醒后AB延时使能", config1.WakeUpABDelayEnable ? "启用" : "禁用", config2.WakeUpABDelayEnable ? "启用" : "禁用")
    };

    // 检查每个字段是否匹配
    foreach (var (name, value1, value2) in fieldsToCompare)
    {
        // Uses ordinal string equality. Some flags are compared as "True"/"False" from ToString
        // and others as Chinese labels, but both sides always use the same form.
        bool isMatch = value1 == value2;
        result.ComparisonItems.Add(new ConfigComparisonItem
        {
            ConfigName = name,
            ImportedValue = value1,
            ChipValue = value2,
            IsMatch = isMatch
        });

        if (!isMatch)
        {
            // MismatchCount is never reset here, so it depends on ConfigComparisonResult starting
            // at zero.
            result.MismatchCount++;
        }
    }

    // A result with zero mismatches counts as a match. All sixteen fields are always compared, so
    // the comparison is never empty.
    result.IsMatch = result.MismatchCount == 0;
    // The summary includes the mismatch count. For example, three differing fields give "配置不一致，共有
    // 3 项差异".
    result.Summary = result.IsMatch ? "配置一致" : $"配置不一致，共有 {result.MismatchCount} 项差异";

    return result;
}

/// <summary>
/// 获取配置的显示项
/// </summary>
/// <param name="config">配置</param>
/// <returns>配置显示项列表</returns>
public List<ConfigDisplayItem> GetConfigDisplayItems(ProductionConfig config)
{
    // The rows follow the comparison order, with the configuration name added first. Units
    // describe the scale of each value; for example, 高速判定 3 means 3 × 100 RPM.
    return new List<ConfigDisplayItem>
    {
        new ConfigDisplayItem { DisplayName = "配置名称", Value = config.ConfigurationName },
        new ConfigDisplayItem { DisplayName = "平面选择", Value = config.PlaneSelection },
        new ConfigDisplayItem { DisplayName = "在轴/离轴模式", Value = config.OnOffAxisMode },
        new ConfigDisplayItem { DisplayName = "间隔输出方式", Value = config.IntervalOutputMethod },
        new ConfigDisplayItem { DisplayName = "旋转方向", Value = config.IsRotationReverse ? "反向" : "正向" },
        new ConfigDisplayItem { DisplayName = "齿轮齿数", Value = config.ToothNumber.ToString(), Unit = "齿" },
        new ConfigDisplayItem { DisplayName = "死区大小", Value = config.DeathRange.ToString(), Unit = "级" },
        new ConfigDisplayItem { DisplayName = "虚拟AB使能", Value = config.VirtualABEnable ? "启用" : "禁用" },
        new ConfigDisplayItem { DisplayName = "睡眠使能", Value = config.SleepSettings.IsSleepEnabled ? "启用" : "禁用" },
        new ConfigDisplayItem { DisplayName = "睡眠采样时间", Value = config.SleepSettings.SleepSampleTime.ToString(), Unit = "×20ms" },
        new ConfigDisplayItem { DisplayName = "进入睡眠时间", Value = config.SleepSettings.EnterSleepTime.ToString(), Unit = "×5s" },
        new ConfigDisplayItem { DisplayName = "唤醒阈值", Value = config.SleepSettings.WakeUpThreshold.ToString(), Unit = "×5Code" },
        new ConfigDisplayItem { DisplayName = "工作采样频率", Value = config.WorkingSampleFrequency },
        new ConfigDisplayItem { DisplayName = "高速判定", Value = config.HighSpeedJudge.ToString(), Unit = "×100RPM" },
        new ConfigDisplayItem { DisplayName = "过滤窗口使能", Value = config.FilterEnable ? "启用" : "禁用" },
        new ConfigDisplayItem { DisplayName = "过滤窗口时间", Value = config.FilterTime.ToString(), Unit = "ms" },
        new ConfigDisplayItem { DisplayName = "唤醒后AB延时使能", Value = config.WakeUpABDelayEnable ? "启用（固定15ms）" : "禁用（动态计算）" }
    };
}
}
