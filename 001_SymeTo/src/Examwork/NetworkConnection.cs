/*
 * Ties a Windows network share connection to the lifetime of an object. The constructor connects
 * through WNetAddConnection2 with the given credentials, and Dispose or the finalizer disconnects
 * with WNetCancelConnection2, forcing the cancel. If the connect fails, the constructor throws a
 * Win32Exception carrying the error code and first suppresses finalization, so no cancel runs for
 * a connection that never opened.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Net;

namespace SymeTo.Examwork
{
    public class NetworkConnection : IDisposable
    {
        // 调用 WNetAddConnection2 方法
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        // 调用 WNetCancelConnection2 方法
        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);


        // 链接的资源
        private string _networkName;
        public NetworkConnection(string networkName, NetworkCredential credentials)
        {
            _networkName = networkName;
            // The share is described as a global-network disk resource. The user name sent with it
            // is Domain\UserName when a domain is given, otherwise the bare user name.
            NetResource netResource = new NetResource
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = networkName
            };
            //域名和用户名
            var userName = string.IsNullOrEmpty(credentials.Domain) ? credentials.UserName : string.Format(@"{0}\{1}", credentials.Domain, credentials.UserName);
            //链接网络共享
            var result = WNetAddConnection2(netResource, credentials.Password, userName, 0);
            if (result != 0)
            {
                GC.SuppressFinalize(this);
                throw new Win32Exception(result);
            }
        }


        //资源回收
        ~NetworkConnection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose, suppressing finalization stops the finalizer from
            // cancelling the same connection a second time.
            GC.SuppressFinalize(this);
        }

        //断开网络共享
        protected virtual void Dispose(bool disposing)
        {
            // This runs on both the Dispose and finalizer paths, because the only thing held is
            // the connection named by _networkName. Flags are 0 and force is true.
            WNetCancelConnection2(_networkName, 0, true);
        }
    }
}
