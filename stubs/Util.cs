// Stand-in for the monitoring agent's framework utilities (com.branovik.agent.framework.util): only the members
// that WinEventLogModule calls. WNetConnection and RemoteServiceUtil stand in for Windows networking and service
// control on another machine, which are not here.
using System;
using System.Collections.Generic;
using System.Net;

namespace com.branovik.agent.framework.util
{
    public enum TriState
    {
        TrueState,
        FalseState,
        UnknownState
    }

    public static class Utility
    {
        public static string GetCurrentTimeString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static bool IsLocalHost(string host)
        {
            IPAddress address;
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "."
                || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address))
                || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Stands in for a Windows network connection to a share such as \\host\ADMIN$.
    public class WNetConnection
    {
        public bool Connected { get; private set; }

        public WNetConnection(string user, string password, string remoteName)
        {
        }

        public void Connect()
        {
            Connected = true;
        }

        public void Disconnect()
        {
            Connected = false;
        }
    }

    // Stands in for service control on another machine: each machine's services are kept in memory, stopped
    // until StartService; none is ever disabled, as no call disables one.
    public static class RemoteServiceUtil
    {
        private static readonly HashSet<string> s_running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string Key(string service, string machine)
        {
            return machine + "\\" + service;
        }

        public static bool IsRunning(string service, string machine)
        {
            return s_running.Contains(Key(service, machine));
        }

        public static bool IsDisabled(string service, string machine)
        {
            return false;
        }

        public static void EnableService(string service, string machine)
        {
        }

        public static void StartService(string service, string machine, bool wait, TimeSpan timeout)
        {
            s_running.Add(Key(service, machine));
        }
    }
}
