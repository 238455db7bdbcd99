/*
 * Turns edits to a ProjectorSetting into pattern and image LUT uploads on the projector controller
 * reached through the dlpc350 driver object, and starts or stops pattern display. Change events
 * from the setting and its two period collections are queued in changedProperties.
 * HandleSettingIfChanged drains the queue: it sends LED current at once, and rebuilds the whole
 * LUT for the chosen ProjectScene only while connected, not projecting and with enough frame
 * periods. Connect must come first, since it opens the device, fills the projector info, sends
 * initial settings and flushes the queue. LC4500Factory creates instances and reports one
 * projector with a fixed serial string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DLPC;
using M3DCommon.Data;
using M3DCommon;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Threading;

namespace LightCrafter4500
{
    /// <summary>
    /// Projector for one controller, held in dlpc350. Connect, Close, the projecting methods and
    /// the Utility helpers catch driver exceptions and log them through M3DCommon.Log.Error, so
    /// callers see a failure only as a false or unchanged result. The LED call inside
    /// HandleSettingIfChanged has no catch of its own, so an exception there reaches whichever
    /// caller ran the drain.
    /// </summary>
    public class LC4500 : M3DCommon.IProjector
    {
        /// <summary>
        /// Created in the constructor and returned by Setting. Callers change the projector by
        /// editing this object; its events feed changedProperties rather than calling the device
        /// directly.
        /// </summary>
        private M3DCommon.ProjectorSetting setting;
        private M3DCommon.Data.M3DSystemState systemState;
        /// <summary>
        /// Filled with fixed size and identity values by UpdateProjectorInfo, and with the chosen
        /// scene's pattern periods by each LUT rebuild.
        /// </summary>
        private M3DCommon.Data.ProjectorInformation info;
        /// <summary>
        /// The single driver object for this projector's lifetime; Connect opens it and Close
        /// closes it.
        /// </summary>
        private DLPC350 dlpc350 = new DLPC350();

        /// <summary>
        /// Set just before a display command is sent and cleared by StopProjecting. While it is
        /// set, HandleSettingIfChanged still sends LED current but leaves every other queued change
        /// for StopProjecting to apply.
        /// </summary>
        private bool duringProjecting = false;
        /// <summary>
        /// Trigger mode of the LUT last built, copied from setting.TriggerMode only at the end of a
        /// rebuild. SoftwareTrigger and StartProjecting decide by this value, so a trigger change
        /// that is still queued does not affect them yet. It starts as StopCyclingPattern, so
        /// before the first rebuild StartProjecting returns true without showing anything.
        /// </summary>
        private InputTriggerSourceEnum currTriggerMode = InputTriggerSourceEnum.InputTriggerSource_StopCyclingPattern;

        /// <summary>
        /// Backing field for SettingImmediately. When true, each change event drains the queue at
        /// once; when false, changes only pile up.
        /// </summary>
        bool mSettingImmediately = true;

        /// <summary>
        /// Starts as 0xFF, and is set back to 0xFF when a LUT upload starts, so that projection is
        /// refused until ValidatePatLutData has stored a status of 0 here.
        /// </summary>
        uint status = 0xFF; 
        /// <summary>
        /// Pending changes, one entry per event, duplicates kept. LedCurrent entries are handled
        /// and removed one by one. Any other entry forces a full LUT rebuild, and the list is
        /// emptied only after a rebuild pass.
        /// </summary>
        List<PropertyChangedEventArgs> changedProperties = new List<PropertyChangedEventArgs>();
        /// <summary>
        /// Last LED drive value sent, 0 to 255, used for all three channels. It is kept when
        /// setting.LedCurrent lies outside 0 to 1, so 150 is sent if the first value is out of
        /// range.
        /// </summary>
        private byte ledCurrent = 150;
        /// <summary>
        /// Sent once by InitialSetting; nothing in this class changes it.
        /// </summary>
        private bool invertLEDPWM = false;

        public LC4500(M3DCommon.Data.M3DSystemState sysState)
        {
            systemState = sysState;
            setting = new  M3DCommon.ProjectorSetting();
            info = new M3DCommon.Data.ProjectorInformation();
            // Assigned before the handlers below are attached, so this value is not queued.
            // InitialSetting sends it on Connect: 0.7 * 255 = 178.5, truncated to 178.
            setting.LedCurrent = 0.7f;
            // These three subscriptions are the only path by which later edits reach
            // changedProperties.
            setting.PropertyChanged += Setting_PropertyChanged;
            setting.ExposurePeriodMs.CollectionChanged += ExposurePeriodMs_CollectionChanged;
            setting.FramePeriodMs.CollectionChanged += FramePeriodMs_CollectionChanged;
        }

        /// <summary>
        /// Queues one entry for any kind of collection change. With SettingImmediately on, the
        /// rebuild still waits while FramePeriodMs has fewer items than ExposurePeriodMs.
        /// </summary>
        private void FramePeriodMs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            changedProperties.Add(new PropertyChangedEventArgs("FramePeriodMs"));
            if (!SettingImmediately) return;
            HandleSettingIfChanged();
        }

        /// <summary>
        /// Adding an exposure before its frame period queues this entry, but the rebuild stays
        /// pending until FramePeriodMs catches up, because both lists are read at the same index.
        /// </summary>
        private void ExposurePeriodMs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            changedProperties.Add(new PropertyChangedEventArgs("ExposurePeriodMs"));
            if (!SettingImmediately) return;
            HandleSettingIfChanged();
        }

        /// <summary>
        /// Queues the event args as received. Their PropertyName later decides whether only the LED
        /// current is resent or the whole LUT is rebuilt.
        /// </summary>
        private void Setting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            changedProperties.Add(e);
            if (!SettingImmediately) return;
            HandleSettingIfChanged();
        }

        /// <summary>
        /// Queries the driver on every read, so each guard that tests Connection is a device call.
        /// An exception from the driver counts as disconnected.
        /// </summary>
        public bool Connection
        {
            get
            {
                bool connection = false;
                try
                {
                    connection = dlpc350.IsConnected();
                }
                catch (System.Exception ex)
                {
                    M3DCommon.Log.Error("Projector error : " + ex.Message);
                }
                return connection;
            }
        }
        /// <summary>
        /// Returns the live object, so edits made through it raise the events this class listens
        /// to.
        /// </summary>
        public M3DCommon.ProjectorSetting Setting
        {
            get { return setting; }
        }
        /// <summary>
        /// Its contents change on UpdateProjectorInfo and on each LUT rebuild.
        /// </summary>
        public M3DCommon.Data.ProjectorInformation Info
        {
            get { return info; }
        }

        /// <summary>
        /// Width, height and the descriptive strings are fixed; only the serial number is read from
        /// the device. If GetSerialNumber throws, the setters after it are skipped and the error is
        /// logged, and the method still returns 0.
        /// </summary>
        public int UpdateProjectorInfo()
        {
            try
            {
                info.SetWidth(912);
                info.SetHeight(1140);
                info.SetSerialNumber(dlpc350.GetSerialNumber());
                info.SetModelName("LightCrater 4500");
                info.SetSensorInfo(@"DMD 4500");
                info.SetVendorName(@"TI");
                info.SetInterfaceType(@"USB 2.0");
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Turning it back on flushes everything queued while it was off in one pass, so several
        /// edits become a single LUT upload. Turning it off sends nothing.
        /// </summary>
        public bool SettingImmediately
        {
            get { return mSettingImmediately; }
            set { mSettingImmediately = value;
            if(value) HandleSettingIfChanged();
            }
        }
        
        /// <summary>
        /// Config projector by settings, and update projector info.
        /// </summary>
        private void HandleSettingIfChanged()
        {
            // Nothing is applied while disconnected, and the queue is kept. This is how changes
            // made before Connect reach the device, since Connect calls this method after
            // InitialSetting.
            if (!Connection) return;
            var checkCompleted = new List<PropertyChangedEventArgs>();
            // Iterates over a copy so handled entries can be collected and removed afterwards.
            // Only the name LedCurrent is matched, and it is sent even during projection: 0.5
            // gives (byte)127.5 = 127 on all three channels.
            foreach (var item in changedProperties.ToArray())
            {
                if (item.PropertyName == "LedCurrent")
                {
                    ledCurrent = (setting.LedCurrent >= 0 && setting.LedCurrent <= 1) ?
                        (byte)(setting.LedCurrent * 255) : ledCurrent;
                    dlpc350.SetLedCurrents(ledCurrent, ledCurrent, ledCurrent);
                    checkCompleted.Add(item);

                }
            }
            // Removing the handled LED entries first means a queue holding only LED changes ends
            // here without a LUT rebuild.
            foreach (var item in checkCompleted.ToArray()) changedProperties.Remove(item);

            // While projecting, scene, trigger and period changes stay queued; StopProjecting
            // calls this method again once the flag is cleared.
            if (duringProjecting) return;
            if (changedProperties.Count == 0) return;
            // Every exposure needs its frame period; until then the rebuild waits and the queue
            // stays.
            if (setting.FramePeriodMs.Count < setting.ExposurePeriodMs.Count) return;
            // LED color and trigger type are taken once and copied into every LUT entry below.
            // Only ExternalPositiveEdge gives trigger type 1; every other mode gives 0.
            int ledColor = (int)setting.LedColor;
            int trgMode = setting.TriggerMode == InputTriggerSourceEnum.InputTriggerSource_ExternalPositiveEdge ? 1 : 0;

            // Parallel lists: entry k of each describes LUT entry k, and SetVarExpPattern reads
            // them all up to the length of dpattern.
            List<uint> exposure_time_us = new List<uint>();
            List<uint> period_time_us = new List<uint>();
            List<int> trigType = new List<int>();
            List<int> dpattern = new List<int>();
            List<bool> swapBuffer = new List<bool>();
            List<int> bit_depth = new List<int>();
            List<int> led_color = new List<int>();
            byte[] imageIndex;
            // Each scene sets info's pattern periods, picks the image indices and appends a fixed
            // block of pattern entries per exposure. The scenes differ only in those values, their
            // swap flags and their bit depth.
            switch (setting.ProjectScene)
            {
                case M3DCommon.ProjectSceneEnum.Phase_7step:
                case M3DCommon.ProjectSceneEnum.Phase_18step:
                    {
                        // Phase_18step reports period 8 and uses images 3 and 6; Phase_7step
                        // reports 16 and uses images 7 and 8.
                        if (setting.ProjectScene == ProjectSceneEnum.Phase_18step)
                        {
                            info.SetHPatternPeriod(8);
                            info.SetVPatternPeriod(8);
                            imageIndex = new byte[] { 3, 6 };
                        }
                        else
                        {
                            info.SetHPatternPeriod(16);
                            info.SetVPatternPeriod(16);
                            imageIndex = new byte[] { 7, 8 };
                        }

                        // Adds one block of entries per exposure. FramePeriodMs is indexed by the
                        // same i; HandleSettingIfChanged waits until it has as many items as
                        // ExposurePeriodMs. With no exposures, nothing is uploaded because
                        // SetVarExpPattern returns on an empty list.
                        for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                        {
                            // Milliseconds become microseconds with truncation: 10.5 ms gives
                            // 10500, while 0.0005 ms gives 0.
                            uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                            uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                            // dpattern and isSwapBuffer must keep the same length, here 26 per
                            // exposure. Each index becomes one LUT entry with that swap-buffer bit.
                            dpattern.AddRange(new int[] { 16, 17, 18, 19, 20, 21, 22, 23, 0, 1, 2, 3, 4, 5, 6, 7, 16, 17, 18, 19, 20, 21, 22, 23, 14, 15 });
                            bool[] isSwapBuffer = new bool[] { true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false };
                            swapBuffer.AddRange(isSwapBuffer);
                            // Every entry of one exposure's block gets that exposure's time and
                            // frame period. With two exposures, entries 0 to 25 use index 0 and
                            // entries 26 to 51 use index 1.
                            for (int j = 0; j < isSwapBuffer.Length; j++)
                            {
                                exposure_time_us.Add(exposure_us);
                                period_time_us.Add(frame_period);
                            }
                        }

                        // Trigger type, bit depth and LED color are filled up to the final length
                        // of dpattern, after all exposures, so all lists end up the same length.
                        for (int i = 0; i < dpattern.Count; i++)
                        {
                            trigType.Add(trgMode);
                            bit_depth.Add(1); //Monomode
                            led_color.Add(ledColor);
                        }
                        SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                    }
                    break;
                case M3DCommon.ProjectSceneEnum.Phase_7step_CheckFringe:
                case M3DCommon.ProjectSceneEnum.Phase_18step_CheckFringe:
                    {
                        // Both check-fringe scenes report period 16 and upload the same four
                        // images; only the order in imageIndex differs.
                        info.SetHPatternPeriod(16);
                        info.SetVPatternPeriod(16);
                        if (setting.ProjectScene == ProjectSceneEnum.Phase_7step_CheckFringe)
                        {
                            imageIndex = new byte[] { 7, 8, 11, 12 };
                        }
                        else
                        {
                            imageIndex = new byte[] { 11, 12, 7, 8 };
                        }

                        for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                        {
                            uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                            uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                            // Block of 52 entries per exposure: the 26-entry phase block twice,
                            // with swaps at offsets 0, 16, 26 and 42.
                            dpattern.AddRange(new int[] { 16, 17, 18, 19, 20, 21, 22, 23, 0, 1, 2, 3, 4, 5, 6, 7, 16, 17, 18, 19, 20, 21, 22, 23, 14, 15,
                            16, 17, 18, 19, 20, 21, 22, 23, 0, 1, 2, 3, 4, 5, 6, 7, 16, 17, 18, 19, 20, 21, 22, 23, 14, 15});
                            bool[] isSwapBuffer = new bool[] { true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false,
                            true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false };
                            swapBuffer.AddRange(isSwapBuffer);
                            for (int j = 0; j < isSwapBuffer.Length; j++)
                            {
                                exposure_time_us.Add(exposure_us);
                                period_time_us.Add(frame_period);
                            }
                        }

                        for (int i = 0; i < dpattern.Count; i++)
                        {
                            trigType.Add(trgMode);
                            bit_depth.Add(1); //Monomode
                            led_color.Add(ledColor);
                        }
                        SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                    }
                    break;
                case M3DCommon.ProjectSceneEnum.Gi:
                    {
                        // Gi adds 18 entries per exposure, two runs of 16 to 23 followed by 14 and
                        // 15, with swaps at offsets 0 and 8.
                        info.SetHPatternPeriod(8);
                        info.SetVPatternPeriod(8);
                        imageIndex = new byte[] { 5, 6 };

                        for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                        {
                            uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                            uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                            dpattern.AddRange(new int[] { 16, 17, 18, 19, 20, 21, 22, 23, 16, 17, 18, 19, 20, 21, 22, 23, 14, 15 });
                            bool[] isSwapBuffer = new bool[] { true, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false };
                            swapBuffer.AddRange(isSwapBuffer);
                            for (int j = 0; j < isSwapBuffer.Length; j++)
                            {
                                exposure_time_us.Add(exposure_us);
                                period_time_us.Add(frame_period);
                            }
                        }

                        for (int i = 0; i < dpattern.Count; i++)
                        {
                            trigType.Add(trgMode);
                            bit_depth.Add(1); //Monomode
                            led_color.Add(ledColor);
                        }
                        SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                    }
                    break;
                                case M3DCommon.ProjectSceneEnum.Hd_Phase_Vertical:
                                    {
                                        // Horizontal period 8 but vertical period 16. Each
                                        // exposure adds 43 entries (26 plus 17), with swaps at
                                        // offsets 0, 16, 26 and 34.
                                        info.SetHPatternPeriod(8);
                                        info.SetVPatternPeriod(16);
                                        imageIndex = new byte[] { 3, 6, 9, 10 };
                                        for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                                        {
                                            uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                                            uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                                            dpattern.AddRange(new int[] { 16, 17, 18, 19, 20, 21, 22, 23, 0, 1, 2, 3, 4, 5, 6, 7, 16, 17, 18, 19, 20, 21, 22, 23, 14, 15,
                            16, 17, 18, 19, 20, 21, 22, 23, 16, 17, 18, 19, 20, 21, 22, 23, 0});
                                            bool[] isSwapBuffer = new bool[] { true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false, 
                            true, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false};
                                            swapBuffer.AddRange(isSwapBuffer);
                                            for (int j = 0; j < isSwapBuffer.Length; j++)
                                            {
                                                exposure_time_us.Add(exposure_us);
                                                period_time_us.Add(frame_period);
                                            }
                                        }

                                        for (int i = 0; i < dpattern.Count; i++)
                                        {
                                            trigType.Add(trgMode);
                                            bit_depth.Add(1); //Monomode
                                            led_color.Add(ledColor);
                                        }
                                        SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                                    }
                                    break;
                                case M3DCommon.ProjectSceneEnum.Hd_Phase_Horizontal:
                                    {
                                        // Each exposure adds 35 entries (26 plus 9), with swaps at
                                        // offsets 0, 8, 18 and 26.
                                        info.SetHPatternPeriod(8);
                                        info.SetVPatternPeriod(8);
                                        imageIndex = new byte[] { 5, 6, 9, 10 };
                                        for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                                        {
                                            uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                                            uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                                            dpattern.AddRange(new int[] { 16, 17, 18, 19, 20, 21, 22, 23, 16, 17, 18, 19, 20, 21, 22, 23, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23,
                            16, 17, 18, 19, 20, 21, 22, 23, 0 });
                                            bool[] isSwapBuffer = new bool[] { true, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false,
                            true, false, false, false, false, false, false, false, false};
                                            swapBuffer.AddRange(isSwapBuffer);
                                            for (int j = 0; j < isSwapBuffer.Length; j++)
                                            {
                                                exposure_time_us.Add(exposure_us);
                                                period_time_us.Add(frame_period);
                                            }
                                        }

                                        for (int i = 0; i < dpattern.Count; i++)
                                        {
                                            trigType.Add(trgMode);
                                            bit_depth.Add(1); //Monomode
                                            led_color.Add(ledColor);
                                        }
                                        SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                                    }
                                    break;
                                case M3DCommon.ProjectSceneEnum.Hd_Phase_Simple:
                                    {
                                        // Period 4 and 15 entries per exposure: 16 to 19, then 16
                                        // to 23, then 0, 14 and 15, with swaps at offsets 0 and 4.
                                        info.SetHPatternPeriod(4);
                                        info.SetVPatternPeriod(4);
                                        imageIndex = new byte[] { 0, 1 };
                                        for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                                        {
                                            uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                                            uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                                            dpattern.AddRange(new int[] { 16, 17, 18, 19, 16, 17, 18, 19, 20, 21, 22, 23, 0, 14, 15});
                                            bool[] isSwapBuffer = new bool[] { true, false, false, false, true, false, false, false, false, false, false, false, false, false, false };
                                            swapBuffer.AddRange(isSwapBuffer);
                                            for (int j = 0; j < isSwapBuffer.Length; j++)
                                            {
                                                exposure_time_us.Add(exposure_us);
                                                period_time_us.Add(frame_period);
                                            }
                                        }

                                        for (int i = 0; i < dpattern.Count; i++)
                                        {
                                            trigType.Add(trgMode);
                                            bit_depth.Add(1); //Monomode
                                            led_color.Add(ledColor);
                                        }
                                        SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                                    }
                                    break;
                                case M3DCommon.ProjectSceneEnum.Hd_Phase_Box:
                                    {
                                        // Each exposure adds 38 entries in three runs of 19, 8 and
                                        // 11, with swaps at offsets 0, 8, 19 and 27.
                                        info.SetHPatternPeriod(8);
                                        info.SetVPatternPeriod(8);
                                        imageIndex = new byte[] { 3, 4 };

                                        for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                                        {
                                            uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                                            uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                                            dpattern.AddRange(new int[] { 16, 17, 18, 19, 20, 21, 22, 23, 16, 17, 18, 19, 20, 21, 22, 23, 0, 14, 15,
                                                            0, 1, 2, 3, 4, 5, 6, 7,
                                                            1, 2, 3, 4, 5, 6, 7, 8, 9, 14, 15 });
                                            bool[] isSwapBuffer = new bool[] {true, false, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false, false,
                                                            true, false, false, false, false, false, false, false,
                                                             true, false, false, false, false, false, false, false, false, false, false };
                                            swapBuffer.AddRange(isSwapBuffer);
                                            for (int j = 0; j < isSwapBuffer.Length; j++)
                                            {
                                                exposure_time_us.Add(exposure_us);
                                                period_time_us.Add(frame_period);
                                            }
                                        }
                                        for (int i = 0; i < dpattern.Count; i++)
                                        {
                                            trigType.Add(trgMode);
                                            bit_depth.Add(1); //Monomode
                                            led_color.Add(ledColor);
                                        }
                                        SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                                    }
                                    break;
                                case M3DCommon.ProjectSceneEnum.Hd_Rubik:
                    // This scene, Hd_Iphase and the 17Data scene use 8-bit entries and period 48.
                    // Here each exposure adds 6 entries cycling 2, 0, 1, with a swap every third
                    // entry.
                    info.SetHPatternPeriod(48);
                    info.SetVPatternPeriod(48);
                    imageIndex = new byte[] { 0, 1 };
                    for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                    {
                        uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                        uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                        dpattern.AddRange(new int[] { 2, 0, 1, 2, 0, 1 });
                        bool[] isSwapBuffer = new bool[] { true, false, false, true, false, false };
                        swapBuffer.AddRange(isSwapBuffer);
                        for(int j=0; j<isSwapBuffer.Length; j++)
                        {
                            exposure_time_us.Add(exposure_us);
                            period_time_us.Add(frame_period);
                        }
                    }

                    for (int i = 0; i < dpattern.Count; i++)
                    {
                        trigType.Add(trgMode);
                        bit_depth.Add(8);
                        led_color.Add(ledColor);
                    }
                    SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                    break;
                case M3DCommon.ProjectSceneEnum.Hd_Iphase:
                    info.SetHPatternPeriod(48);
                    info.SetVPatternPeriod(48);
                    // Same 6-entry block and bit depth as Hd_Rubik; only the images, 2 and 7,
                    // differ.
                    imageIndex = new byte[] { 2, 7 };
                    for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                    {
                        uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                        uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                        dpattern.AddRange(new int[] { 2, 0, 1, 2, 0, 1 });
                        bool[] isSwapBuffer = new bool[] { true, false, false, true, false, false };
                        swapBuffer.AddRange(isSwapBuffer);
                        for (int j = 0; j < isSwapBuffer.Length; j++)
                        {
                            exposure_time_us.Add(exposure_us);
                            period_time_us.Add(frame_period);
                        }
                    }

                    for (int i = 0; i < dpattern.Count; i++)
                    {
                        trigType.Add(trgMode);
                        bit_depth.Add(8);
                        led_color.Add(ledColor);
                    }
                    SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                    break;
                case M3DCommon.ProjectSceneEnum.Hd_Phase_Box_HorBox_Dix_17Data:
                    info.SetHPatternPeriod(48);
                    info.SetVPatternPeriod(48);
                    // Three images and 8 entries per exposure, with swaps at offsets 0, 3 and 6;
                    // the last cycle stops after pattern 0.
                    imageIndex = new byte[] { 0, 1, 13 };
                    for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                    {
                        uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                        uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                        dpattern.AddRange(new int[] { 2, 0, 1, 2, 0, 1, 2, 0});
                        bool[] isSwapBuffer = new bool[] { true, false, false, true, false, false, true, false};
                        swapBuffer.AddRange(isSwapBuffer);
                        for (int j = 0; j < isSwapBuffer.Length; j++)
                        {
                            exposure_time_us.Add(exposure_us);
                            period_time_us.Add(frame_period);
                        }
                    }

                    for (int i = 0; i < dpattern.Count; i++)
                    {
                        trigType.Add(trgMode);
                        bit_depth.Add(8);
                        led_color.Add(ledColor);
                    }
                    SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                    break;
                case M3DCommon.ProjectSceneEnum.Hd_Sigle_Line:
                    // One 1-bit entry per exposure with no buffer swap, period 1 and images 0 and
                    // 2, so two exposures upload two entries.
                    info.SetHPatternPeriod(1);
                    info.SetVPatternPeriod(1);
                    imageIndex = new byte[] { 0, 2 };
                    for (int i = 0; i < setting.ExposurePeriodMs.Count; i++)
                    {
                        uint exposure_us = (uint)(setting.ExposurePeriodMs[i] * 1000);
                        uint frame_period = (uint)(setting.FramePeriodMs[i] * 1000);
                        dpattern.AddRange(new int[] { 0});
                        bool[] isSwapBuffer = new bool[] { false };
                        swapBuffer.AddRange(isSwapBuffer);
                        for (int j = 0; j < isSwapBuffer.Length; j++)
                        {
                            exposure_time_us.Add(exposure_us);
                            period_time_us.Add(frame_period);
                        }
                    }
                    for (int i = 0; i < dpattern.Count; i++)
                    {
                        trigType.Add(trgMode);
                        bit_depth.Add(1); //Monomode
                        led_color.Add(ledColor);
                    }
                    SetVarExpPattern(imageIndex, trigType.ToArray(), dpattern.ToArray(), bit_depth.ToArray(), led_color.ToArray(), swapBuffer.ToArray(), exposure_time_us.ToArray(), period_time_us.ToArray());
                    break;

                // An unlisted scene uploads nothing, but the code after the switch still records
                // the trigger mode and empties the queue, so those changes are dropped.
                default:
                    break;
            }
            // Recorded even when SetVarExpPattern failed or returned early, because its errors are
            // only logged.
            currTriggerMode = setting.TriggerMode;

            // The queue is cleared only here, after a rebuild pass; every early return above
            // leaves the remaining entries for the next call. The sleep then holds the caller for
            // 200 ms.
            changedProperties.Clear();
            System.Threading.Thread.Sleep(200);
        }

        public BusEventHandler OnBusEvent { get; set; }

        /// <summary>
        /// Skips the driver and returns false when Connection already reports false. Otherwise it
        /// returns the driver's result, or false if the driver throws.
        /// </summary>
        public bool Close()
        {
            bool isClosed = false;

            if (!Connection) return isClosed;
            try
            {
                isClosed = dlpc350.Close();
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }

            return isClosed;
        }

        /// <summary>
        /// Opens the driver, then fills info, sends the initial LED and mode settings and uploads
        /// queued changes, in that order. The later steps run even when the driver reports failure;
        /// InitialSetting and HandleSettingIfChanged then return at once because Connection is
        /// false. An exception skips the remaining steps and returns whatever value isConnected
        /// already holds.
        /// </summary>
        public bool Connect(string serialNumber)
        {
            bool isConnected = false;
            try
            {
                isConnected = dlpc350.Connect(serialNumber);
                UpdateProjectorInfo();
                InitialSetting();
                HandleSettingIfChanged();
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }
            return isConnected;
        }
        
        /// <summary>
        /// Works only when the LUT was built for StopCyclingPattern. It stops any running display,
        /// which also uploads pending changes, then rereads the LUT status and calls
        /// PatternDisplay(0x2) only if the status is 0. Returns true only when that call ran and
        /// returned a non-negative value.
        /// </summary>
        public bool SoftwareTrigger()
        {
            int results = -1;
            if (!Connection) return false;
            if (currTriggerMode != InputTriggerSourceEnum.InputTriggerSource_StopCyclingPattern) return false;
            StopProjecting();
            ValidatePatLutData();
            try
            {
                if (status == 0)
                {
                    duringProjecting = true;
                    results = dlpc350.PatternDisplay(0x2);
                }
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }
            return results >= 0;
        }

        public bool StartProjecting()
        {
            int results = -1;
            if (!Connection) return false;
            // In StopCyclingPattern mode, display starts only through SoftwareTrigger, so success
            // is reported without touching the device. Otherwise a status other than 0 leaves
            // results at -1 and returns false without starting.
            if (currTriggerMode == InputTriggerSourceEnum.InputTriggerSource_StopCyclingPattern) return true;
            try
            {
                if (status == 0)
                {
                    // Set before the display command so that changes arriving from now on are
                    // deferred.
                    duringProjecting = true;
                    results = dlpc350.PatternDisplay(0x2);
                }
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);

            }

            return results >= 0;
        }

        /// <summary>
        /// Sends PatternDisplay(0x0), then reads the display state up to four times; after each
        /// nonzero reading it waits 200 ms, resends the command and logs a retry. Four nonzero
        /// readings log an error but do not fail the call, and the return value reflects only the
        /// last command sent.
        /// </summary>
        public bool StopProjecting()
        {
            int results = -1;
            if (!Connection) return false;
            try
            {
                results = dlpc350.PatternDisplay(0x0);
                System.Threading.Thread.Sleep(2);
                int tryCount = 0;
                int maxTryCnt = 4;
                uint pmStatus = 0xFF;
                for (tryCount = 0; tryCount < maxTryCnt; tryCount++)
                {
                    dlpc350.GetPatternDisplay(ref pmStatus);
                    if (pmStatus == 0x00) break;
                    Thread.Sleep(200); //protection for last image project done.
                    results = dlpc350.PatternDisplay(0x0);
                    M3DCommon.Log.Error("Retry StopProjecting, pmode = " + pmStatus);
                }
                if (tryCount == maxTryCnt)
                {
                    M3DCommon.Log.Error("Projector StopProjecting error, pmode = " + pmStatus);
                }
                // Cleared even when the device never read 0, after which the deferred changes are
                // applied. An exception before this line leaves the flag set.
                duringProjecting = false;
                HandleSettingIfChanged();
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }

            return results >= 0;
        }
        #region Utility
        /// <summary>
        /// Runs once per Connect, before any LUT upload: LED PWM polarity, LED current from setting
        /// (178 with the default 0.7), the mode flags and the pattern trigger mode. It does not
        /// read the queue, so a queued LedCurrent entry is sent again by HandleSettingIfChanged
        /// afterwards.
        /// </summary>
        void InitialSetting()
        {
            if (!Connection) return;
            try
            {
                dlpc350.SetLEDPWMInvert(invertLEDPWM);
                ledCurrent = (setting.LedCurrent >= 0 && setting.LedCurrent <= 1) ?
                    (byte)(setting.LedCurrent * 255) : ledCurrent;
                dlpc350.SetLedCurrents(ledCurrent, ledCurrent, ledCurrent);
                dlpc350.SetMode(true);
                dlpc350.SetPatternDisplayMode(false);
                // The trigger source is set only here. setting.TriggerMode affects only the LUT
                // trigger types, waitTrigEdge and currTriggerMode, not this call.
                dlpc350.SetPatternTriggerMode((int)InputTriggerSourceEnum.InputTriggerSourceMbi);
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }
        }
        /// <summary>
        /// Writes the device's validation result into status. If the call throws, status keeps its
        /// previous value, which after a fresh upload is 0xFF, while a call from SoftwareTrigger
        /// with no upload can leave an earlier 0.
        /// </summary>
        void ValidatePatLutData()
        {
            try
            {
                dlpc350.ValidatePatLutData(ref status);
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }
        }
        /// <summary>
        /// Uploads a complete LUT in the order clear, add each entry, configure counts, send the
        /// pattern LUT, send the image LUT, validate. Every array must be at least as long as
        /// patNum; a shorter one raises an index exception that is caught and logged, leaving
        /// status at 0xFF. The entry count is passed twice and the image count once, and the four
        /// fixed flags are the same for every entry.
        /// </summary>
        void SetVarExpPattern( byte[] imageIndex, int[] trigType, int[] patNum, int[] bitDepth, 
            int[] ledColor, bool[] swapBuffer, uint[] exp_time_us, uint[] ptn_frame_period_us)
        {
            if (imageIndex.Length==0 || patNum.Length==0) return;
            try
            {
                bool waitTrigEdge = setting.TriggerMode == InputTriggerSourceEnum.InputTriggerSource_ExternalPositiveEdge;
                // Reset before anything is sent, so a failure at any later step leaves projection
                // refused until a later validation stores 0.
                status = 0xFF;
                dlpc350.ClearVarExpPatLut();
                for(int i=0; i< patNum.Length; i++)
                    dlpc350.AddToVarExpPatLut(trigType[i], patNum[i], bitDepth[i], ledColor[i], false, true, swapBuffer[i], false, exp_time_us[i], ptn_frame_period_us[i]);
                dlpc350.SetVarExpPatternConfig((uint)patNum.Length, (uint)patNum.Length, (uint)imageIndex.Length, waitTrigEdge);
                dlpc350.SendVarExpPatLut();
                dlpc350.SendVarExpImageLut(imageIndex, (uint)imageIndex.Length);
                ValidatePatLutData();
            }
            catch (System.Exception ex)
            {
                M3DCommon.Log.Error("Projector error : " + ex.Message);
            }
        }
        #endregion Utility
    }

    /// <summary>
    /// Creates LC4500 objects and describes exactly one projector with a fixed serial string.
    /// </summary>
    public class LC4500Factory : M3DCommon.IProjectorFactory
    {
        private M3DCommon.Data.M3DSystemState mSystemState;

        /// <summary>
        /// Each call builds a new LC4500 that stays idle until Connect is called on it.
        /// </summary>
        public M3DCommon.IProjector Create(M3DCommon.Data.M3DSystemState sysState)
        {
            mSystemState = sysState;
            return new LC4500(sysState);
        }

        /// <summary>
        /// A one-element list, matching the count of 1 from GetNumOfProjector.
        /// </summary>
        public string[] GetCollectionOfSeriNum()
        {
            return new string[] { @"LCR2" };
        }

        public int GetNumOfProjector()
        {
            return 1;
        }

        /// <summary>
        /// Returns the same string for any index, including indices outside the count of 1.
        /// </summary>
        public string GetSeriNumFromIndex(int index)
        {
            return @"LCR2";
        }
    }
}
