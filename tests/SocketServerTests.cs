/*
 * Tests SocketServer end to end over loopback UDP with real UdpClient and Socket objects. Each
 * test uses its own port range and stops its server in a finally block, so the next test can
 * create a new one. RecordingHandler captures every delivered buffer and the thread that delivered
 * it. The helpers add receive timeouts, poll for a condition and detect whether a port is held by
 * trying an exclusive bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ALTATRA.NET.UdpServer;
using Xunit;

namespace ALTATRA.NET.UdpServer.Tests
{
    //记录收到的数据和处理线程
    class RecordingHandler : IDataHandler
    {
        /// <summary>
        /// Both lists are appended together under the lock on Received, so index i in each
        /// describes the same call.
        /// </summary>
        public readonly List<BufferData> Received = new List<BufferData>();
        public readonly List<Thread> Threads = new List<Thread>();

        /// <summary>
        /// The server may call this from its own threads, concurrently, hence the lock.
        /// </summary>
        public void ReceivedDataHandler(BufferData buffer)
        {
            lock (Received)
            {
                Received.Add(buffer);
                Threads.Add(Thread.CurrentThread);
            }
        }

        public int Count
        {
            // Uses the same lock so the test thread can poll safely while handler threads append.
            get { lock (Received) return Received.Count; }
        }
    }

    //所有创建SocketServer的测试都在这个类中,xunit逐个运行,因为互斥体是进程范围的
    public class SocketServerTests
    {
        static UdpClient Client(int port, string address = "0.0.0.0")
        {
            UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
            // A missing datagram then fails the test with a SocketException instead of hanging it.
            client.Client.ReceiveTimeout = 3000;
            return client;
        }

        static string ReceiveText(UdpClient client)
        {
            IPEndPoint from = null;
            return Encoding.ASCII.GetString(client.Receive(ref from));
        }

        //Mono默认给UDP套接字设置ReuseAddress,独占绑定才会在端口被占用时失败
        static void BindExclusive(int port)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.ExclusiveAddressUse = true;
                // The socket is disposed right away, so this only throws when something else
                // already holds the port.
                socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        static void WaitFor(Func<bool> done)
        {
            // Tries at most 100 times with 30 ms pauses, about three seconds, and returns quietly
            // on timeout so the assertions that follow report the failure.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(30);
        }

        [Fact]
        public void StartBindsThePort()
        {
            SocketServer server = new SocketServer(39130);
            try
            {
                server.ThreadDataHandlerNum = 2;
                server.Start();
                Assert.True(server.ServerStart);
                Assert.Throws<SocketException>(() => BindExclusive(39130));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ReceivedDatagramsReachTheHandlerIntactFromTheirSenders()
        {
            RecordingHandler handler = new RecordingHandler();
            SocketServer server = new SocketServer(39140);
            // The clients bind ports 39141 to 39144, so a payload's prefix equals its sender's
            // port.
            UdpClient[] clients = Enumerable.Range(0, 4).Select(i => Client(39141 + i)).ToArray();
            try
            {
                server.ThreadDataHandlerNum = 2;
                server.IRceivedDataHandler = handler;
                server.Start();
                DateTime before = DateTime.Now;
                for (int n = 0; n < 100; n++)
                    for (int c = 0; c < clients.Length; c++)
                    {
                        // Each payload has the form "port:n", for example "39142:7", which makes
                        // it unique and names its sender.
                        byte[] data = Encoding.ASCII.GetBytes((39141 + c) + ":" + n);
                        clients[c].Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 39140));
                    }
                WaitFor(() => handler.Count >= 400);
                // Gives late or duplicate deliveries time to show up before the checks.
                Thread.Sleep(200);
                DateTime after = DateTime.Now;

                // UDP may drop datagrams, so the test does not require all 400. Instead it checks
                // every received buffer for duplicates, for the sender port and for a TimeFlag
                // between before and after.
                Assert.NotEmpty(handler.Received);
                HashSet<string> seen = new HashSet<string>();
                foreach (BufferData buffer in handler.Received)
                {
                    string text = Encoding.ASCII.GetString(buffer.Data);
                    Assert.True(seen.Add(text), "重复收到 " + text);
                    Assert.Equal(text.Split(':')[0], ((IPEndPoint)buffer.RemoteEndPoint).Port.ToString());
                    Assert.InRange(buffer.TimeFlag, before, after);
                }
                // Proves the handler ran on other threads, not the caller's.
                Assert.DoesNotContain(Thread.CurrentThread, handler.Threads);
            }
            finally
            {
                server.Stop();
                foreach (UdpClient client in clients)
                    client.Close();
            }
        }

        [Fact]
        public void SendToClientReachesClientPortOrTheGivenPort()
        {
            SocketServer server = new SocketServer(39150);
            UdpClient client = Client(39151);
            UdpClient other = Client(39152);
            try
            {
                server.ClientPort = 39151;
                //小于1的端口被忽略
                server.ClientPort = 0;
                server.Start();
                // ClientPort is still 39151, so both overloads without a port deliver to client.
                server.SendToClient(IPAddress.Loopback, "one");
                Assert.Equal("one", ReceiveText(client));
                server.SendToClient("127.0.0.1", "two");
                Assert.Equal("two", ReceiveText(client));
                // An explicit port takes precedence over ClientPort.
                server.SendToClient("127.0.0.1", 39152, "three");
                Assert.Equal("three", ReceiveText(other));
            }
            finally
            {
                server.Stop();
                client.Close();
                other.Close();
            }
        }

        [Fact]
        public void BroadcastAndMulticastReachClientPortOrTheGivenPort()
        {
            SocketServer server = new SocketServer(39160);
            UdpClient client = Client(39161);
            UdpClient other = Client(39162);
            //命名空间中的主机地址是127.0.0.1/8,子网广播地址是127.255.255.255
            UdpClient subnet = Client(39163, "127.255.255.255");
            try
            {
                server.ClientPort = 39161;
                server.Start();
                // Without a port, Broadcast uses ClientPort.
                server.Broadcast("b1");
                Assert.Equal("b1", ReceiveText(client));
                // With an explicit port, the socket bound to the subnet broadcast address receives
                // it.
                server.Broadcast("b2", 39163);
                Assert.Equal("b2", ReceiveText(subnet));
                // Multicast follows the same port rule as Broadcast.
                server.Multicast("m1");
                Assert.Equal("m1", ReceiveText(client));
                server.Multicast("m2", 39162);
                Assert.Equal("m2", ReceiveText(other));
            }
            finally
            {
                server.Stop();
                client.Close();
                other.Close();
                subnet.Close();
            }
        }

        [Fact]
        public void SecondInstanceIsRefused()
        {
            SocketServer server = new SocketServer(39170);
            try
            {
                server.Start();
                // Even a different port is refused while the first server runs, with this exact
                // message.
                Exception e = Assert.Throws<Exception>(() => new SocketServer(39171));
                Assert.Equal("服务器已经启动,请不要重复启动!", e.Message);
            }
            finally
            {
                server.Stop();
                //被拒绝的构造函数的互斥体句柄要等终结器关闭
                GC.Collect();
                // Waiting here keeps the next test from meeting the unreleased handle.
                GC.WaitForPendingFinalizers();
            }
        }

        [Fact]
        public void StopEndsThreadsClosesSocketAndAllowsANewServer()
        {
            RecordingHandler handler = new RecordingHandler();
            SocketServer server = new SocketServer(39180);
            server.IRceivedDataHandler = handler;
            server.Start();
            UdpClient client = Client(39181);
            // One datagram gets a handler thread recorded, so its end can be checked after Stop.
            client.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 39180));
            client.Close();
            WaitFor(() => handler.Count > 0);
            server.Stop();

            Assert.False(server.ServerStart);
            // Stop must end the thread that ran the handler within three seconds.
            Assert.True(handler.Threads[0].Join(3000));
            // Succeeds only if Stop closed the server socket.
            BindExclusive(39180);

            // Reusing the same port shows that Stop released everything that blocks a new
            // instance.
            SocketServer again = new SocketServer(39180);
            try
            {
                again.Start();
                Assert.True(again.ServerStart);
            }
            finally
            {
                again.Stop();
            }
        }
    }
}
