/*
 * Runs a TCP listener that wraps each accepted socket in a FluentModbus RTU-over-TCP client and
 * stores it in a concurrent dictionary keyed by the remote endpoint string. Bind starts two
 * background tasks tied to the constructor's token. The accept loop adds clients or replaces
 * existing ones. The check loop removes and disposes disconnected clients every five seconds.
 * Suspend and Resume set the ModbusStatus of every client held at that moment, and Close shuts the
 * listener and then disposes the held clients.
 */
using System.Net;
using System.Net.Sockets;
using Autofac.Core;
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace ValmeTor.Internals;

internal partial class ModbusRtuTcpServerTransceiver : DataTransceiver
{
    internal class InternalServer : IDisposable
    {
        private readonly CancellationToken token;
        private System.Collections.Concurrent.ConcurrentDictionary<string, ModbusRtuOverTcpClient> clients;
        private Socket socket;

        public InternalServer(CancellationToken token)
        {
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.clients = new System.Collections.Concurrent.ConcurrentDictionary<string, ModbusRtuOverTcpClient>();
            this.token = token;
        }

        public Socket Socket => socket;
        public System.Collections.Concurrent.ConcurrentDictionary<string, ModbusRtuOverTcpClient> Clients => clients;

        public void Dispose() => socket.Dispose();

        internal void Bind(IPEndPoint iPEndPoint)
        {
            socket.Bind(iPEndPoint);
            // Allows up to 247 pending connections in the listen backlog.
            socket.Listen(247);
            // Both loops run until the token is cancelled. Their tasks are discarded, so the
            // caller never observes their exceptions.
            _ = Task.Run(Accept, token);
            _ = Task.Run(CheckLoop, token);
        }
        internal void Close()
        {
            this.socket.Close();
            foreach (var c in clients.Values)
                c.Dispose();
        }

        /// <summary>
        /// A true io sets each client to ReadOnly and a false one sets it to Idle. Resume later
        /// restores Normal.
        /// </summary>
        internal Task Suspend(bool io, CancellationToken cancellationToken)
        {
            foreach (var c in clients.Values)
                c.TcpClient.ModbusStatus = io ? ModbusStatus.ReadOnly : ModbusStatus.Idle;
            return Task.CompletedTask;
        }
        internal void Resume()
        {
            foreach (var c in clients.Values)
                c.TcpClient.ModbusStatus = ModbusStatus.Normal;
        }



        private async Task Accept()
        {
            while (!token.IsCancellationRequested)
                try
                {
                    Socket socket = await this.socket.AcceptAsync(token);
                    var k = socket.RemoteEndPoint?.ToString();
                    if (k != null)
                    {
                        string key = k.ToString();
                        ModbusRtuOverTcpClient mbClient = new ModbusRtuOverTcpClient();
                        var customTcpClient = new CustomTcpClient();
                        customTcpClient.Client = socket;
                        mbClient.Initialize(customTcpClient, ModbusEndianness.LittleEndian);
                        // A new connection whose endpoint string matches an existing key replaces
                        // that entry, and the replaced client is disposed inside the update
                        // delegate.
                        clients.AddOrUpdate(key, mbClient, (k, v) =>
                        {
                            v.Dispose();
                            return mbClient;
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation or a closed listening socket ends the accept loop for good.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // Cancellation or a closed listening socket ends the accept loop for good.
                    break;
                }
                catch
                {
                    // Other failures affect only a single accept; keep listening.
                }
        }
        private async Task CheckLoop()
        {
            while (!token.IsCancellationRequested)
                try
                {
                    // A null entry counts as disconnected and is removed as well. The query is
                    // lazy, so Any and the foreach each evaluate it afresh.
                    var lostTcpIp = clients.Where(i => !(i.Value?.IsConnected ?? false));
                    if (lostTcpIp.Any())
                    {
                        foreach (var i in lostTcpIp)
                        {
                            if (clients.TryRemove(i.Key, out var client))
                                MethodExtensions.TryDo(() => client.Dispose());
                        }
                        // The finally block still runs after continue, so a cleanup pass is also
                        // followed by the five-second wait.
                        continue;
                    }
                }
                catch { }
                finally
                {
                    // The delay ignores the token, so after cancellation the loop can take up to
                    // five seconds to exit.
                    await Task.Delay(5000);
                }
        }
    }
}
