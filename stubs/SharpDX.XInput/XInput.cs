// Stand-in for the SharpDX.XInput package and the gamepad behind it, for machines without XInput.
// The pad at a user index is a text file named after the index (One.txt, Two.txt, ...) in the
// folder named by the environment variable XINPUT_PADS, else in the working folder:
//   line 1: Buttons LeftTrigger RightTrigger LeftThumbX LeftThumbY RightThumbX RightThumbY
//   line 2 (optional): BatteryType BatteryLevel
// Only the members that Lib.XBoxController and its example use are here. On Windows the real
// package replaces this project.
using System;
using System.Globalization;
using System.IO;

namespace SharpDX.XInput
{
    /// <summary>
    /// Index of the player's pad
    /// </summary>
    public enum UserIndex
    {
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3,
        Any = 255
    }

    /// <summary>
    /// Buttons of the pad, XInput's bits
    /// </summary>
    [Flags]
    public enum GamepadButtonFlags : ushort
    {
        None = 0,
        DPadUp = 0x1,
        DPadDown = 0x2,
        DPadLeft = 0x4,
        DPadRight = 0x8,
        Start = 0x10,
        Back = 0x20,
        LeftThumb = 0x40,
        RightThumb = 0x80,
        LeftShoulder = 0x100,
        RightShoulder = 0x200,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000
    }

    /// <summary>
    /// Buttons, triggers and sticks of the pad
    /// </summary>
    public struct Gamepad
    {
        /// <summary>
        /// Stick values nearer the centre than this are taken as rest
        /// </summary>
        public const short LeftThumbDeadZone = 7849;
        public const short RightThumbDeadZone = 8689;

        public GamepadButtonFlags Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LeftThumbX;
        public short LeftThumbY;
        public short RightThumbX;
        public short RightThumbY;
    }

    /// <summary>
    /// One reading of the pad
    /// </summary>
    public struct State
    {
        public int PacketNumber;
        public Gamepad Gamepad;
    }

    /// <summary>
    /// Device whose battery is asked for
    /// </summary>
    public enum BatteryDeviceType : byte
    {
        Gamepad = 0
    }

    /// <summary>
    /// Kind of battery
    /// </summary>
    public enum BatteryType : byte
    {
        Disconnected = 0,
        Wired = 1,
        Alkaline = 2,
        Nimh = 3,
        Unknown = 255
    }

    /// <summary>
    /// Charge of the battery
    /// </summary>
    public enum BatteryLevel : byte
    {
        Empty = 0,
        Low = 1,
        Medium = 2,
        Full = 3
    }

    /// <summary>
    /// Battery of a device
    /// </summary>
    public struct BatteryInformation
    {
        public BatteryType BatteryType;
        public BatteryLevel BatteryLevel;
    }

    /// <summary>
    /// Pad at a user index, read from its pad file
    /// </summary>
    public class Controller
    {
        /// <summary>
        /// Path of the pad file
        /// </summary>
        private readonly string m_Path;

        /// <summary>
        /// First line of the last reading
        /// </summary>
        private string m_LastLine;

        /// <summary>
        /// Goes up by one each time the first line changes
        /// </summary>
        private int m_PacketNumber;

        public Controller(UserIndex _UserIndex)
        {
            m_Path = Path.Combine(Environment.GetEnvironmentVariable("XINPUT_PADS") ?? "", _UserIndex + ".txt");
        }

        /// <summary>
        /// The pad file exists
        /// </summary>
        public bool IsConnected
        {
            get { return File.Exists(m_Path); }
        }

        /// <summary>
        /// Reads the state from the file's first line; throws when the file is missing or the line malformed
        /// </summary>
        public State GetState()
        {
            string Line = File.ReadAllLines(m_Path)[0];
            string[] Fields = Split(Line, 7);
            var Result = new State();
            Result.Gamepad.Buttons = (GamepadButtonFlags)Enum.Parse(typeof(GamepadButtonFlags), Fields[0]);
            Result.Gamepad.LeftTrigger = byte.Parse(Fields[1], CultureInfo.InvariantCulture);
            Result.Gamepad.RightTrigger = byte.Parse(Fields[2], CultureInfo.InvariantCulture);
            Result.Gamepad.LeftThumbX = short.Parse(Fields[3], CultureInfo.InvariantCulture);
            Result.Gamepad.LeftThumbY = short.Parse(Fields[4], CultureInfo.InvariantCulture);
            Result.Gamepad.RightThumbX = short.Parse(Fields[5], CultureInfo.InvariantCulture);
            Result.Gamepad.RightThumbY = short.Parse(Fields[6], CultureInfo.InvariantCulture);

            if (Line != m_LastLine)
            {
                m_LastLine = Line;
                m_PacketNumber++;
            }
            Result.PacketNumber = m_PacketNumber;
            return Result;
        }

        /// <summary>
        /// Reads the battery from the file's second line; the default value without it
        /// </summary>
        /// <param name="_DeviceType">Device of the pad</param>
        public BatteryInformation GetBatteryInformation(BatteryDeviceType _DeviceType)
        {
            string[] Lines = File.ReadAllLines(m_Path);
            var Result = new BatteryInformation();
            if (Lines.Length > 1 && !string.IsNullOrWhiteSpace(Lines[1]))
            {
                string[] Fields = Split(Lines[1], 2);
                Result.BatteryType = (BatteryType)Enum.Parse(typeof(BatteryType), Fields[0]);
                Result.BatteryLevel = (BatteryLevel)Enum.Parse(typeof(BatteryLevel), Fields[1]);
            }
            return Result;
        }

        /// <summary>
        /// Splits a line at blanks into the given number of fields
        /// </summary>
        private static string[] Split(string _Line, int _Count)
        {
            string[] Fields = _Line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (Fields.Length != _Count)
            {
                throw new FormatException(string.Format("Pad line needs {0} fields: '{1}'", _Count, _Line));
            }
            return Fields;
        }
    }
}
