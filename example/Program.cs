// Does the host program's part: finds and creates the projector through LC4500Factory, then
// drives the LC4500 it gets on the stand-in board of stubs/DLPC, printing each result.
using System;
using DLPC;
using LightCrafter4500;
using M3DCommon;
using M3DCommon.Data;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var factory = new LC4500Factory();
            Console.WriteLine("Projectors: " + factory.GetNumOfProjector() + ", serial numbers: " + string.Join(", ", factory.GetCollectionOfSeriNum()));
            IProjector projector = factory.Create(new M3DSystemState());

            bool connected = projector.Connect(factory.GetCollectionOfSeriNum()[0]);
            Console.WriteLine("Connect: " + connected + ", Connection: " + projector.Connection);
            Console.WriteLine("Info: " + projector.Info.Width + " x " + projector.Info.Height + ", serial number " + projector.Info.SerialNumber + ", model " + projector.Info.ModelName);

            projector.SettingImmediately = false;
            projector.Setting.ProjectScene = ProjectSceneEnum.Phase_7step;
            projector.Setting.LedColor = LedColorEnum.White;
            projector.Setting.LedCurrent = 0.5f;
            projector.Setting.TriggerMode = InputTriggerSourceEnum.InputTriggerSource_StopCyclingPattern;
            projector.Setting.ExposurePeriodMs.Add(8.5f);
            projector.Setting.FramePeriodMs.Add(10f);
            projector.Setting.ExposurePeriodMs.Add(16.7f);
            projector.Setting.FramePeriodMs.Add(20f);
            projector.SettingImmediately = true;
            Console.WriteLine("Pattern periods: H " + projector.Info.HPatternPeriod + ", V " + projector.Info.VPatternPeriod);
            Console.WriteLine("Board: LED currents " + string.Join(", ", DLPC350.LedCurrents) + ", LUT entries " + DLPC350.PatLut.Length + ", images " + string.Join(", ", DLPC350.ImageLut));

            Console.WriteLine("SoftwareTrigger: " + projector.SoftwareTrigger() + ", board pattern display " + DLPC350.DisplayState);
            Console.WriteLine("StopProjecting: " + projector.StopProjecting() + ", board pattern display " + DLPC350.DisplayState);
            projector.Close();
            Console.WriteLine("Close, Connection: " + projector.Connection);
        }
    }
}
