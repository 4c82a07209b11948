using System;
using System.Windows.Threading;

namespace ChipStudio
{
    /// <summary>
    /// Watches for the controller board: every CheckPeriod seconds it asks USB_device whether a
    /// device matching Filter is plugged in, and calls the arrived or removed handlers when that
    /// differs from State.
    /// </summary>
    public class USBPlugEvents
    {
        public enum DeviceStates
        {
            Arrived,
            Removed
        };

        private readonly string Filter;
        private readonly DispatcherTimer CheckTimer = new DispatcherTimer();
        private Action ArrivedHandlers;
        private Action RemovedHandlers;

        public DeviceStates State { get; private set; } = DeviceStates.Removed;

        public USBPlugEvents(string Filter, byte CheckPeriod)
        {
            this.Filter = Filter;
            CheckTimer.Interval = TimeSpan.FromSeconds(CheckPeriod);
            CheckTimer.Tick += CheckTimer_Tick;
        }

        /// <summary>
        /// Sets what the monitor takes to be the board's state, without calling any handler.
        /// </summary>
        public void SetState(DeviceStates NewState)
        {
            State = NewState;
        }

        public void AddArrivedEventHandler(Action Handler)
        {
            ArrivedHandlers += Handler;
        }

        public void AddRemovedEventHandler(Action Handler)
        {
            RemovedHandlers += Handler;
        }

        public void ClearEventHandlers()
        {
            ArrivedHandlers = null;
            RemovedHandlers = null;
        }

        public void Start()
        {
            CheckTimer.Start();
        }

        public void Stop()
        {
            CheckTimer.Stop();
        }

        private void CheckTimer_Tick(object sender, EventArgs e)
        {
            DeviceStates NewState = USB_device.IsPlugged(Filter) ? DeviceStates.Arrived : DeviceStates.Removed;
            if (NewState != State)
            {
                State = NewState;
                (NewState == DeviceStates.Arrived ? ArrivedHandlers : RemovedHandlers)?.Invoke();
            }
        }
    }
}
