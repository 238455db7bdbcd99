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
        }
    }
}
