/*
 * Builds the request packets the updater sends and trims received data to size. Each builder gets
 * a zeroed header of fixed length holding the 4-byte CID, function code and command code from
 * creat_head, writes its fields at the offsets in the layout above, then appends an ASCII text or
 * file-data body through creat_send_buff. Multi-byte numbers are written with BitConverter, so
 * their byte order is that of the running machine.
 */
using System;
using System.Text;

namespace VS802_Update.Cls
{
    /// <summary>
    /// 通信协议
    /// 包头: 0-3 CID, 4 功能码(VERSION1.0 加0x80), 5 指令码
    /// 查询: 64字节包头, 8-13 设备地址, 16-47 型号, 之后为SDP
    /// 升级管理: 81字节包头, 8-13 设备地址, 16-47 型号, 48-79 识别码, 80 类型/结果(0 失败), 之后为SDP
    /// 协议查询: 8字节包头, 之后为SDP
    /// 文件开始/结束: 32字节包头, 8-11 文件长度, 12 结果(0 失败), 24-25 FID, 之后为文件名
    /// 文件数据: 16字节包头, 8-9 FID, 10-13 偏移, 14-15 数据长度, 之后为数据
    /// </summary>
    public static class Protocol
    {
        public class SEND_BUFF
        {
            public byte[] buff;
            public uint len;
        }

        /// <summary>
        /// 功能码
        /// </summary>
        public enum FUNC_CODE
        {
            FUNC_UPDATE_MANAGE = 0x01,          //设备升级管理
            FUNC_PROTOCOL_DETECT = 0x02,        //协议查询
            FUNC_FILE_TRANSFER = 0x04,          //文件传输
        }

        /// <summary>
        /// 设备升级管理指令码, 应答为请求加1
        /// </summary>
        public enum UPDATE_MANAGE_COMMON
        {
            CMD_SEARCH_ASK = 0x01,
            CMD_SEARCH_REPLY = 0x02,
            CMD_UPDATE_DEVELOPER_ASK = 0x03,
            CMD_UPDATE_DEVELOPER_REPLY = 0x04,
            CMD_UPDATE_START_ASK = 0x05,
            CMD_UPDATE_START_REPLY = 0x06,
            CMD_UPDATE_END_ASK = 0x07,
            CMD_UPDATE_END_REPLY = 0x08,
        }

        /// <summary>
        /// 协议查询指令码
        /// </summary>
        public enum PROTOCOL_DETECT_COMMON
        {
            CMD_PROTOCOL_ASK = 0x01,
            CMD_PROTOCOL_REPLY = 0x02,
        }

        /// <summary>
        /// 文件传输指令码
        /// </summary>
        public enum FILE_TRANSFER_COMMON
        {
            CMD_FILE_STAR_ASK = 0x01,
            CMD_FILE_STAR_REPLY = 0x02,
            CMD_FILE_DATA_ASK = 0x03,
            CMD_FILE_DATA_REPLY = 0x04,
            CMD_FILE_END_ASK = 0x05,
            CMD_FILE_END_REPLY = 0x06,
        }

        /// <summary>
        /// 开发者模式控制
        /// </summary>
        public enum DEVELOPER_CONTROL
        {
            DEVELOPER_CLOSE = 0x00,
            DEVELOPER_OPEN = 0x01,
        }

        /// <summary>
        /// 设备升级结果
        /// </summary>
        public enum UPDATE_FLAG
        {
            UPDATE_FLAG_OK,
            UPDATE_FLAG_TIMEOUT,        //无应答
            UPDATE_FLAG_REFUSED,        //设备拒绝
            UPDATE_FLAG_FILE_FAIL,      //文件传输失败
        }

        /// <summary>
        /// 文件传输结果
        /// </summary>
        public enum FILE_FLAG
        {
            FILE_FLAG_OK,
            FILE_FLAG_TIMEOUT,          //无应答
            FILE_FLAG_REFUSED,          //设备拒绝
        }

        /// <summary>
        /// 文件校验类型
        /// </summary>
        public enum FILE_CHECK_TYPE
        {
            TYPE_NONE = 0x00,
        }

        /// <summary>
        /// 设备查询包
        /// </summary>
        /// <param name="version">1 为VERSION1.0</param>
        public static SEND_BUFF Creat_DeviceSearch_Pack(byte[] cid, byte[] addr, string model, string sdp, int version)
        {
            // Version 1 sets the top bit of the function code, so 0x01 | 0x80 gives 0x81; other
            // versions keep 0x01.
            byte[] head = creat_head(64, cid, (byte)((byte)FUNC_CODE.FUNC_UPDATE_MANAGE | (version == 1 ? 0x80 : 0)), (byte)UPDATE_MANAGE_COMMON.CMD_SEARCH_ASK);
            // addr must hold at least 6 bytes; six FF bytes address every device.
            Array.Copy(addr, 0, head, 8, 6);
            write_string(head, 16, 32, model);
            return creat_send_buff(head, Encoding.ASCII.GetBytes(sdp));
        }

        /// <summary>
        /// 开发者控制请求包
        /// </summary>
        public static SEND_BUFF Creat_UpdateDeveloperAsk_Pack(byte[] cid, byte[] dest_addr, string dev_model, DEVELOPER_CONTROL type, string sdp)
        {
            // Developer requests leave the 32-byte code field empty and carry the open or close
            // value in byte 80.
            return Creat_UpdateManage_Pack(cid, UPDATE_MANAGE_COMMON.CMD_UPDATE_DEVELOPER_ASK, dest_addr, dev_model, "", (byte)type, sdp);
        }

        /// <summary>
        /// 升级管理请求包(开发者控制, 升级开始, 升级结束)
        /// </summary>
        public static SEND_BUFF Creat_UpdateManage_Pack(byte[] cid, UPDATE_MANAGE_COMMON cmd, byte[] dest_addr, string dev_model, string sec_code, byte value, string sdp)
        {
            byte[] head = creat_head(81, cid, (byte)FUNC_CODE.FUNC_UPDATE_MANAGE, (byte)cmd);
            Array.Copy(dest_addr, 0, head, 8, 6);
            write_string(head, 16, 32, dev_model);
            write_string(head, 48, 32, sec_code);
            // Byte 80 carries the developer value, or the check type for update start and end.
            head[80] = value;
            return creat_send_buff(head, Encoding.ASCII.GetBytes(sdp));
        }

        /// <summary>
        /// 协议查询请求包
        /// </summary>
        public static SEND_BUFF Creat_ProtocolAsk_Pack(byte[] cid, string protocol)
        {
            byte[] head = creat_head(8, cid, (byte)FUNC_CODE.FUNC_PROTOCOL_DETECT, (byte)PROTOCOL_DETECT_COMMON.CMD_PROTOCOL_ASK);
            // The body is PROTOCOL= followed by the protocol and a newline; a null protocol leaves
            // just PROTOCOL= and the newline.
            return creat_send_buff(head, Encoding.ASCII.GetBytes("PROTOCOL=" + protocol + "\n"));
        }

        /// <summary>
        /// 文件开始/结束请求包
        /// </summary>
        public static SEND_BUFF Creat_FileAsk_Pack(byte[] cid, FILE_TRANSFER_COMMON cmd, byte[] fid, int file_len, string file_name)
        {
            byte[] head = creat_head(32, cid, (byte)FUNC_CODE.FUNC_FILE_TRANSFER, (byte)cmd);
            // Bytes 8 to 11 hold the whole file length and 24 to 25 the FID; byte 12, the result
            // field in replies, stays zero in a request.
            Array.Copy(BitConverter.GetBytes(file_len), 0, head, 8, 4);
            Array.Copy(fid, 0, head, 24, 2);
            return creat_send_buff(head, Encoding.ASCII.GetBytes(file_name));
        }

        /// <summary>
        /// 文件数据请求包
        /// </summary>
        public static SEND_BUFF Creat_FileDataAsk_Pack(byte[] cid, byte[] fid, int offset, byte[] data, int len)
        {
            byte[] head = creat_head(16, cid, (byte)FUNC_CODE.FUNC_FILE_TRANSFER, (byte)FILE_TRANSFER_COMMON.CMD_FILE_DATA_ASK);
            Array.Copy(fid, 0, head, 8, 2);
            Array.Copy(BitConverter.GetBytes(offset), 0, head, 10, 4);
            // The length is written as two bytes, so len must stay within 65535; FileTask sends at
            // most 1024.
            Array.Copy(BitConverter.GetBytes((ushort)len), 0, head, 14, 2);
            byte[] block = new byte[len];
            // Copies only this block, so data must hold at least offset + len bytes.
            Array.Copy(data, offset, block, 0, len);
            return creat_send_buff(head, block);
        }

        /// <summary>
        /// 接收数据整理为实际长度的数组, 长度不合法返回null
        /// </summary>
        public static byte[] RE_BUFF_Modify_V10(byte[] buff, int len)
        {
            // Example: a 2000-byte buffer with len 120 gives a 120-byte copy, while len 0, a
            // negative len or len 2001 gives null.
            if (buff == null || len <= 0 || len > buff.Length)
            {
                return null;
            }
            byte[] result = new byte[len];
            Array.Copy(buff, 0, result, 0, len);
            return result;
        }

        private static byte[] creat_head(int len, byte[] cid, byte func, byte cmd)
        {
            byte[] head = new byte[len];
            // cid must hold at least 4 bytes; every byte after 5 stays zero until the caller
            // writes it.
            Array.Copy(cid, 0, head, 0, 4);
            head[4] = func;
            head[5] = cmd;
            return head;
        }

        private static void write_string(byte[] buff, int offset, int max_len, string str)
        {
            // Null becomes an empty string, the ASCII encoder turns non-ASCII characters into '?',
            // and longer text is cut, so a 40-character model keeps its first 32.
            byte[] bytes = Encoding.ASCII.GetBytes(str ?? "");
            Array.Copy(bytes, 0, buff, offset, Math.Min(bytes.Length, max_len));
        }

        private static SEND_BUFF creat_send_buff(byte[] head, byte[] body)
        {
            SEND_BUFF send_buff = new SEND_BUFF();
            send_buff.buff = new byte[head.Length + body.Length];
            Array.Copy(head, 0, send_buff.buff, 0, head.Length);
            Array.Copy(body, 0, send_buff.buff, head.Length, body.Length);
            // len always equals the whole array, header plus body.
            send_buff.len = (uint)send_buff.buff.Length;
            return send_buff;
        }
    }
}
