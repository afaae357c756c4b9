/*
 * Accepts loopback TCP connections that each carry one newline-terminated JSON request, and hands
 * the requests to the game side through the Pending queue. Each connection's handler waits on its
 * work item's Done event. It then writes back either the Response stored there or a timeout error.
 * Concurrent connections, queued items and line length are all capped. Dispose answers every item
 * still queued, releasing the handlers that wait on them.
 */
namespace GtaDrone.Transport;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class RpcWork {
    public Dictionary<string, object> Request;
    public object Response;
    /// <summary>
    /// 0 while unclaimed, and -1 marks the item as abandoned. The timeout path sets -1 only if the
    /// value is still 0, while Dispose sets it unconditionally.
    /// </summary>
    public int Claimed;
    public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
    public DateTime Deadline = DateTime.UtcNow.AddSeconds(2.0);
}

public sealed class GameRpcServer : IDisposable {
    private readonly TcpListener listener;
    public readonly ConcurrentQueue<RpcWork> Pending = new ConcurrentQueue<RpcWork>();
    /// <summary>
    /// At most 16 connections are handled at once. Accept closes any connection beyond that without
    /// reading it.
    /// </summary>
    private readonly SemaphoreSlim slots = new SemaphoreSlim(16);
    private volatile bool stopping;

    public GameRpcServer(int port) {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(16);
        new Thread(Accept) { IsBackground = true, Name = "GtaDrone.Rpc" }.Start();
    }

    private void Accept() {
        while (!stopping) {
            try {
                TcpClient client = listener.AcceptTcpClient();
                if (!slots.Wait(0)) {
                    client.Close();
                    continue;
                }
                // The slot taken by Wait(0) is released in Handle's finally block.
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            } catch (SocketException) {
                // Accept errors are retried after 100 ms. Once Dispose stops the listener, the
                // loop ends through the stopping flag or ObjectDisposedException.
                if (!stopping) {
                    Thread.Sleep(100);
                }
            } catch (ObjectDisposedException) {
                break;
            }
        }
    }

    private void Handle(TcpClient client) {
        try {
            using (client) {
                client.ReceiveTimeout = client.SendTimeout = 2500;
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { AutoFlush = true }) {
                    StringBuilder line = new StringBuilder();
                    int value;
                    // Reads one character at a time until a newline. The loop also stops at end of
                    // stream or once the line passes 65536 characters, and the check below rejects
                    // both of those cases.
                    while ((value = reader.Read()) >= 0 && value != '\n' && line.Length <= 65536) {
                        line.Append((char)value);
                    }
                    if (value != '\n' || line.Length > 65536) {
                        throw new InvalidDataException("RPC line exceeds limit");
                    }
                    RpcWork work = new RpcWork {
                        Request = serializer.Deserialize<Dictionary<string, object>>(line.ToString())
                    };
                    // Requests are refused once 64 items are waiting or shutdown has begun.
                    if (Pending.Count >= 64 || stopping) {
                        throw new InvalidOperationException("Game queue unavailable");
                    }
                    Pending.Enqueue(work);
                    // The 2200 ms wait outlasts the item's 2 s Deadline. On timeout, the
                    // compare-exchange marks the item abandoned only if nothing has claimed it
                    // yet.
                    if (!work.Done.Wait(2200)) {
                        Interlocked.CompareExchange(ref work.Claimed, -1, 0);
                        writer.WriteLine(serializer.Serialize(new { ok = false, error = "Game thread did not process RPC in time" }));
                    } else {
                        writer.WriteLine(serializer.Serialize(work.Response));
                    }
                }
            }
        } catch (Exception error) when (error is IOException || error is InvalidDataException || error is SocketException || error is ArgumentException || error is InvalidOperationException) {
            // One malformed request must not stop the game-thread bridge.
        } finally {
            client.Close();
            slots.Release();
        }
    }

    public void Dispose() {
        stopping = true;
        listener.Stop();
        RpcWork work;
        // Each drained item gets an error response and has its event set, so any handler still
        // waiting on it replies at once.
        while (Pending.TryDequeue(out work)) {
            Interlocked.Exchange(ref work.Claimed, -1);
            work.Response = new { ok = false, error = "Game script stopped" };
            work.Done.Set();
        }
    }
}
