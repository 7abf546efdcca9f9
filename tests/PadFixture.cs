using Lib.XBoxController;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>
    /// Pad files in a temporary folder and every event of XBoxController.Instance, recorded from its start
    /// </summary>
    public class PadFixture : IDisposable
    {
        /// <summary>
        /// Folder of the pad files
        /// </summary>
        private readonly string m_Folder = Directory.CreateTempSubdirectory("pads").FullName;

        /// <summary>
        /// Events raised, as (event name, argument)
        /// </summary>
        private readonly List<(string Name, object Arg)> m_Events = new List<(string Name, object Arg)>();

        public PadFixture()
        {
            Environment.SetEnvironmentVariable("XINPUT_PADS", m_Folder);
            var Pad = XBoxController.Instance;
            Pad.eIsConnected += (_Sender, _Arg) => Add("Connected", _Arg);
            Pad.eGamepadButtonPress += (_Sender, _Arg) => Add("Press", _Arg);
            Pad.eGamepadButtonRelease += (_Sender, _Arg) => Add("Release", _Arg);
            Pad.eLeftTriggerChanged += (_Sender, _Arg) => Add("LeftTrigger", _Arg);
            Pad.eRightTriggerChanged += (_Sender, _Arg) => Add("RightTrigger", _Arg);
            Pad.eLeftThumbChanged += (_Sender, _Arg) => Add("LeftThumb", _Arg);
            Pad.eRightThumbChanged += (_Sender, _Arg) => Add("RightThumb", _Arg);
            Pad.eBatteryInformation += (_Sender, _Arg) => Add("Battery", _Arg);
            Pad.StartWork();
        }

        private void Add(string _Name, object _Arg)
        {
            lock (m_Events)
            {
                m_Events.Add((_Name, _Arg));
            }
        }

        /// <summary>
        /// Events recorded since the last Clear
        /// </summary>
        public List<(string Name, object Arg)> Events
        {
            get { lock (m_Events) { return m_Events.ToList(); } }
        }

        public void Clear()
        {
            lock (m_Events)
            {
                m_Events.Clear();
            }
        }

        /// <summary>
        /// Writes a pad file whole, so that the polling loop never reads half of it
        /// </summary>
        public void Write(string _Index, string _Text)
        {
            string Temp = Path.Combine(m_Folder, "write.tmp");
            File.WriteAllText(Temp, _Text);
            File.Move(Temp, Path.Combine(m_Folder, _Index + ".txt"), true);
        }

        public void Remove(string _Index)
        {
            File.Delete(Path.Combine(m_Folder, _Index + ".txt"));
        }

        /// <summary>
        /// Writes the pad file at the index of the last connection
        /// </summary>
        public void Send(string _Text)
        {
            Write(XBoxController.Instance.Index.ToString(), _Text);
        }

        /// <summary>
        /// Waits until the condition holds or the time runs out
        /// </summary>
        public bool WaitFor(Func<bool> _Condition, double _Seconds)
        {
            var Until = DateTime.UtcNow.AddSeconds(_Seconds);
            while (!_Condition())
            {
                if (DateTime.UtcNow > Until)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Waits until the event with the argument has been raised since the last Clear
        /// </summary>
        public bool WaitFor(string _Name, object _Arg, double _Seconds = 3)
        {
            return WaitFor(() => Events.Contains((_Name, _Arg)), _Seconds);
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }
    }

    /// <summary>
    /// Runs the tests of a class in the order of their names
    /// </summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> _TestCases) where TTestCase : ITestCase
        {
            return _TestCases.OrderBy(TestCase => TestCase.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
