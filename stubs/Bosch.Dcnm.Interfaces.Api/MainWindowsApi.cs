// Stand-in for the conference system's client API, which can't be had here: it keeps the open
// state, the device connection, the accounts and the speakers list in memory, and calls back on a
// Task, one call at a time in the order the calls were made, as the real API calls back later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bosch.Dcnm.Interfaces.Api.Interfaces;

namespace Bosch.Dcnm.Interfaces.Api
{
    public static class MainWindowsApi
    {
        internal static readonly TaskFactory Later = new TaskFactory(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);

        public static IApi Base { get; } = new BaseApi();
        public static IDeviceApi Device { get; } = new DeviceApi();
        public static ControlSpeakerApi ControlSpeaker { get; } = new ControlSpeakerApi();
    }

    public class ApiEventArgs<T> : EventArgs
    {
        public ApiEventArgs(T parameter) { Parameter = parameter; }

        public T Parameter { get; }
    }

    public enum DcnmDeviceConnectionState { Disconnected, Connected }

    public class DcnmSeatInfo
    {
        public string Name { get; set; }
    }

    public class DcnmSpeakerInfo
    {
        public DcnmSeatInfo SeatInfo { get; set; }
    }

    public class BaseApi : IApi
    {
        readonly Dictionary<string, string> accounts = new Dictionary<string, string>();

        public bool IsOpen { get; private set; }

        public event EventHandler<ApiEventArgs<bool>> OpenStateChanged;

        public void AddAccount(string user, string password) { accounts[user] = password; }

        public Task OpenAsync(object state)
        {
            return MainWindowsApi.Later.StartNew(() =>
            {
                IsOpen = true;
                OpenStateChanged?.Invoke(this, new ApiEventArgs<bool>(true));
            });
        }

        public Task CloseAsync(object state)
        {
            return MainWindowsApi.Later.StartNew(() =>
            {
                IsOpen = false;
                ((DeviceApi)MainWindowsApi.Device).CurrentDeviceConnectionState = DcnmDeviceConnectionState.Disconnected;
            });
        }

        public Task AuthenticateUserAsync(string user, string password, Action<Task<bool>> callback)
        {
            return MainWindowsApi.Later.StartNew(() => IsOpen && accounts.TryGetValue(user, out var known) && known == password)
                .ContinueWith(callback, MainWindowsApi.Later.Scheduler);
        }
    }

    public class DeviceApi : IDeviceApi
    {
        // The device side of the API opens with it.
        public DeviceApi() { MainWindowsApi.Base.OpenStateChanged += (sender, e) => OpenStateChanged?.Invoke(this, e); }

        public bool CanConnectAsDevice { get; set; } = true;

        public DcnmDeviceConnectionState CurrentDeviceConnectionState { get; internal set; }

        public event EventHandler<ApiEventArgs<bool>> ConnectionStateChanged;
        public event EventHandler<ApiEventArgs<bool>> OpenStateChanged;

        public Task ConnectAsDeviceAsync(string deviceName, object state)
        {
            return MainWindowsApi.Later.StartNew(() =>
            {
                if (CanConnectAsDevice && MainWindowsApi.Base.IsOpen)
                    CurrentDeviceConnectionState = DcnmDeviceConnectionState.Connected;
                ConnectionStateChanged?.Invoke(this, new ApiEventArgs<bool>(CurrentDeviceConnectionState == DcnmDeviceConnectionState.Connected));
            });
        }
    }

    public class ControlSpeakerApi
    {
        public event EventHandler<ApiEventArgs<IList<DcnmSpeakerInfo>>> SpeakersListChanged;

        // Feeds the stand-in: the seats whose microphones are on now.
        public Task SetSpeakers(params string[] seatNames)
        {
            IList<DcnmSpeakerInfo> speakers = seatNames.Select(name => new DcnmSpeakerInfo { SeatInfo = new DcnmSeatInfo { Name = name } }).ToList();
            return MainWindowsApi.Later.StartNew(() => SpeakersListChanged?.Invoke(this, new ApiEventArgs<IList<DcnmSpeakerInfo>>(speakers)));
        }
    }
}
