/*
 * Drives XBoxController.Instance through pad files that PadFixture writes and checks the events it
 * records. Each test writes a pad line (buttons, two triggers, four stick axes, then an optional
 * battery line). It then polls the recorded events or the instance's properties until a timeout,
 * because events arrive later and not from the write call itself. Clear empties the record before
 * a change, so only the events that follow are counted. All tests share one fixture and one
 * instance, so each test starts from the pad state the previous one left.
 */
using Lib.Framework.Events;
using Lib.XBoxController;
using SharpDX.XInput;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests of XBoxController.Instance, run in the order of their names: the instance is one
    /// per process and Dispose ends it for good, so it comes last; Test1 connects the pad that the
    /// later ones use.
    /// </summary>
    [TestCaseOrderer("Tests.ByName", "Tests")]
    public class XBoxControllerTests : IClassFixture<PadFixture>
    {
        private readonly PadFixture m_Pad;

        public XBoxControllerTests(PadFixture _Pad)
        {
            m_Pad = _Pad;
        }

        /// <summary>
        /// Works on a snapshot of the events recorded since the last Clear.
        /// </summary>
        private int Count(string _Name)
        {
            return m_Pad.Events.Count(Event => Event.Name == _Name);
        }

        [Fact]
        public void Test1_Connection()
        {
            // No pad file exists when the fixture starts work, so the first recorded event must
            // report a disconnection.
            Assert.True(m_Pad.WaitFor(() => m_Pad.Events.Count > 0, 3));
            Assert.Equal(("Connected", (object)false), m_Pad.Events[0]);

            m_Pad.Write("One", "None 0 0 0 0 0 0");
            Assert.True(m_Pad.WaitFor("Connected", true, 15));
            Assert.True(XBoxController.Instance.IsConnected);
            Assert.Equal(UserIndex.One, XBoxController.Instance.Index);

            // Clearing before the removal means only the disconnection caused by deleting One.txt
            // can satisfy the wait.
            m_Pad.Clear();
            m_Pad.Remove("One");
            Assert.True(m_Pad.WaitFor("Connected", false));

            m_Pad.Clear();
            // Once the pad is reconnected at Two, Send in the later tests writes Two.txt.
            m_Pad.Write("Two", "None 0 0 0 0 0 0");
            Assert.True(m_Pad.WaitFor("Connected", true, 15));
            Assert.Equal(UserIndex.Two, XBoxController.Instance.Index);
        }

        [Fact]
        public void Test2_Buttons()
        {
            int Presses = 0;
            // Interlocked keeps the count exact if handlers run on other threads.
            SyncEvent<XBoxController, GamepadButtonFlags>.EventDelegate Counter = (_Sender, _Button) => Interlocked.Increment(ref Presses);
            XBoxController.Instance.eGamepadButtonPress += Counter;

            // The pad is reset to no buttons first, so the A,B line is a change and each flag is
            // expected as its own Press.
            m_Pad.Send("None 0 0 0 0 0 0");
            m_Pad.Clear();
            m_Pad.Send("A,B 0 0 0 0 0 0");
            Assert.True(m_Pad.WaitFor("Press", GamepadButtonFlags.A));
            Assert.True(m_Pad.WaitFor("Press", GamepadButtonFlags.B));

            m_Pad.Clear();
            m_Pad.Send("A 0 0 0 0 0 0");
            // Going from A,B to A must give exactly one Release, for B, and no Press. The sleep
            // gives late extra events time to show up.
            Assert.True(m_Pad.WaitFor("Release", GamepadButtonFlags.B));
            Thread.Sleep(200);
            Assert.Equal(1, Count("Release"));
            Assert.Equal(0, Count("Press"));

            XBoxController.Instance.eGamepadButtonPress -= Counter;
            m_Pad.Send("A,DPadUp 0 0 0 0 0 0");
            Assert.True(m_Pad.WaitFor("Press", GamepadButtonFlags.DPadUp));
            // Counter saw A and B only, which makes 2. The DPadUp press comes after its removal
            // and must not reach it.
            Assert.Equal(2, Presses);
        }

        [Fact]
        public void Test3_Triggers()
        {
            m_Pad.Send("None 0 0 0 0 0 0");
            m_Pad.Clear();
            m_Pad.Send("None 200 0 0 0 0 0");
            Assert.True(m_Pad.WaitFor("LeftTrigger", (byte)200));
            Thread.Sleep(200);
            // Only the left trigger moved from 0 to 200, so no RightTrigger event may appear.
            Assert.Equal(0, Count("RightTrigger"));
        }

        [Fact]
        public void Test4_ThumbDeadZones()
        {
            // Dead zones apply per axis. Left X -5000 lies inside 7849 and becomes 0, while Y
            // 12000 is kept. Right X 8000 lies inside 8689 and becomes 0.
            m_Pad.Send("None 0 0 -5000 12000 8000 0");
            Assert.True(m_Pad.WaitFor("LeftThumb", new ThumbPosition() { X = 0, Y = 12000 }));
            Assert.True(m_Pad.WaitFor("RightThumb", new ThumbPosition() { X = 0, Y = 0 }));

            // At 9000 the right X axis is outside 8689 and is reported unchanged.
            m_Pad.Send("None 0 0 -5000 12000 9000 0");
            Assert.True(m_Pad.WaitFor("RightThumb", new ThumbPosition() { X = 9000, Y = 0 }));
        }

        [Fact]
        public void Test5_Battery()
        {
            // The second line is read as the battery type and level.
            m_Pad.Send("None 0 0 0 0 0 0\nWired Medium");
            var Expected = new BatteryInformation() { BatteryType = BatteryType.Wired, BatteryLevel = BatteryLevel.Medium };
            Assert.True(m_Pad.WaitFor("Battery", Expected, 30));
        }

        [Fact]
        public void Test6_GamePadState()
        {
            m_Pad.Send("X,LeftShoulder 1 2 3 4 5 6");
            var Expected = new Gamepad()
            {
                Buttons = GamepadButtonFlags.X | GamepadButtonFlags.LeftShoulder,
                LeftTrigger = 1,
                RightTrigger = 2,
                LeftThumbX = 3,
                LeftThumbY = 4,
                RightThumbX = 5,
                RightThumbY = 6
            };
            // Gamepad is a struct, so Equals compares every field.
            Assert.True(m_Pad.WaitFor(() => XBoxController.Instance.GamePadState.Gamepad.Equals(Expected), 3));
        }

        [Fact]
        public void Test7_SubscriberErrorIsLogged()
        {
            // The log file is appended to, so a unique message makes the assertion find this run's
            // entry.
            string Message = "subscriber failed " + Guid.NewGuid();
            SyncEvent<XBoxController, GamepadButtonFlags>.EventDelegate Thrower = (_Sender, _Button) =>
            {
                if (_Button == GamepadButtonFlags.Start)
                {
                    throw new InvalidOperationException(Message);
                }
            };
            XBoxController.Instance.eGamepadButtonPress += Thrower;
            try
            {
                m_Pad.Send("None 0 0 0 0 0 0");
                m_Pad.Send("Start,Back 0 0 0 0 0 0");
                // Only Start throws, so a recorded Back press shows that other subscribers still
                // get events after the exception.
                Assert.True(m_Pad.WaitFor("Press", GamepadButtonFlags.Back));
            }
            finally
            {
                // The thrower is removed even when the assertion fails, so later tests are not
                // affected.
                XBoxController.Instance.eGamepadButtonPress -= Thrower;
            }

            string Log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LogicXBoxController.log"));
            Assert.Contains("ERROR", Log);
            Assert.Contains("System.InvalidOperationException: " + Message, Log);
        }

        [Fact]
        public void Test8_Dispose()
        {
            m_Pad.Send("None 0 0 0 0 0 0");
            // The index is read before Dispose, so the later write targets the file of the last
            // connection.
            string Index = XBoxController.Instance.Index.ToString();
            XBoxController.Instance.Dispose();
            Thread.Sleep(200);

            m_Pad.Clear();
            m_Pad.Write(Index, "RightShoulder 50 50 0 0 0 0");
            Thread.Sleep(500);
            Assert.Empty(m_Pad.Events);
            Assert.False(XBoxController.Instance.IsConnected);
        }
    }
}
