/*
 * Holds one received UDP datagram: its payload bytes, the sender's endpoint and the time the
 * object was built, all set once in the constructor and exposed through getter-only properties.
 */
using System;
using System.Net;

namespace ALTATRA.NET.UdpServer
{
    public class BufferData
    {
        //包含数据的字节数组
        private byte[] data;

        public byte[] Data
        {
            get { return data; }
        }

        //说明发送请求的客户端的IP和端口号
        private EndPoint remoteEndPoint;

        public EndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }
        //标志是什么时间数据达到服务器
        private DateTime timeFlag;

        public DateTime TimeFlag
        {
            get { return timeFlag; }
        }

        //表示包装对象有效IP和PORT和data
        public BufferData(EndPoint ip, byte[] data)
        {
            remoteEndPoint = ip;
            // Local clock time, not UTC.
            timeFlag = DateTime.Now;
            this.data = data;
        }
    }
}
