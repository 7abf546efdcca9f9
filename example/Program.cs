/*
 * Attaches a console printer to each event of the shared XBoxController instance, starts its work,
 * and disposes it once Console.ReadLine returns. ReadLine returns on Enter, or with null when
 * input ends. The handlers are attached before StartWork, so events raised as soon as work starts
 * are printed too.
 */
using Lib.XBoxController;
using System;

namespace Example
{
    /// <summary>
    /// A caller of XBoxController: prints each event until Enter or the end of input
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var Pad = XBoxController.Instance;
            // _Sender.Index is read when the handler runs, so it shows the user index of the
            // connection being reported.
            Pad.eIsConnected += (_Sender, _Connected) => Console.WriteLine("Connected: {0} at {1}", _Connected, _Sender.Index);
            Pad.eGamepadButtonPress += (_Sender, _Button) => Console.WriteLine("Pressed: {0}", _Button);
            Pad.eGamepadButtonRelease += (_Sender, _Button) => Console.WriteLine("Released: {0}", _Button);
            Pad.eLeftTriggerChanged += (_Sender, _Value) => Console.WriteLine("Left trigger: {0}", _Value);
            Pad.eRightTriggerChanged += (_Sender, _Value) => Console.WriteLine("Right trigger: {0}", _Value);
            Pad.eLeftThumbChanged += (_Sender, _Position) => Console.WriteLine("Left thumb: {0} {1}", _Position.X, _Position.Y);
            Pad.eRightThumbChanged += (_Sender, _Position) => Console.WriteLine("Right thumb: {0} {1}", _Position.X, _Position.Y);
            Pad.eBatteryInformation += (_Sender, _Battery) => Console.WriteLine("Battery: {0} {1}", _Battery.BatteryType, _Battery.BatteryLevel);

            Pad.StartWork();
            Console.ReadLine();
            // Dispose runs only after ReadLine has returned.
            Pad.Dispose();
        }
    }
}
