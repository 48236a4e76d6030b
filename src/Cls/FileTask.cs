/*
 * Sends one file to a device on its own thread: a file-start request carrying length, FID and
 * name, then the data in 1024-byte blocks, each awaited in turn, then a file-end request. Replies
 * arrive through send_msg into a queue that send_ask drains, with data replies matched by offset.
 * The bytes come from the shared Fs_agency cache, and the finish callback reports OK, timeout or
 * refusal.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace VS802_Update.Cls
{
    /// <summary>
    /// 文件升级任务: 文件开始, 逐块发送数据, 文件结束
    /// </summary>
    public class FileTask
    {
        public delegate void FileTask_Finish_Delegate(FILE_TASK_DESC task_desc, Protocol.FILE_FLAG result);
        public delegate void FileTask_Progress_Delegate(FILE_TASK_DESC task_desc, int progress);

        /// <summary>
        /// 文件升级任务描述符
        /// </summary>
        public class FILE_TASK_DESC
        {
            public byte[] cid;
            public byte[] fid;                  //2字节文件ID
            public string file_name;            //设备端文件名
            public string local_file_name;      //本地文件路径
        }

        public class FILE_TASK_MSG
        {
            public FILE_TASK_MSG_VAL msg;
            public byte[] argc;
            public string dest_ip;
        }

        public enum FILE_TASK_MSG_VAL
        {
            MSG_PROTOCOL_ASK,
            MSG_PROTOCOL_REPLY,
            MSG_FILE_START_ASK,
            MSG_FILE_START_REPLY,
            MSG_FILE_DATA_ASK,
            MSG_FILE_DATA_REPLY,
            MSG_FILE_END_ASK,
            MSG_FILE_END_REPLY,
        }

        /// <summary>
        /// Must fit the two-byte length field that Creat_FileDataAsk_Pack writes.
        /// </summary>
        const int BLOCK_SIZE = 1024;        //数据块大小
        const int SEND_TIMES = 3;           //请求发送次数
        const int SEND_INTERVAL = 500;      //重发间隔(毫秒)

        public FILE_TASK_DESC task_desc;
        Udp_Connect udp_connect;
        string dest_ip;
        int dest_port;
        FileTask_Finish_Delegate finish_callback;
        FileTask_Progress_Delegate progress_callback;
        BlockingCollection<FILE_TASK_MSG> msg_queue = new BlockingCollection<FILE_TASK_MSG>();

        public FileTask(FILE_TASK_DESC desc, Udp_Connect udp_connect, string dest_ip, int dest_port, FileTask_Finish_Delegate finish, FileTask_Progress_Delegate progress)
        {
            task_desc = desc;
            this.udp_connect = udp_connect;
            this.dest_ip = dest_ip;
            this.dest_port = dest_port;
            finish_callback = finish;
            progress_callback = progress;
        }

        /// <summary>
        /// 开启文件升级线程
        /// </summary>
        public void start()
        {
            Thread task_thread = new Thread(task_run);
            task_thread.IsBackground = true;
            task_thread.Start();
        }

        /// <summary>
        /// 发送到消息队列
        /// </summary>
        /// <param name="msg"></param>
        public void send_msg(FILE_TASK_MSG msg)
        {
            msg_queue.Add(msg);
        }

        private void task_run()
        {
            Protocol.FILE_FLAG result = send_file();
            if (finish_callback != null)
            {
                finish_callback(task_desc, result);
            }
        }

        private Protocol.FILE_FLAG send_file()
        {
            byte[] data = Fs_agency.Fs_agencySingle.get_file_buff(task_desc.local_file_name);
            Protocol.SEND_BUFF buff = Protocol.Creat_FileAsk_Pack(task_desc.cid, Protocol.FILE_TRANSFER_COMMON.CMD_FILE_STAR_ASK, task_desc.fid, data.Length, task_desc.file_name);
            byte[] reply = send_ask(buff, "FileStart", FILE_TASK_MSG_VAL.MSG_FILE_START_REPLY, -1);
            if (reply == null)
            {
                return Protocol.FILE_FLAG.FILE_FLAG_TIMEOUT;
            }
            // Byte 12 of a file-start or file-end reply is its result; zero means the device
            // refused.
            if (reply[12] == 0)
            {
                return Protocol.FILE_FLAG.FILE_FLAG_REFUSED;
            }
            // Example: a 2500-byte file goes as blocks at offsets 0, 1024 and 2048, the last one
            // 452 bytes long; an empty file sends no blocks and goes straight to file end.
            for (int offset = 0; offset < data.Length; offset += BLOCK_SIZE)
            {
                int len = Math.Min(BLOCK_SIZE, data.Length - offset);
                buff = Protocol.Creat_FileDataAsk_Pack(task_desc.cid, task_desc.fid, offset, data, len);
                // A block is repeated only by the resends inside send_ask; once those pass without
                // a reply the whole file ends as a timeout.
                if (send_ask(buff, "FileData", FILE_TASK_MSG_VAL.MSG_FILE_DATA_REPLY, offset) == null)
                {
                    return Protocol.FILE_FLAG.FILE_FLAG_TIMEOUT;
                }
                if (progress_callback != null)
                {
                    // Counts the bytes sent so far, so the last block above gives (2048 + 452) *
                    // 100 / 2500 = 100; the long cast keeps the product from overflowing int on
                    // large files.
                    progress_callback(task_desc, (int)((offset + (long)len) * 100 / data.Length));
                }
            }
            buff = Protocol.Creat_FileAsk_Pack(task_desc.cid, Protocol.FILE_TRANSFER_COMMON.CMD_FILE_END_ASK, task_desc.fid, data.Length, task_desc.file_name);
            reply = send_ask(buff, "FileEnd", FILE_TASK_MSG_VAL.MSG_FILE_END_REPLY, -1);
            if (reply == null)
            {
                return Protocol.FILE_FLAG.FILE_FLAG_TIMEOUT;
            }
            return reply[12] == 0 ? Protocol.FILE_FLAG.FILE_FLAG_REFUSED : Protocol.FILE_FLAG.FILE_FLAG_OK;
        }

        /// <summary>
        /// 发送请求并等待应答(数据应答需偏移一致), 重发完仍无应答返回null
        /// </summary>
        private byte[] send_ask(Protocol.SEND_BUFF buff, string name, FILE_TASK_MSG_VAL reply_msg, int offset)
        {
            // Each request is resent up to three times 500 ms apart under its name, which
            // remove_pack later uses to cancel it.
            udp_connect.creat_udp_pack(dest_ip, dest_port, buff.buff, (int)buff.len, SEND_TIMES, 1, SEND_INTERVAL, null, name);
            DateTime end_time = DateTime.Now.AddMilliseconds(SEND_TIMES * SEND_INTERVAL);
            byte[] reply = null;
            FILE_TASK_MSG msg;
            // Clamping to zero keeps TryTake from getting a negative timeout after the deadline.
            while (reply == null && msg_queue.TryTake(out msg, Math.Max(0, (int)(end_time - DateTime.Now).TotalMilliseconds)))
            {
                // Start and end pass offset -1 and accept any reply of the right kind; a data
                // reply must be at least 14 bytes long and carry the same offset at bytes 10 to
                // 13, so a late reply to an earlier block is dropped.
                if (msg.msg == reply_msg && (offset < 0 || (msg.argc.Length >= 14 && BitConverter.ToInt32(msg.argc, 10) == offset)))
                {
                    reply = msg.argc;
                }
            }
            udp_connect.remove_pack(dest_ip, name);
            return reply;
        }
    }
}
