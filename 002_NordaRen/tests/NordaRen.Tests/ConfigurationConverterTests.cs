/*
 * Tests ConfigurationConverter in three ways: a config is packed into register words and unpacked
 * again, validation must flag bad ranges and unknown option strings, and comparison must report
 * which settings differ. The converter has no per-test setup, and xUnit builds a new instance of
 * this class for each test. Every config is freshly built, so no test sees another's changes.
 */
using NordaRen.Common.Models;
using NordaRen.Services;
using Xunit;

namespace NordaRen.Tests
{
    public class ConfigurationConverterTests
    {
        private readonly ConfigurationConverter _converter = new ConfigurationConverter();

        /// <summary>
        /// Returns a new object on each call, so a test that changed it could not affect another
        /// test.
        /// </summary>
        private static ProductionConfig NonDefaultConfig() => new ProductionConfig
        {
            PlaneSelection = "XZ",
            IsRotationReverse = true,
            VirtualABEnable = true,
            OnOffAxisMode = "离轴",
            IntervalOutputMethod = "串口输出",
            ToothNumber = 128,
            DeathRange = 4,
            SleepSettings = new SleepConfig { IsSleepEnabled = false, SleepSampleTime = 63, EnterSleepTime = 1, WakeUpThreshold = 8 },
            WorkingSampleFrequency = "500Hz",
            HighSpeedJudge = 64,
            FilterEnable = true,
            FilterTime = 256,
            WakeUpABDelayEnable = true
        };

        [Fact]
        public void RegisterRoundTripKeepsEverySetting()
        {
            var config = NonDefaultConfig();

            var registers = _converter.ConvertToRegisterConfig(config);
            var back = _converter.ConvertFromRegisterConfig(registers);

            // These four words are the fixed encoding of the NonDefaultConfig values; editing any
            // value in that builder may change them.
            Assert.Equal(0xBCFF, registers[0x03]);
            Assert.Equal(0xFF00, registers[0x04]);
            Assert.Equal(0xFFFF, registers[0x06]);
            Assert.Equal(0x0003, registers[0x07]);
            // Round trip is judged by CompareConfigs, so it covers every item that method compares
            // rather than a hand-picked list.
            Assert.True(_converter.CompareConfigs(config, back).IsMatch);
        }

        [Fact]
        public void ValidateRejectsOutOfRangeAndUnknownValues()
        {
            // The default config must pass, so the errors below come only from the five fields
            // changed next.
            Assert.True(_converter.ValidateConfig(new ProductionConfig()).IsValid);

            var config = new ProductionConfig { ToothNumber = 0, PlaneSelection = "XX", OnOffAxisMode = "半轴", IntervalOutputMethod = "PWM", WorkingSampleFrequency = "1kHz" };
            var result = _converter.ValidateConfig(config);

            Assert.False(result.IsValid);
            // Five bad fields give five messages: each bad field adds exactly one.
            Assert.Equal(5, result.ErrorMessages.Count);
        }

        [Fact]
        public void CompareCountsMismatches()
        {
            // Two fields differ from the defaults, so MismatchCount must be 2.
            var chip = new ProductionConfig { ToothNumber = 12, PlaneSelection = "YZ" };

            var result = _converter.CompareConfigs(new ProductionConfig(), chip);

            Assert.False(result.IsMatch);
            Assert.Equal(2, result.MismatchCount);
            // Order matters here: the plane item must come before the tooth-number item in
            // ComparisonItems.
            Assert.Equal(new[] { "平面选择", "齿轮齿数" }, result.ComparisonItems.Where(i => !i.IsMatch).Select(i => i.ConfigName));
        }
    }
}
