/*
 * Exposes a COM class that runs a staged startup against a conference-system API and reports each
 * stage to COM clients through events. Start sets phase 1 and opens the API. Each later step
 * (device connect, then login) is reached either at once, when that state already holds, or from
 * an event or callback. Every handler acts only when m_nPhase equals its own stage, then advances
 * it. A failure raises ErrorEvent with the stage number and resets m_nPhase to 0, and from the
 * device stage onward it also closes the API.
 */
using System;
using Bosch.Dcnm.Interfaces.Api;
using Bosch.Dcnm.Interfaces.Api.Interfaces;
using System.Runtime.InteropServices;
using System.Timers;
using System.Collections.Generic;

namespace BoschCom
{
    /// <summary>
    /// ComSourceInterfaces binds the four .NET events below to the IDiscentisEvent methods of the
    /// same names, so COM clients receive them as connection-point callbacks.
    /// </summary>
    [Guid("8C034F6A-1D3F-4D08-BC99-B73873D8C808")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDiscentisEvent))]
    [ComVisible(true)]
    public class Discentis : IDiscentis
    {
        public event ErrorEventHandler ErrorEvent;
        public event SuccessEventHandler SuccessEvent;
        public event MicrophoneEventHandler MicrophoneEvent;
        public event InfoEventHandler InfoEvent;

        /// <summary>
        /// These delegates are hidden from COM; clients see only the dispatch methods of
        /// IDiscentisEvent.
        /// </summary>
        [ComVisible(false)]
        public delegate void ErrorEventHandler(int nPhase, String msg);
        [ComVisible(false)]
        public delegate void SuccessEventHandler(int nPhase);
        [ComVisible(false)]
        public delegate void MicrophoneEventHandler(String msg);
        [ComVisible(false)]
        public delegate void InfoEventHandler(String msg);

        /// <summary>
        /// Incremented only by TimerFunction.
        /// </summary>
        int m_nLoopCounter = 0;

        /// <summary>
        /// Stage marker: 0 idle, 1 opening the API, 2 connecting the device, 3 logging in, 4 logged
        /// in and relaying speaker lists.
        /// </summary>
        int m_nPhase = 0;
        String m_user;
        String m_password;
        /// <summary>
        /// Holds the latest message text before it is raised.
        /// </summary>
        String s;

        public void Start(String user, String pwd)
        {
            // Any nonzero phase counts as running, so a second Start is refused with phase 0 until
            // Stop, CloseApi or a failure resets it.
            if (m_nPhase > 0)
            {
                s = "Already running";
                ErrorEvent(0, s);
                return;
            }
            m_nPhase = 1;
            m_user = user;
            m_password = pwd;
            IApi api = MainWindowsApi.Base;
            if (api.IsOpen)
            {
                s = "Already API OPEN...";
                InfoEvent(s);
                ProcessOpenStateChanged(true);
                return;
            }
            // Subscribing before OpenAsync lets the handler see the completion even if it is
            // raised promptly.
            api.OpenStateChanged += OnOpenStateChanged;
            api.OpenAsync(null);
            s = "Open API...";
            InfoEvent(s);
        }

        void OnOpenStateChanged(object sender, ApiEventArgs<bool> e)
        {
            ProcessOpenStateChanged(e.Parameter);
        }

        void ProcessOpenStateChanged(bool opened)
        {
            // Drops open events that arrive after a failure, Stop or CloseApi has moved the phase
            // away from 1.
            if (m_nPhase != 1) return;

            IApi api = MainWindowsApi.Base;

            // Unsubscribing here keeps a later open-state change, such as a close, from running
            // this step again.
            api.OpenStateChanged -= OnOpenStateChanged;
            if (!opened )
            {
                s = "ERROR Open API";
                ErrorEvent(1, s);
                m_nPhase = 0;
                return;
            }
            s = "Open API - OK";
            InfoEvent(s);
            SuccessEvent(1);
            m_nPhase = 2;
            // Subscribed before the device connect, but the handler drops every list until the
            // login has set phase 4. A failed Start leaves it subscribed, so it is dropped first.
            MainWindowsApi.ControlSpeaker.SpeakersListChanged -= OnSpeakersListChanged;
            MainWindowsApi.ControlSpeaker.SpeakersListChanged += OnSpeakersListChanged;
            IDeviceApi device = MainWindowsApi.Device;

            // The API opened in phase 1 is closed again before reporting the failure.
            if (!device.CanConnectAsDevice)
            {
                api.CloseAsync(null);
                s = "Cannot connect to device";
                ErrorEvent(2, s);
                m_nPhase = 0;
                return;
            }
            if (device.CurrentDeviceConnectionState == DcnmDeviceConnectionState.Connected)
            {
                s = "Already connected";
                InfoEvent(s);
                ProcessDeviceConnectionStateChanged(true);
                return;
            }
            device.ConnectionStateChanged += OnDeviceConnectionStateChanged;
            device.ConnectAsDeviceAsync("DalnotixBoschDiscendis",null);
        }

        void OnDeviceConnectionStateChanged(object sender, ApiEventArgs<bool> e)
        {
            ProcessDeviceConnectionStateChanged(e.Parameter);
        }

        void ProcessDeviceConnectionStateChanged(bool IsConnected)
        {
            // Drops connection events that arrive outside phase 2, for example after Stop.
            if (m_nPhase != 2) return;

            IApi api = MainWindowsApi.Base;
            IDeviceApi device = MainWindowsApi.Device;
            device.ConnectionStateChanged -= OnDeviceConnectionStateChanged;
            if (!IsConnected)
            {
                api.CloseAsync(null);
                s = "ERROR Connect device";
                ErrorEvent(2, s);
                m_nPhase = 0;
                return;
            }
            s = "Connect device - OK, Login ...";
            InfoEvent(s);
            SuccessEvent(2);
            // Phase 3 is set before the login call, so onLogin's guard accepts the result even if
            // the callback runs at once.
            m_nPhase = 3;

            // Login !!!
            api.AuthenticateUserAsync(m_user, m_password, 
                (t) =>
                {
                    // A faulted or cancelled login fails as a refused one does.
                    onLogin(!t.IsFaulted && !t.IsCanceled && t.Result);
                }
                );
        }

        /// <summary>
        /// Takes the combined login result. True moves to phase 4; false closes the API and reports
        /// phase 3.
        /// </summary>
        void onLogin(bool state)
        {
            if (m_nPhase != 3) return;

            IApi api = MainWindowsApi.Base;
            if (!state)
            {
                api.CloseAsync(null);
                s = "ERROR Login";
                ErrorEvent(3, s);
                m_nPhase = 0;
                return;
            }
            // Phase 4 lets OnSpeakersListChanged through; the lists then come from that event.
            m_nPhase = 4;
            s = "OK - LOGIN, Request speakers list...";
            InfoEvent(s);
            SuccessEvent(3);
        }

        /// <summary>
        /// Raises InfoEvent per seat name, then one MicrophoneEvent with all names comma-joined.
        /// Seats "A" and "B" give "A,B," with a trailing comma, and an empty list gives "".
        /// </summary>
        void OnSpeakersListChanged(object sender, ApiEventArgs<IList<DcnmSpeakerInfo>> e)
        {
            if (m_nPhase != 4) return;
            s = "Getspeakers list :";
            String msGlobal = "";
            InfoEvent(s);
            foreach (var speaker in e.Parameter)
            {
                String si;
                si = speaker.SeatInfo.Name;
                InfoEvent(si);
                msGlobal += si + ",";
            }
            MicrophoneEvent(msGlobal);
        }

        /// <summary>
        /// On each elapsed tick, counts the tick and raises MicrophoneEvent with the stored user
        /// name.
        /// </summary>
        private void TimerFunction(object source, ElapsedEventArgs e)
        {
            m_nLoopCounter++;
            //Simulate MICROPHONE
            MicrophoneEvent(m_user);
        }

        /// <summary>
        /// Leaves the API open and the device connected. Resetting to phase 0 makes the guards drop
        /// any pending open, connect or login result.
        /// </summary>
        public void Stop()
        {
            MainWindowsApi.ControlSpeaker.SpeakersListChanged -= OnSpeakersListChanged;
            m_nPhase = 0;
            String msg = "Stopped";
            InfoEvent(msg);
            SuccessEvent(0);
        }

        /// <summary>
        /// Detaches the device and speaker handlers, then closes the API, so the next Start reopens
        /// from scratch.
        /// </summary>
        public void CloseApi()
        {
            IApi api = MainWindowsApi.Base;
            IDeviceApi device = MainWindowsApi.Device;
            device.ConnectionStateChanged -= OnDeviceConnectionStateChanged;
            MainWindowsApi.ControlSpeaker.SpeakersListChanged -= OnSpeakersListChanged;
            api.CloseAsync(null);
            m_nPhase = 0;
            String msg = "Closed Api";
            InfoEvent(msg);
            SuccessEvent(0);
        }
    }

    /// <summary>
    /// COM-callable methods that Discentis implements.
    /// </summary>
    [Guid("694C1820-04B6-4988-928F-FD858B95C888")]
    [ComVisible(true)]
    public interface IDiscentis
    {
        void Start(String user, String pwd);
        void Stop();
        void CloseApi();
    }

    /// <summary>
    /// IDispatch event sink; the fixed DispIds 1 to 4 are what COM clients bind the callbacks by.
    /// </summary>
    [Guid("47C976E0-C208-4740-AC42-41212D3C8888")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IDiscentisEvent
    {
        [DispId(1)]
        void ErrorEvent(int nPhase, String msg);
        [DispId(2)]
        void SuccessEvent(int nPhase);
        [DispId(3)]
        void MicrophoneEvent(String msg);
        [DispId(4)]
        void InfoEvent(String msg);
    }
}
