/*
 * Runs a UDP endpoint that queues incoming datagrams for worker threads and sends ASCII text to
 * single hosts or broadcast addresses. The constructor claims a fixed-name mutex, so building a
 * second instance while it exists throws. Start binds to one local IPv4 address, computes the
 * subnet broadcast address, starts the handler threads and posts the first asynchronous receive.
 * Each receive callback copies the datagram into a BufferData, enqueues it under a lock and posts
 * the next receive. Handler threads dequeue under the same lock and pass each item to the
 * IDataHandler until Stop clears the running flag.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Collections.Generic;


namespace ALTATRA.NET.UdpServer
{
    /// <summary>
    /// 处理接收到的数据包装类BufferData的接口
    /// </summary>
    public interface IDataHandler
    {
        /// <summary>
        /// Called on a handler thread, outside the queue lock, once per dequeued datagram; with
        /// several handler threads it can run concurrently for different datagrams.
        /// </summary>
        void ReceivedDataHandler(BufferData buffer);
    }
    /// <summary>
    /// UDP的服务器
    /// </summary>
    public class SocketServer
    {
        //标志服务器是否已经开始
        private bool serverStart = false;
        /// <summary>
        /// True from a successful Bind in Start until Stop; the receive loop and the send methods
        /// check it first.
        /// </summary>
        public bool ServerStart
        {
            get { return serverStart; }
        }
        //使用的套接字对象
        private Socket server = null;
        //定义服务器的端口和客户端端口
        private int serverPort = 3130;
        /// <summary>
        /// Destination port for sends that give no port: SendToClient(ip, data), Broadcast(data)
        /// and Multicast(data).
        /// </summary>
        private int clientPort = 3131;
        public int ClientPort
        {
            set
            {
                // Values below 1 are ignored and the previous port is kept; a value above 65535 is
                // stored, and IPEndPoint then throws inside AsyncBeginSend, whose catch discards
                // it, so nothing is sent.
                if (value < 1)
                    return;
                clientPort = value;
            }
        }
        //接收数据的缓冲区
        private byte[] tempReceiveData = null;
        //远程对象，服务器向其发送数据的客户端
        private EndPoint tempRemotePoint = null;

        //定义服务器的IP，broadcastIp和localip
        private IPAddress localIp;
        /// <summary>
        /// Kept as text because Broadcast goes through the string overloads of SendToClient, which
        /// parse it again; it stays null until Start runs.
        /// </summary>
        private string broadcastIp;

        //接收到的数据的队列
        private Queue<BufferData> receivedBuffer;
        //指定数据处理线程的数量
        private int threadDataHandlerNum = 1;
        /// <summary>
        /// Zero starts no handler threads, so queued datagrams are never dispatched; a negative
        /// value makes the array allocation in Start throw after the socket is bound.
        /// </summary>
        public int ThreadDataHandlerNum
        {
            set { threadDataHandlerNum = value; }
        }
        //指定数据处理的接口接口用于实现个性化处理
        private IDataHandler iRceivedDataHandler = null;
        /// <summary>
        /// Read by the handler threads on every pass, so it can be set after Start; while it is
        /// null, dequeued datagrams are dropped.
        /// </summary>
        public IDataHandler IRceivedDataHandler
        {
            set { iRceivedDataHandler = value; }
        }
        //数据处理线程
        private Thread[] threadDataHandler;
        //互斥体，进程间同步。确保服务器不会被重复打开
        private Mutex m_ServerMutex;

        /// <summary>
        /// The mutex name does not depend on port, so servers on different ports still conflict;
        /// when the mutex already exists, createdNew is false and the constructor throws before any
        /// field is set.
        /// </summary>
        public SocketServer(int port)
        {
            bool createdNew;
            //检查服务器是否已经打开
            m_ServerMutex = new Mutex(false, "Data_SERVER", out createdNew);
            if (!createdNew)
            {
                throw new Exception("服务器已经启动,请不要重复启动!");
            }

            serverPort = port;
            // BeginReceiveFrom needs an endpoint of the socket's address family; EndReceiveFrom
            // then fills in each sender.
            tempRemotePoint = new IPEndPoint(IPAddress.Any, 0);
            receivedBuffer = new Queue<BufferData>();
        }

        //开始监听服务器端口
        public void Start()
        {
            if (serverStart)
                return ;
            server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Sized for the largest UDP datagram, so any single datagram fits; the bytes are
            // copied out per message because this array is reused.
            tempReceiveData = new byte[65536];
            //创建一个IPEndPoint实例
            IPAddress[] ip = Dns.GetHostAddresses(Dns.GetHostName());
            // The first address of any family is the fallback when the host has no IPv4 address;
            // an empty address list makes this index throw.
            IPAddress address = ip[0];
            foreach (IPAddress item in ip)
            {
                if (item.AddressFamily == AddressFamily.InterNetwork)
                {
                    address = item;
                    break;
                }
            }
            IPEndPoint ipep = new IPEndPoint(address, serverPort);

            localIp = address;
            //计算广播地址:本机地址所在网卡的子网掩码,找不到网卡时按255.255.255.0
            byte[] mask = { 255, 255, 255, 0 };
            // The loop does not break, so the last unicast entry matching localIp decides the
            // mask.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation item in ni.GetIPProperties().UnicastAddresses)
                    if (item.Address.Equals(localIp))
                        mask = item.IPv4Mask.GetAddressBytes();
            byte[] temp = localIp.GetAddressBytes();
            for (int i = 0; i < temp.Length; i++)
                temp[i] |= (byte)~mask[i];
            broadcastIp = new IPAddress(temp).ToString();

            // When Bind fails, serverStart stays false and no thread starts, so Start can be
            // called again.
            try
            {
                server.Bind(ipep);
            }
            catch
            {
                //端口被占用时关闭创建的套接字
                server.Close();
                throw;
            }
            // Set before the threads start, because HandlerReceivedData exits at once when it
            // reads false.
            serverStart = true;

            //初始化并启动线程
            threadDataHandler = new Thread[threadDataHandlerNum];
            // The count is read here, so changing ThreadDataHandlerNum after Start has no effect
            // until the next Start; Stop loops over the threads started here.
            for (int i = 0; i < threadDataHandlerNum; i++)
            {
                // These are foreground threads, so they keep the process alive until Stop ends
                // them.
                threadDataHandler[i] = new Thread(new ThreadStart(HandlerReceivedData));
                threadDataHandler[i].Start();
            }

            //异步接收数据
            AsyncBeginReceive();
        }

        //关闭服务器
        public void Stop()
        {
            // An exception in any step is discarded and the steps after it are skipped.
            try
            {
                //停止线程
                for (int i = 0; threadDataHandler != null && i < threadDataHandler.Length; i++)
                {
                    if (threadDataHandler[i].IsAlive)
                        threadDataHandler[i].Abort();
                }
                //关闭服务器
                if (server != null)
                    server.Close();
                serverStart = false;
                server = null;
                if (m_ServerMutex != null)
                {
                    // Start does not reopen the mutex, so after a restart this instance no longer
                    // holds it.
                    m_ServerMutex.Close();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 发送数据给IP指定的客户端
        /// </summary>
        /// <param name="ip">需要发送的客户端IP地址</param>
        /// <param name="data">需要发送的数据</param>
        public void SendToClient(IPAddress ip, string data)
        {
            if (serverStart)
            {
                // Enabling broadcast on every send lets the same path target a broadcast address,
                // such as the one Broadcast passes in.
                server.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.Broadcast, true);
                AsyncBeginSend(ip, data);
            }
        }
        /// <summary>
        /// IPAddress.Parse runs before the running check, so a malformed or null string throws even
        /// while stopped.
        /// </summary>
        public void SendToClient(string ip, string data)
        {
            SendToClient(IPAddress.Parse(ip), data);
        }


        /// <summary>
        /// 发送数据给IP和port指定的客户端
        /// </summary>
        /// <param name="ip">需要发送的客户端IP地址</param>
        /// <param name="port">需要发送的客户端端口</param>
        /// <param name="data">需要发送的数据</param>
        public void SendToClient(string ip, int port, string data)
        {
            // Here parsing happens inside AsyncBeginSend, whose catch discards a bad address, so
            // nothing is sent and nothing is thrown.
            if (serverStart)
            {
                server.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.Broadcast, true);
                AsyncBeginSend(ip, port, data);
            }
        }

        /// <summary>
        ///广播数据给客户端
        /// </summary>
        /// <param name="data">需要发送的数据</param>
        public void Broadcast(string data)
        {
            SendToClient(broadcastIp, data);
        }

        /// <summary>
        /// 广播数据
        /// </summary>
        /// <param name="data">需要发送的数据</param>
        /// <param name="port">指定发送的端口</param>
        public void Broadcast(string data, int port)
        {
            SendToClient(broadcastIp, port, data);
        }

        /// <summary>
        /// 多播数据给客户端
        /// </summary>
        /// <param name="data">需要发送的数据</param>
        public void Multicast(string data)
        {
            if (serverStart)
            {

                server.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.Broadcast, true);
                AsyncBeginSend(IPAddress.Broadcast, data);
            }
        }

        /// <summary>
        /// 多播数据
        /// </summary>
        /// <param name="data">需要发送的数据</param>
        /// <param name="port">指定发送的端口</param>
        public void Multicast(string data, int port)
        {
            if (serverStart)
            {

                server.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.Broadcast, true);
                AsyncBeginSend(IPAddress.Broadcast.ToString(), port, data);
            }
        }

        /// <summary>
        /// 异步接收数据
        /// </summary>
        private void AsyncBeginReceive()
        {
            // Only one receive is outstanding at a time, since the next is posted from the
            // callback. A SocketException retries at once; any other exception, such as
            // ObjectDisposedException after Stop closes the socket, ends the receive loop.
            try
            {
                if (serverStart)
                {
                    server.BeginReceiveFrom(tempReceiveData, 0,
                        tempReceiveData.Length, SocketFlags.None, ref tempRemotePoint,
                        new AsyncCallback(AsyncReceiveCallback), this);
                }
            }
            catch (SocketException)
            {
                //暂时的套接字错误,重新开始接收
                AsyncBeginReceive();
            }
            catch
            {

            }
        }
        /// <summary>
        /// 异步接收完成的回调
        /// </summary>
        /// <param name="iar"></param>
        private void AsyncReceiveCallback(IAsyncResult iar)
        {
            try
            {
                iar.AsyncWaitHandle.Close();
                if (serverStart)
                {
                    //获取实际接收到的数据长度
                    int receiveSize = server.EndReceiveFrom(iar, ref tempRemotePoint);
                    // Copying exactly receiveSize bytes gives each BufferData its own array; a
                    // zero-length datagram still yields an empty array that is queued.
                    byte[] data = new byte[receiveSize];
                    Array.Copy(tempReceiveData, data, receiveSize);
                    BufferData buffer = new BufferData(tempRemotePoint, data);

                    //添加到接收数据队列
                    lock (receivedBuffer)
                    {
                        receivedBuffer.Enqueue(buffer);
                    }
                }
            }
            catch
            {

            }
            // The next receive starts only after this datagram is copied and queued, since all
            // receives share tempReceiveData and tempRemotePoint; it also starts after a failed
            // EndReceiveFrom, so the server keeps receiving.
            AsyncBeginReceive();
        }


        /// <summary>
        /// 异步发送数据给客户端
        /// </summary>
        /// <param name="ip">目的IP地址</param>
        /// <param name="data">数据</param>
        private void AsyncBeginSend(IPAddress ip, string data)
        {
            try
            {
                // Encoding.ASCII turns each character above 127 into '?'.
                byte[] temp = Encoding.ASCII.GetBytes(data);
                EndPoint ipep = new IPEndPoint(ip, clientPort);
                // Completion goes to AsyncSendCallback; any exception from building the endpoint
                // or starting the send is discarded here.
                server.BeginSendTo(temp, 0, temp.Length, SocketFlags.None,
                    ipep, new AsyncCallback(AsyncSendCallback), this);
            }
            catch
            {


            }
        }

        private void AsyncBeginSend(string ip, int port, string data)
        {
            try
            {
                byte[] temp = Encoding.ASCII.GetBytes(data);
                EndPoint ipep = new IPEndPoint(IPAddress.Parse(ip), port);
                server.BeginSendTo(temp, 0, temp.Length, SocketFlags.None,
                    ipep, new AsyncCallback(AsyncSendCallback), this);
            }
            catch
            {


            }
        }


        /// <summary>
        /// 异步发送数据完成的回调
        /// </summary>
        /// <param name="iar"></param>
        private void AsyncSendCallback(IAsyncResult iar)
        {
            try
            {
                server.EndSendTo(iar);
                iar.AsyncWaitHandle.Close();
            }
            catch
            {


            }
        }

        /// <summary>
        /// 数据处理线程方法
        /// </summary>
        private void HandlerReceivedData()
        {
            // Runs until serverStart turns false; an empty queue is checked again at once, with no
            // wait between passes.
            while (serverStart)
            {
                // buffer stays null when the queue was empty; an exception from the handler is not
                // caught and ends this thread.
                BufferData buffer = null;
                lock (receivedBuffer)
                {
                    if (receivedBuffer.Count > 0)
                    {
                        // Each datagram goes to exactly one thread, so with several threads,
                        // datagrams may be handled out of arrival order.
                        buffer = receivedBuffer.Dequeue();
                    }
                }
                //在锁外处理,处理时不阻塞接收和其他处理线程
                if (buffer != null && iRceivedDataHandler != null)
                    iRceivedDataHandler.ReceivedDataHandler(buffer);
            }
        }
    }
}
