/*
 * Runs a UDP echo server. Main creates a SocketServer on the port given as the first argument, or
 * on a default port, then connects an EchoHandler to it and starts it. The server stops when Enter
 * is pressed. Each datagram is printed with its sender and time stamp, then sent back as ASCII
 * text to the sender's address and port.
 */
using System;
using System.Net;
using System.Text;
using ALTATRA.NET.UdpServer;

namespace ALTATRA.NET.UdpServer.Example
{
    /// <summary>
    /// 打印收到的数据并原样发回发送者的处理类
    /// </summary>
    class EchoHandler : IDataHandler
    {
        public SocketServer Server;

        public void ReceivedDataHandler(BufferData buffer)
        {
            IPEndPoint sender = (IPEndPoint)buffer.RemoteEndPoint;
            string text = Encoding.ASCII.GetString(buffer.Data);
            Console.WriteLine("{0} {1:HH:mm:ss.fff} {2}", sender, buffer.TimeFlag, text);
            Server.SendToClient(sender.Address.ToString(), sender.Port, text);
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 3130;
            EchoHandler handler = new EchoHandler();
            SocketServer server = new SocketServer(port);
            // The handler replies through this reference, so it must be set before Start lets data
            // arrive.
            handler.Server = server;
            server.IRceivedDataHandler = handler;
            server.Start();
            Console.WriteLine("服务器已在端口 {0} 启动,按回车键停止", port);
            Console.ReadLine();
            server.Stop();
        }
    }
}
