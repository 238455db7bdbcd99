using System.Linq;
using DLPC;
using LightCrafter4500;
using M3DCommon;
using M3DCommon.Data;
using Xunit;

namespace LightCrafter4500.Tests
{
    /// <summary>
    /// Drives LC4500 as the host does, through LC4500Factory, and reads what the stand-in board
    /// received. The board is shared state, so all tests stay in this one class, which xunit
    /// does not run in parallel, and each starts from a closed board.
    /// </summary>
    public class LC4500Tests
    {
        private readonly DLPC350 board = new DLPC350();
        private readonly LC4500Factory factory = new LC4500Factory();

        public LC4500Tests()
        {
            if (board.IsConnected()) board.Close();
        }

        private IProjector Connected()
        {
            var projector = factory.Create(new M3DSystemState());
            Assert.True(projector.Connect(factory.GetSeriNumFromIndex(0)));
            return projector;
        }

        [Fact]
        public void FactoryOffersOneProjectorAndCreatesIt()
        {
            Assert.Equal(1, factory.GetNumOfProjector());
            Assert.Equal(new[] { "LCR2" }, factory.GetCollectionOfSeriNum());
            Assert.IsType<LC4500>(factory.Create(new M3DSystemState()));
        }

        [Fact]
        public void ConnectReadsInfoAndCloseDisconnects()
        {
            var projector = factory.Create(new M3DSystemState());
            Assert.False(projector.Connect("other"));
            Assert.False(projector.Connection);

            Assert.True(projector.Connect("LCR2"));
            Assert.True(projector.Connection);
            Assert.Equal(912, projector.Info.Width);
            Assert.Equal(1140, projector.Info.Height);
            Assert.Equal(DLPC350.BoardSerialNumber, projector.Info.SerialNumber);

            projector.Close();
            Assert.False(projector.Connection);
            Assert.False(projector.SoftwareTrigger());
            Assert.False(projector.StartProjecting());
            Assert.False(projector.StopProjecting());
        }

        [Fact]
        public void LedCurrentIsSentAsZeroTo255AndKeptWhenOutOfRange()
        {
            var projector = Connected();
            Assert.Equal(new byte[] { 178, 178, 178 }, DLPC350.LedCurrents);
            projector.Setting.LedCurrent = 0.5f;
            Assert.Equal(new byte[] { 127, 127, 127 }, DLPC350.LedCurrents);
            projector.Setting.LedCurrent = 1.5f;
            Assert.Equal(new byte[] { 127, 127, 127 }, DLPC350.LedCurrents);
        }

        [Fact]
        public void SceneUploadsItsPatternLutAndImages()
        {
            var projector = Connected();
            projector.Setting.ExposurePeriodMs.Add(8.5f);
            projector.Setting.ExposurePeriodMs.Add(16f);
            projector.Setting.FramePeriodMs.Add(10f);
            projector.Setting.FramePeriodMs.Add(20f);

            Assert.Equal(52, DLPC350.PatLut.Length);
            Assert.All(DLPC350.PatLut, e => Assert.Equal(1, e.BitDepth));
            Assert.All(DLPC350.PatLut.Take(26), e => Assert.Equal((8500u, 10000u), (e.ExposureUs, e.FramePeriodUs)));
            Assert.All(DLPC350.PatLut.Skip(26), e => Assert.Equal((16000u, 20000u), (e.ExposureUs, e.FramePeriodUs)));
            Assert.Equal(new byte[] { 7, 8 }, DLPC350.ImageLut);
            Assert.Equal((16, 16), (projector.Info.HPatternPeriod, projector.Info.VPatternPeriod));

            projector.Setting.ProjectScene = ProjectSceneEnum.Hd_Rubik;
            Assert.Equal(12, DLPC350.PatLut.Length);
            Assert.All(DLPC350.PatLut, e => Assert.Equal(8, e.BitDepth));
            Assert.Equal(new byte[] { 0, 1 }, DLPC350.ImageLut);
            Assert.Equal((48, 48), (projector.Info.HPatternPeriod, projector.Info.VPatternPeriod));
        }

        [Fact]
        public void HeldSettingsReachTheBoardOnlyWhenFlushed()
        {
            var projector = Connected();
            var lutBefore = DLPC350.PatLut;
            projector.SettingImmediately = false;
            projector.Setting.LedCurrent = 0.5f;
            projector.Setting.ExposurePeriodMs.Add(11f);
            projector.Setting.FramePeriodMs.Add(12f);
            Assert.Equal(new byte[] { 178, 178, 178 }, DLPC350.LedCurrents);
            Assert.Same(lutBefore, DLPC350.PatLut);

            projector.SettingImmediately = true;
            Assert.Equal(new byte[] { 127, 127, 127 }, DLPC350.LedCurrents);
            Assert.Equal(26, DLPC350.PatLut.Length);
            Assert.All(DLPC350.PatLut, e => Assert.Equal(11000u, e.ExposureUs));
        }

        [Fact]
        public void SoftwareTriggerRunsAValidLutOnlyInStopCyclingMode()
        {
            var projector = Connected();
            projector.Setting.FramePeriodMs.Add(10f);
            projector.Setting.ExposurePeriodMs.Add(8f);
            Assert.True(projector.SoftwareTrigger());
            Assert.Equal(2u, DLPC350.DisplayState);

            // Deferred while projecting, then uploaded by the trigger's own stop, and refused.
            projector.Setting.ExposurePeriodMs[0] = 12f;
            Assert.False(projector.SoftwareTrigger());
            Assert.Equal(0u, DLPC350.DisplayState);

            projector.Setting.ExposurePeriodMs[0] = 8f;
            projector.Setting.TriggerMode = InputTriggerSourceEnum.InputTriggerSource_ExternalPositiveEdge;
            Assert.False(projector.SoftwareTrigger());
            Assert.Equal(0u, DLPC350.DisplayState);
            Assert.All(DLPC350.PatLut, e => Assert.Equal(1, e.TriggerType));
            Assert.True(DLPC350.WaitForTriggerEdge);
        }

        [Fact]
        public void StartProjectingStartsTheBoardOnlyInExternalTriggerMode()
        {
            var projector = Connected();
            projector.StopProjecting();
            projector.Setting.FramePeriodMs.Add(10f);
            projector.Setting.ExposurePeriodMs.Add(8f);
            Assert.True(projector.StartProjecting());
            Assert.Equal(0u, DLPC350.DisplayState);

            projector.Setting.TriggerMode = InputTriggerSourceEnum.InputTriggerSource_ExternalPositiveEdge;
            Assert.True(projector.StartProjecting());
            Assert.Equal(2u, DLPC350.DisplayState);
        }

        [Fact]
        public void StopProjectingStopsTheBoardAndAppliesDeferredSettings()
        {
            var projector = factory.Create(new M3DSystemState());
            projector.Setting.ProjectScene = ProjectSceneEnum.Gi;
            projector.Setting.FramePeriodMs.Add(10f);
            projector.Setting.ExposurePeriodMs.Add(7f);
            Assert.True(projector.Connect("LCR2"));
            Assert.Equal(18, DLPC350.PatLut.Length);
            Assert.All(DLPC350.PatLut, e => Assert.Equal(7000u, e.ExposureUs));
            Assert.Equal(new byte[] { 5, 6 }, DLPC350.ImageLut);

            Assert.True(projector.SoftwareTrigger());
            var lutWhileProjecting = DLPC350.PatLut;
            projector.Setting.ProjectScene = ProjectSceneEnum.Hd_Phase_Simple;
            Assert.Same(lutWhileProjecting, DLPC350.PatLut);

            Assert.True(projector.StopProjecting());
            Assert.Equal(0u, DLPC350.DisplayState);
            Assert.Equal(15, DLPC350.PatLut.Length);
            Assert.Equal(new byte[] { 0, 1 }, DLPC350.ImageLut);
        }
    }
}
