/*
 * Wraps one UDP socket bound to a local address, with broadcast allowed. A background thread
 * started by start_recv hands each datagram to udp_recv_delegate, while creat_udp_pack sends a
 * packet at once and keeps resending it on a one-shot timer until its send count is reached or
 * remove_pack or close drops it. pack_list, guarded by its own lock, holds the packets still being
 * resent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VS802_Update.Cls
{
    /// <summary>
    /// UDP连接: 接收线程, 定时重发的发送队列
    /// </summary>
    public class Udp_Connect
    {
        public delegate void Udp_Recv_Delegate(string remote_ip, byte[] buff, int len);
        public delegate void Udp_Send_Delegate(int send_times);

        public Udp_Recv_Delegate udp_recv_delegate;

        /// <summary>
        /// 待重发的数据包
        /// </summary>
        class UDP_PACK
        {
            public string ip;
            public int port;
            public byte[] buff;
            public int len;
            public int send_times;          //总发送次数
            public int send_count;          //已发送次数
            public int interval;
            public Udp_Send_Delegate callback;
            public string name;
            public Timer timer;
        }

        Socket socket;
        bool closed = false;
        List<UDP_PACK> pack_list = new List<UDP_PACK>();

        /// <summary>
        /// 绑定本机IP和端口, 允许广播
        /// </summary>
        public Udp_Connect(string local_ip, int port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(IPAddress.Parse(local_ip), port));
        }

        /// <summary>
        /// 开启接收线程
        /// </summary>
        public void start_recv()
        {
            Thread recv_thread = new Thread(recv_run);
            recv_thread.IsBackground = true;
            recv_thread.Start();
        }

        private void recv_run()
        {
            // 65536 bytes holds the largest possible UDP datagram; each one is copied into an
            // array of its exact length because this buffer is reused.
            byte[] recv_buff = new byte[65536];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int len;
                try
                {
                    len = socket.ReceiveFrom(recv_buff, ref remote);
                }
                catch (Exception)
                {
                    // ReceiveFrom throws once close has shut the socket, which ends this thread.
                    return;                                         //连接已关闭
                }
                byte[] buff = new byte[len];
                Array.Copy(recv_buff, 0, buff, 0, len);
                if (udp_recv_delegate != null)
                {
                    // Runs on the receive thread, so no further datagram is read until the handler
                    // returns.
                    udp_recv_delegate(((IPEndPoint)remote).Address.ToString(), buff, len);
                }
            }
        }

        /// <summary>
        /// 关闭连接, 清空发送队列
        /// </summary>
        public void close()
        {
            lock (pack_list)
            {
                // Set under the lock, so a creat_udp_pack running alongside close either finishes
                // first or sends nothing.
                closed = true;
                foreach (UDP_PACK pack in pack_list)
                {
                    pack.timer.Dispose();
                }
                pack_list.Clear();
            }
            socket.Close();
        }

        /// <summary>
        /// 立即发送, 之后每隔interval毫秒回调callback(已发送次数)并重发, 直到发送send_times次或remove_pack
        /// </summary>
        public void creat_udp_pack(string ip, int port, byte[] buff, int len, int send_times, int type, int interval, Udp_Send_Delegate callback, string name)
        {
            UDP_PACK pack = new UDP_PACK();
            pack.ip = ip;
            pack.port = port;
            pack.buff = buff;
            pack.len = len;
            pack.send_times = send_times;
            pack.interval = interval;
            pack.callback = callback;
            pack.name = name;
            lock (pack_list)
            {
                if (closed)
                {
                    return;
                }
                pack_list.Add(pack);
                send(pack);
                // One-shot timer: it fires once after interval and is rearmed by pack_timeout
                // after each resend.
                pack.timer = new Timer(pack_timeout, pack, interval, Timeout.Infinite);
            }
        }

        /// <summary>
        /// 移除发送队列中的数据包
        /// </summary>
        public void remove_pack(string ip, string name)
        {
            lock (pack_list)
            {
                // FindAll returns a new list, so removing from pack_list inside the loop is
                // allowed; every packet with the same IP and name is dropped.
                foreach (UDP_PACK pack in pack_list.FindAll(p => p.ip == ip && p.name == name))
                {
                    pack.timer.Dispose();
                    pack_list.Remove(pack);
                }
            }
        }

        private void pack_timeout(object state)
        {
            UDP_PACK pack = (UDP_PACK)state;
            lock (pack_list)
            {
                // The packet may have been removed while its timer was already firing; then
                // nothing more happens.
                if (!pack_list.Contains(pack))
                {
                    return;
                }
            }
            // The callback runs outside the lock, so the second check below catches a removal made
            // meanwhile. Example with send_times 3: the callback gets 1, 2 and 3, and the packet
            // is dropped after the third call.
            if (pack.callback != null)
            {
                pack.callback(pack.send_count);
            }
            lock (pack_list)
            {
                if (!pack_list.Contains(pack))
                {
                    return;
                }
                if (pack.send_count >= pack.send_times)            //发送次数已满, 丢弃
                {
                    pack.timer.Dispose();
                    pack_list.Remove(pack);
                    return;
                }
                send(pack);
                pack.timer.Change(pack.interval, Timeout.Infinite);
            }
        }

        private void send(UDP_PACK pack)
        {
            socket.SendTo(pack.buff, 0, pack.len, SocketFlags.None, new IPEndPoint(IPAddress.Parse(pack.ip), pack.port));
            // Counted after each send, so the first send made by creat_udp_pack already counts as
            // 1.
            pack.send_count++;
        }
    }
}
