/*
 * Polls an XInput gamepad on a background task and turns differences between successive state
 * reads into events: connection changes, button presses and releases, trigger and stick movement,
 * and periodic battery reports. StartWork launches DoWork, which owns the loop. While no
 * controller is connected, the loop tries user slots One to Four and then Any every five seconds.
 * While one is connected, it reads state about every 20 ms and compares it with the previous read.
 * CheckGamepadButton handles one button flag per call, ConnectAt records the slot that answered in
 * Index, and Dispose sets the flag the loop checks and signals its wait so the loop ends.
 */
using Lib.Framework.Events;
using Lib.Log;
using SharpDX.XInput;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.XBoxController
{
    /// <summary>
    /// Stick position as carried by the thumb events; an axis whose magnitude is inside the SharpDX
    /// dead zone for that stick is reported as 0, otherwise as the raw value from -32768 to 32767.
    /// </summary>
    public struct ThumbPosition
    {
        public short X { get; set; }
        public short Y { get; set; }
    }

    /// <summary>
    /// Описание устройства XBoxController
    /// </summary>
    public class XBoxController : IDisposable
    {
        /// <summary>
        /// Объект SharpDX.XInput.Controller
        /// </summary>
        private SharpDX.XInput.Controller m_XBoxController = null;

        /// <summary>
        /// Текущее состояние SharpDX.XInput.State
        /// </summary>
        private SharpDX.XInput.State m_CurrentState;

        /// <summary>
        /// Backing store for eIsConnected; raised with false once when the loop starts and then
        /// only when the connection state flips, so subscribers see each transition once.
        /// </summary>
        private readonly AsyncEvent<XBoxController, bool> m_eIsConnected = new AsyncEvent<XBoxController, bool>();
        public event SyncEvent<XBoxController, bool>.EventDelegate eIsConnected
        {
            add { m_eIsConnected.Event += value; }
            remove { m_eIsConnected.Event -= value; }
        }

        /// <summary>
        /// Raised from the connected branch of the loop on each pass whose counter is a multiple of
        /// 500.
        /// </summary>
        private readonly AsyncEvent<XBoxController, BatteryInformation> m_eBatteryInformation = new AsyncEvent<XBoxController, BatteryInformation>();
        public event SyncEvent<XBoxController, BatteryInformation>.EventDelegate eBatteryInformation
        {
            add { m_eBatteryInformation.Event += value; }
            remove { m_eBatteryInformation.Event -= value; }
        }

        /// <summary>
        /// Press and release are raised with a single flag each, one call per flag that changed
        /// between two packets, so pressing two buttons in the same packet gives two press events.
        /// </summary>
        private readonly AsyncEvent<XBoxController,GamepadButtonFlags> m_eGamepadButtonPress = new AsyncEvent<XBoxController, GamepadButtonFlags>();
        public event SyncEvent<XBoxController, GamepadButtonFlags>.EventDelegate eGamepadButtonPress
        {
            add { m_eGamepadButtonPress.Event += value; }
            remove { m_eGamepadButtonPress.Event -= value; }
        }
        private readonly AsyncEvent<XBoxController, GamepadButtonFlags> m_eGamepadButtonRelease = new AsyncEvent<XBoxController, GamepadButtonFlags>();
        public event SyncEvent<XBoxController, GamepadButtonFlags>.EventDelegate eGamepadButtonRelease
        {
            add { m_eGamepadButtonRelease.Event += value; }
            remove { m_eGamepadButtonRelease.Event -= value; }
        }

        /// <summary>
        /// Carries the raw trigger value, 0 to 255, with no dead zone applied.
        /// </summary>
        private readonly AsyncEvent<XBoxController, byte> m_eLeftTriggerChanged = new AsyncEvent<XBoxController, byte>();
        public event SyncEvent<XBoxController, byte>.EventDelegate eLeftTriggerChanged
        {
            add { m_eLeftTriggerChanged.Event += value; }
            remove { m_eLeftTriggerChanged.Event -= value; }
        }
        private readonly AsyncEvent<XBoxController, byte> m_eRightTriggerChanged = new AsyncEvent<XBoxController, byte>();
        public event SyncEvent<XBoxController, byte>.EventDelegate eRightTriggerChanged
        {
            add { m_eRightTriggerChanged.Event += value; }
            remove { m_eRightTriggerChanged.Event -= value; }
        }

        /// <summary>
        /// Raised when either raw axis of the left stick changes, even if both filtered values stay
        /// 0; the argument has the dead zone applied per axis.
        /// </summary>
        private readonly AsyncEvent<XBoxController, ThumbPosition> m_eLeftThumbChanged = new AsyncEvent<XBoxController, ThumbPosition>();
        public event SyncEvent<XBoxController, ThumbPosition>.EventDelegate eLeftThumbChanged
        {
            add { m_eLeftThumbChanged.Event += value; }
            remove { m_eLeftThumbChanged.Event -= value; }
        }

        private readonly AsyncEvent<XBoxController, ThumbPosition> m_eRightThumbChanged = new AsyncEvent<XBoxController, ThumbPosition>();
        public event SyncEvent<XBoxController, ThumbPosition>.EventDelegate eRightThumbChanged
        {
            add { m_eRightThumbChanged.Event += value; }
            remove { m_eRightThumbChanged.Event -= value; }
        }

        /// <summary>
        /// Log name passed to every Logger.Error call in this class.
        /// </summary>
        private string m_LogType = "LogicXBoxController.log";

        /// <summary>
        /// Used only as an interruptible sleep: the loop waits on it with a timeout, and only
        /// Dispose sets it, which cuts the current wait short.
        /// </summary>
        private readonly AutoResetEvent m_ARE = new AutoResetEvent(false);

        /// <summary>
        /// Slot of the controller found by the last successful ConnectAt; starts as Any and is not
        /// reset when the controller disconnects.
        /// </summary>
        public SharpDX.XInput.UserIndex Index
        {
            get; private set;
        } = SharpDX.XInput.UserIndex.Any;

        // Implements the Singleton-Pattern
        public static XBoxController Instance
        {
            // Created once when the type is initialised; the private constructor keeps this the
            // only instance, and nothing polls until StartWork is called.
            get;
        } = new XBoxController();

        private XBoxController()
        {
        }

        /// <summary>
        /// Запуск работы
        /// </summary>
        public void StartWork()
        {
            // Returns at once; LongRunning hints the scheduler to give the loop its own thread,
            // since DoWork blocks in waits for its whole life.
            Task.Factory.StartNew(DoWork, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Признак подключения устройства
        /// </summary>
        public bool IsConnected
        {
            // Asks the controller object directly, so it can turn false before the loop notices
            // and raises eIsConnected with false.
            get { return m_XBoxController != null && m_XBoxController.IsConnected; }
        }

        /// <summary>
        /// Состояние аналоговой части XBoxController. SharpDX.XInput.State
        /// </summary>
        public SharpDX.XInput.State GamePadState
        {
            // Returns a copy of the last state read by the loop; it keeps its old value after a
            // disconnect and is default before the first read.
            get { return m_CurrentState; }
        }

        /// <summary>
        /// Основная работа объекта.
        /// </summary>
        private void DoWork()
        {
            // Counts loop passes and sets the battery period; it ends each disconnected pass at 1,
            // so after a connection the first battery report comes on the 500th connected pass,
            // about ten seconds of 20 ms waits, and then every 500 passes.
            int Counter = 0;
            // Last connection value raised through the event, shadowing the IsConnected property;
            // comparing against it limits eIsConnected to transitions.
            bool IsConnected = false;
            // Comparison baseline; null means there has been no read since the last connection.
            State? OldState = null;
            try
            {
                // Первоначальное инициирование события не подключено
                m_eIsConnected.RaiseEvent(this, false);

                // disposedValue is checked only here, between passes, so a pass already under way
                // finishes first.
                while (!disposedValue)
                {
                    try
                    {
                        if (m_XBoxController != null && m_XBoxController.IsConnected)
                        {
                            // Получить текущее состояние
                            m_CurrentState = m_XBoxController.GetState();

                            // Подключение было или появилось
                            if (OldState == null)
                            {
                                // A default State has packet number 0, no buttons, triggers 0 and
                                // sticks 0, so the first read is compared against rest: with A
                                // held and packet number 7, a press of A is raised at once. If
                                // that read also has packet number 0, nothing is raised until it
                                // changes.
                                OldState = new State();
                            }

                            // Была ли смена пакета?
                            if (OldState.Value.PacketNumber != m_CurrentState.PacketNumber)
                            {
                                // Перебрать все возможные кнопки 
                                foreach (GamepadButtonFlags Button in Enum.GetValues(typeof(GamepadButtonFlags)))
                                {
                                    // Проверить ситуацию возможных переходов
                                    CheckGamepadButton(OldState.Value.Gamepad.Buttons, m_CurrentState.Gamepad.Buttons, Button);
                                }

                                // Проверить ситуацию левого тригера
                                if (OldState.Value.Gamepad.LeftTrigger != m_CurrentState.Gamepad.LeftTrigger)
                                {
                                    m_eLeftTriggerChanged.RaiseEvent(this, m_CurrentState.Gamepad.LeftTrigger);
                                }

                                // Проверить ситуацию правого тригера
                                if (OldState.Value.Gamepad.RightTrigger != m_CurrentState.Gamepad.RightTrigger)
                                {
                                    m_eRightTriggerChanged.RaiseEvent(this, m_CurrentState.Gamepad.RightTrigger);
                                }

                                // Проверить ситуацию левого стика
                                if (OldState.Value.Gamepad.LeftThumbX != m_CurrentState.Gamepad.LeftThumbX ||
                                    OldState.Value.Gamepad.LeftThumbY != m_CurrentState.Gamepad.LeftThumbY)
                                {
                                    // The cast to int before Math.Abs matters because Math.Abs on
                                    // a short throws OverflowException for -32768; with the cast,
                                    // -32768 gives 32768, which lies outside the dead zone, so
                                    // -32768 is passed through.
                                    m_eLeftThumbChanged.RaiseEvent(this, new ThumbPosition()
                                    {
                                        X = Math.Abs((int)m_CurrentState.Gamepad.LeftThumbX) < Gamepad.LeftThumbDeadZone ? (short)0 : m_CurrentState.Gamepad.LeftThumbX,
                                        Y = Math.Abs((int)m_CurrentState.Gamepad.LeftThumbY) < Gamepad.LeftThumbDeadZone ? (short)0 : m_CurrentState.Gamepad.LeftThumbY
                                    });
                                }

                                // Проверить ситуацию правого стика
                                if (OldState.Value.Gamepad.RightThumbX != m_CurrentState.Gamepad.RightThumbX ||
                                    OldState.Value.Gamepad.RightThumbY != m_CurrentState.Gamepad.RightThumbY)
                                {
                                    // Same filtering, using the right stick's own dead zone
                                    // constant.
                                    m_eRightThumbChanged.RaiseEvent(this, new ThumbPosition()
                                    {
                                        X = Math.Abs((int)m_CurrentState.Gamepad.RightThumbX) < Gamepad.RightThumbDeadZone ? (short)0 : m_CurrentState.Gamepad.RightThumbX,
                                        Y = Math.Abs((int)m_CurrentState.Gamepad.RightThumbY) < Gamepad.RightThumbDeadZone ? (short)0 : m_CurrentState.Gamepad.RightThumbY
                                    });
                                }

                                // Перенос для сравнения в следующий 
                                OldState = m_CurrentState;
                            }

                            // Проверка на точную инициализацию
                            if (!IsConnected)
                            {
                                IsConnected = true;
                                // Raised after the first comparison of a connection, so press and
                                // stick events for the initial state arrive before eIsConnected
                                // with true.
                                m_eIsConnected.RaiseEvent(this, IsConnected);
                            }

                            if ((Counter % 500) == 0)
                            {
                                // Reads battery data for the gamepad itself and passes it straight
                                // to subscribers.
                                m_eBatteryInformation.RaiseEvent(this, m_XBoxController.GetBatteryInformation(SharpDX.XInput.BatteryDeviceType.Gamepad));
                            }

                            // Задержка на следующую проверку
                            _ = m_ARE.WaitOne(20);
                        }
                        else
                        {
                            // Сброс состояния
                            if (IsConnected)
                            {
                                IsConnected = false;

                                // Clearing the baseline makes the next connection start from a
                                // default State again, so buttons held at reconnection are
                                // reported as new presses.
                                OldState = null;
                                m_eIsConnected.RaiseEvent(this, IsConnected);
                            }

                            // Попытка переподключения

                            // Попытка подключения по индексам "0".."3", затем по любому
                            m_XBoxController = ConnectAt(SharpDX.XInput.UserIndex.One) ??
                                ConnectAt(SharpDX.XInput.UserIndex.Two) ??
                                ConnectAt(SharpDX.XInput.UserIndex.Three) ??
                                ConnectAt(SharpDX.XInput.UserIndex.Four) ??
                                ConnectAt(SharpDX.XInput.UserIndex.Any);

                            // Restarts the battery period described at the Counter declaration.
                            Counter = 0;

                            // Waits five seconds even when a controller was just found, so polling
                            // a new controller starts after that delay unless Dispose signals
                            // first.
                            _ = m_ARE.WaitOne(5000);
                        }
                        Counter++;
                    }
                    catch (ThreadAbortException e)
                    {
                        // Leaves the loop and DoWork returns; the outer handlers are not involved.
                        Logger.Error(m_LogType, "", e);
                        break;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(m_LogType, "", e);
                        // Other errors are logged; the state read becomes the baseline, the pass
                        // is counted and the next one waits, so the failure is not repeated at once.
                        if (OldState != null)
                        {
                            // If GetState itself threw, m_CurrentState still holds the previous
                            // successful read, so the baseline does not move.
                            OldState = m_CurrentState;
                        }
                        Counter++;
                        _ = m_ARE.WaitOne(20);
                        continue;
                    }
                }
            }
            catch (ThreadAbortException sException)
            {
                // Reached only for exceptions outside the inner try, such as from the initial
                // eIsConnected call; the loop is not restarted.
                Logger.Error(m_LogType, "", sException);
            }
            catch (Exception sException)
            {
                Logger.Error(m_LogType, "", sException);
            }
        }

        /// <summary>
        /// Попытка подключения по заданному индексу
        /// </summary>
        /// <param name="_UserIndex"> Индекс</param>
        /// <returns> Объект SharpDX.XInput.Controller или null</returns>
        private SharpDX.XInput.Controller ConnectAt(SharpDX.XInput.UserIndex _UserIndex)
        {
            // Builds a controller object for the slot and keeps it only if a device reports as
            // connected there.
            var TempController = new SharpDX.XInput.Controller(_UserIndex);
            if (TempController.IsConnected)
            {
                // Set before returning, so Index follows each successful probe; DoWork stops
                // probing at the first non-null result.
                Index = _UserIndex;
                return TempController;
            }

            return null;
        }

        /// <summary>
        /// Процедура проверки возможных переходов для кнопки
        /// </summary>
        /// <param name="_Memory">Старое значение</param>
        /// <param name="_Current">Текущее значение</param>
        /// <param name="_Filter">Проверяемая</param>
        private void CheckGamepadButton(GamepadButtonFlags _Memory, GamepadButtonFlags _Current, GamepadButtonFlags _Filter)
        {
            try
            {
                // A flag counts as held only when all its bits are set, so None (0) matches both
                // states and never raises. Example: old A, current A|B, filter B gives a press of
                // B; filter A raises nothing.
                if ((_Memory & _Filter) == _Filter)
                {
                    if ((_Current & _Filter) != _Filter)
                    {
                        m_eGamepadButtonRelease.RaiseEvent(this, _Filter);
                    }
                }
                else
                {
                    if ((_Current & _Filter) == _Filter)
                    {
                        m_eGamepadButtonPress.RaiseEvent(this, _Filter);
                    }
                }
            }
            catch (Exception Ex)
            {
                // An exception while raising is logged here, so the loop still checks the
                // remaining flags.
                Logger.Error(m_LogType, "", Ex);
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Only the polling loop reads this; setting it and signalling the wait ends the loop.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Only the first call acts; later calls find disposedValue set and do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dropping the controller reference makes IsConnected false at once.
                    m_XBoxController = null;
                }

                disposedValue = true;

                // Wakes the polling loop from its wait, so it ends now.
                _ = m_ARE.Set();
            }
        }

        // Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше, в методе Dispose(bool disposing).
            Dispose(true);
        }
        #endregion
    }
}
