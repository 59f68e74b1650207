/*
 * Socket helpers: a quick liveness probe, keep-alive configuration, and checks of the OS table of
 * active TCP and UDP listeners for a given port. All members are static and keep no state between
 * calls.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CoreLib.Utils;

public static class SocketExtensions
{
    /// <summary>
    /// Waits up to 1000 microseconds for readability. A socket that is readable yet has no bytes
    /// available is taken to be closed by the peer, and any SocketException also counts as
    /// disconnected.
    /// </summary>
    public static bool IsConnected(this Socket socket)
    {
        try
        {
            return !(socket.Poll(1000, SelectMode.SelectRead) && socket.Available == 0);
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Configures the keep-alive settings on the specified <paramref name="socket"/>
    /// </summary>
    /// <param name="socket">The <see cref="Socket"/> whose keep-alive settings will be configured</param>
    /// <param name="keepAlive">True to enable keep-alive on the socket</param>
    /// <param name="keepAliveTime">The number of seconds the connection is idle before keep-alive packets are sent</param>
    /// <param name="keepAliveInterval">The number of seconds between TCP keep-alive retransmissions</param>
    /// <param name="keepAliveRetryCount">The number of unanswered TCP keep-alive retransmissions before the connection is deemed to be dead</param>
    public static void SetKeepAlive(this Socket socket, bool keepAlive = true, uint keepAliveTime = 7200, uint keepAliveInterval = 75, uint keepAliveRetryCount = 9)
    {
        // Disabling only clears SO_KEEPALIVE and skips validating the other arguments.
        if (!keepAlive)
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, false);
            return;
        }

        // Because the parameters are uint, these checks reject only zero.
        if (keepAliveTime <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keepAliveTime));
        }

        if (keepAliveInterval <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keepAliveInterval));
        }

        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
        // The idle time is passed to the TCP-level option as seconds, after converting from uint
        // to int.
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, (int)keepAliveTime);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.BlockSource, (int)keepAliveInterval);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.DontRoute, (int)keepAliveRetryCount);
    }

    /// <summary>
    /// Matches on port number alone, across every local address. Only listening sockets are
    /// checked, not established connections.
    /// </summary>
    public static bool TCPPortInUse(int port)
    {
        bool portInUse = false;
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        var endPoints = properties.GetActiveTcpListeners();
        foreach (var endPoint in endPoints)
        {
            if (endPoint.Port == port)
            {
                portInUse = true;
                break;
            }
        }

        return portInUse;
    }

    /// <summary>
    /// Same check as TCPPortInUse against the active UDP listeners.
    /// </summary>
    public static bool UDPPortInUse(int port)
    {
        bool portInUse = false;
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        var endPoints = properties.GetActiveUdpListeners();
        foreach (var endPoint in endPoints)
        {
            if (endPoint.Port == port)
            {
                portInUse = true;
                break;
            }
        }

        return portInUse;
    }
}
