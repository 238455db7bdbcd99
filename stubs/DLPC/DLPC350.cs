// Stand-in for the DLPC350 controller of the projector, which the real driver reaches over USB.
// No projector is attached here: one board is modelled as static state shared by every DLPC350
// object, as the one USB device is. It keeps what it received, readable through the static
// properties, and every command but Connect and IsConnected throws while it is not connected.
using System;
using System.Linq;
using System.Collections.Generic;

namespace DLPC
{
    public class DLPC350
    {
        /// <summary>
        /// One entry of the variable-exposure pattern LUT, as AddToVarExpPatLut received it.
        /// </summary>
        public class PatLutEntry
        {
            public int TriggerType, PatternNumber, BitDepth, LedSelect;
            public bool Invert, InsertBlack, BufferSwap, TriggerOutPrevious;
            public uint ExposureUs, FramePeriodUs;
        }

        public const string BoardSerialNumber = "LCR2";

        private static bool connected = false;
        private static List<PatLutEntry> pendingPatLut = new List<PatLutEntry>();

        public static bool LedPwmInverted { get; private set; }
        /// <summary>
        /// Red, green and blue.
        /// </summary>
        public static byte[] LedCurrents { get; private set; } = new byte[3];
        public static bool PatternMode { get; private set; }
        public static bool ExternalInput { get; private set; }
        public static int PatternTriggerMode { get; private set; }
        public static PatLutEntry[] PatLut { get; private set; } = new PatLutEntry[0];
        public static uint ConfigLutEntries { get; private set; }
        public static uint ConfigPatterns { get; private set; }
        public static uint ConfigImages { get; private set; }
        public static bool WaitForTriggerEdge { get; private set; }
        public static byte[] ImageLut { get; private set; } = new byte[0];
        /// <summary>
        /// 0 stopped, 1 paused, 2 running.
        /// </summary>
        public static uint DisplayState { get; private set; }

        private static void CheckConnected()
        {
            if (!connected) throw new InvalidOperationException("DLPC350 is not connected");
        }

        public bool Connect(string serialNumber)
        {
            if (serialNumber != BoardSerialNumber) return false;
            connected = true;
            return true;
        }

        public bool IsConnected()
        {
            return connected;
        }

        public bool Close()
        {
            CheckConnected();
            connected = false;
            return true;
        }

        public string GetSerialNumber()
        {
            CheckConnected();
            return BoardSerialNumber;
        }

        public void SetLEDPWMInvert(bool invert)
        {
            CheckConnected();
            LedPwmInverted = invert;
        }

        public void SetLedCurrents(byte red, byte green, byte blue)
        {
            CheckConnected();
            LedCurrents = new byte[] { red, green, blue };
        }

        /// <summary>
        /// true for pattern mode, false for video mode.
        /// </summary>
        public void SetMode(bool patternMode)
        {
            CheckConnected();
            PatternMode = patternMode;
        }

        /// <summary>
        /// true for external video input, false for images from flash.
        /// </summary>
        public void SetPatternDisplayMode(bool externalInput)
        {
            CheckConnected();
            ExternalInput = externalInput;
        }

        public void SetPatternTriggerMode(int triggerMode)
        {
            CheckConnected();
            PatternTriggerMode = triggerMode;
        }

        public void ClearVarExpPatLut()
        {
            CheckConnected();
            pendingPatLut.Clear();
        }

        public void AddToVarExpPatLut(int trigType, int patNum, int bitDepth, int ledSelect, bool invertPat,
            bool insertBlack, bool bufSwap, bool trigOutPrev, uint exp_time_us, uint ptn_frame_period_us)
        {
            CheckConnected();
            pendingPatLut.Add(new PatLutEntry
            {
                TriggerType = trigType, PatternNumber = patNum, BitDepth = bitDepth, LedSelect = ledSelect,
                Invert = invertPat, InsertBlack = insertBlack, BufferSwap = bufSwap, TriggerOutPrevious = trigOutPrev,
                ExposureUs = exp_time_us, FramePeriodUs = ptn_frame_period_us
            });
        }

        public void SetVarExpPatternConfig(uint numLutEntries, uint numPatterns, uint numImages, bool waitTrigEdge)
        {
            CheckConnected();
            ConfigLutEntries = numLutEntries;
            ConfigPatterns = numPatterns;
            ConfigImages = numImages;
            WaitForTriggerEdge = waitTrigEdge;
        }

        public void SendVarExpPatLut()
        {
            CheckConnected();
            PatLut = pendingPatLut.ToArray();
        }

        public void SendVarExpImageLut(byte[] imageIndex, uint count)
        {
            CheckConnected();
            ImageLut = imageIndex.Take((int)count).ToArray();
        }

        /// <summary>
        /// status is 0 when what the board holds is valid, else 1.
        /// </summary>
        public void ValidatePatLutData(ref uint status)
        {
            CheckConnected();
            bool valid = PatLut.Length > 0 && PatLut.Length == ConfigLutEntries && ImageLut.Length == ConfigImages
                && PatLut.All(e => e.ExposureUs > 0 && e.ExposureUs <= e.FramePeriodUs);
            status = valid ? 0u : 1u;
        }

        /// <summary>
        /// 0 stops, 1 pauses, 2 starts.
        /// </summary>
        public int PatternDisplay(int action)
        {
            CheckConnected();
            DisplayState = (uint)action;
            return 0;
        }

        public void GetPatternDisplay(ref uint status)
        {
            CheckConnected();
            status = DisplayState;
        }
    }
}
