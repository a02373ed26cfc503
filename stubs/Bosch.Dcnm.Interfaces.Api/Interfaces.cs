// Stand-in for the conference system's client API, which can't be had here: the interfaces of its
// API and device sides, implemented in MainWindowsApi.cs.
using System;
using System.Threading.Tasks;

namespace Bosch.Dcnm.Interfaces.Api.Interfaces
{
    public interface IApi
    {
        bool IsOpen { get; }
        event EventHandler<ApiEventArgs<bool>> OpenStateChanged;
        Task OpenAsync(object state);
        Task CloseAsync(object state);
        Task AuthenticateUserAsync(string user, string password, Action<Task<bool>> callback);
    }

    public interface IDeviceApi
    {
        bool CanConnectAsDevice { get; }
        DcnmDeviceConnectionState CurrentDeviceConnectionState { get; }
        event EventHandler<ApiEventArgs<bool>> ConnectionStateChanged;
        event EventHandler<ApiEventArgs<bool>> OpenStateChanged;
        Task ConnectAsDeviceAsync(string deviceName, object state);
    }
}
