// Stand-in for the devices that UpdateManage finds and updates: not a real device. One device per IP on
// 127.0.0.x; it answers search, developer, protocol, update start/end and file start/data/end asks from
// what it receives and its own settings, and writes the files it receives into its folder.
// Start: StandInDevice ip port addr(12 hex digits) version(0|1) model sec_code account password folder
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VS802_Update.Cls;

namespace StandIn
{
    /// <summary>
    /// 模拟设备
    /// </summary>
    public class StandInDevice
    {
        public string ip;
        public int port;
        public byte[] addr;
        public int version;                 //查询协议版本 0 或 1
        public string model;
        public string sec_code;
        public string account;
        public string password;
        public string folder;               //接收文件目录
        public string brocast_ip = "127.255.255.255";
        public string software_version = "1.0";
        public string hardware_version = "1.0";
        public string mcu_version = "1.0";
        public string android_version = "10";

        Socket own_socket;                  //本机IP, 用于应答
        Socket brocast_socket;
        Dictionary<int, byte[]> file_list = new Dictionary<int, byte[]>();     //FID -> 接收中的文件

        public static void Main(string[] args)
        {
            StandInDevice device = new StandInDevice();
            device.ip = args[0];
            device.port = int.Parse(args[1]);
            device.addr = Convert.FromHexString(args[2]);
            device.version = int.Parse(args[3]);
            device.model = args[4];
            device.sec_code = args[5];
            device.account = args[6];
            device.password = args[7];
            device.folder = args[8];
            device.start();
            Console.WriteLine("stand-in device " + device.ip + ":" + device.port + " version " + device.version + ", files to " + device.folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void start()
        {
            Directory.CreateDirectory(folder);
            own_socket = bind(ip, false);
            brocast_socket = bind(brocast_ip, true);
        }

        public void stop()
        {
            own_socket.Close();
            brocast_socket.Close();
        }

        private Socket bind(string bind_ip, bool reuse)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuse);
            socket.Bind(new IPEndPoint(IPAddress.Parse(bind_ip), port));
            Thread thread = new Thread(() => recv_run(socket));
            thread.IsBackground = true;
            thread.Start();
            return socket;
        }

        private void recv_run(Socket socket)
        {
            byte[] buff = new byte[65536];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    byte[] reply = deal(buff, socket.ReceiveFrom(buff, ref remote));
                    if (reply != null)
                    {
                        own_socket.SendTo(reply, remote);
                    }
                }
                catch (Exception)
                {
                    return;                     //已关闭
                }
            }
        }

        /// <summary>
        /// 处理请求, 返回应答(应答指令码为请求加1), 不应答返回null
        /// </summary>
        private byte[] deal(byte[] buff, int len)
        {
            if (len < 6)
            {
                return null;
            }
            lock (file_list)
            {
                switch (buff[4] & 0x7F)
                {
                    case (int)Protocol.FUNC_CODE.FUNC_UPDATE_MANAGE:
                        return deal_update_manage(buff, len);
                    case (int)Protocol.FUNC_CODE.FUNC_PROTOCOL_DETECT:
                        return reply(buff, 8, "PROTOCOL=" + version + "\n");
                    case (int)Protocol.FUNC_CODE.FUNC_FILE_TRANSFER:
                        return deal_file(buff, len);
                }
            }
            return null;
        }

        private byte[] deal_update_manage(byte[] buff, int len)
        {
            switch ((Protocol.UPDATE_MANAGE_COMMON)buff[5])
            {
                case Protocol.UPDATE_MANAGE_COMMON.CMD_SEARCH_ASK:
                    if (len < 64 || (buff[4] >> 7) != version || !is_match(buff, 16, sdp_value(Encoding.ASCII.GetString(buff, 64, len - 64), version == 1 ? "IDENTIFYCODE" : "SecCode")))
                    {
                        return null;
                    }
                    if (!Array.TrueForAll(buff[8..14], b => b == 0xFF) && Convert.ToHexString(buff, 8, 6) != Convert.ToHexString(addr))
                    {
                        return null;
                    }
                    string mac = BitConverter.ToString(addr).Replace('-', ':');
                    byte[] search_reply = reply(buff, 64, version == 1
                        ? "HARDWAREVER=" + hardware_version + "\nSOFTWAREVER=" + software_version + "\nMCUVER=" + mcu_version + "\nMACADDR=" + mac + "\nPROTOCOL=" + version + "\nANDROIDVER=" + android_version + "\n"
                        : "Hardware=" + hardware_version + "\nSoftware=" + software_version + "\nMCU=" + mcu_version + "\nMAC=" + mac + "\n");
                    Array.Copy(addr, 0, search_reply, 8, 6);
                    return search_reply;
                case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_DEVELOPER_ASK:
                    if (len <= 80)
                    {
                        return null;
                    }
                    string developer_sdp = Encoding.ASCII.GetString(buff, 81, len - 81);
                    bool granted = sdp_value(developer_sdp, "Account") == account && sdp_value(developer_sdp, "Password") == password;
                    return result_reply(buff, 81, 80, granted);
                case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_START_ASK:
                case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_END_ASK:
                    return result_reply(buff, 81, 80, true);
            }
            return null;
        }

        private byte[] deal_file(byte[] buff, int len)
        {
            switch ((Protocol.FILE_TRANSFER_COMMON)buff[5])
            {
                case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_STAR_ASK:
                    file_list[BitConverter.ToUInt16(buff, 24)] = new byte[BitConverter.ToInt32(buff, 8)];
                    return result_reply(buff, 32, 12, true);
                case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_DATA_ASK:
                    byte[] data;
                    if (!file_list.TryGetValue(BitConverter.ToUInt16(buff, 8), out data))
                    {
                        return null;
                    }
                    Array.Copy(buff, 16, data, BitConverter.ToInt32(buff, 10), BitConverter.ToUInt16(buff, 14));
                    return reply(buff, 16, "");
                case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_END_ASK:
                    if (!file_list.Remove(BitConverter.ToUInt16(buff, 24), out data))
                    {
                        return null;
                    }
                    string name = Path.GetFileName(Encoding.ASCII.GetString(buff, 32, len - 32));
                    File.WriteAllBytes(Path.Combine(folder, name), data);
                    return result_reply(buff, 32, 12, true);
            }
            return null;
        }

        /// <summary>
        /// 型号和识别码为本机或ALL/ALLOF
        /// </summary>
        private bool is_match(byte[] buff, int model_offset, string code)
        {
            string ask_model = Encoding.ASCII.GetString(buff, model_offset, 32).TrimEnd('\0');
            return (ask_model == model || ask_model.StartsWith("ALL")) && (code == sec_code || code.StartsWith("ALL"));
        }

        private static string sdp_value(string sdp, string key)
        {
            foreach (string line in sdp.Split('\n'))
            {
                if (line.StartsWith(key + "="))
                {
                    return line.Substring(key.Length + 1).TrimEnd('\0');
                }
            }
            return "";
        }

        /// <summary>
        /// 应答: 请求的包头, 指令码加1, 之后为SDP
        /// </summary>
        private static byte[] reply(byte[] ask, int head_len, string sdp)
        {
            byte[] body = Encoding.ASCII.GetBytes(sdp);
            byte[] buff = new byte[head_len + body.Length];
            Array.Copy(ask, 0, buff, 0, head_len);
            buff[5]++;
            Array.Copy(body, 0, buff, head_len, body.Length);
            return buff;
        }

        private static byte[] result_reply(byte[] ask, int head_len, int result_offset, bool result)
        {
            byte[] buff = reply(ask, head_len, "");
            buff[result_offset] = (byte)(result ? 1 : 0);
            return buff;
        }
    }
}
