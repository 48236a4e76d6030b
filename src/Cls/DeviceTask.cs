/*
 * Runs the update of one device on its own thread: a protocol query, an update-start request,
 * every file from the two folders sent one at a time through a FileTask, then an update-end
 * request, stopping at the first failure. Replies reach it from outside through send_msg, which
 * fills a queue that send_ask drains while waiting; file replies go to the current FileTask, found
 * through check_file or search_file_task_list2. The finish callback gets the outcome, and the
 * progress callback maps each file's percentage onto all files together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace VS802_Update.Cls
{
    /// <summary>
    /// 设备升级任务: 协议查询, 升级开始, 逐个发送升级文件, 升级结束
    /// </summary>
    public class DeviceTask
    {
        public delegate void DeviceTask_Finish_Delegate(DEVICE_TASK_DESC task_desc, Protocol.UPDATE_FLAG result);
        public delegate void DeviceTask_Progress_Delegate(DEVICE_TASK_DESC task_desc, int progress);

        /// <summary>
        /// 设备升级任务描述符
        /// </summary>
        public class DEVICE_TASK_DESC
        {
            public byte[] cid;
            public byte[] dest_addr;
            public string dest_ip;
            public ushort local_port;
            public ushort dest_port;
            public string version;
            public string dev_model;
            public string sec_code;
            public Protocol.FILE_CHECK_TYPE check_type;
            public string protocol;
        }

        public class DEVICE_TASK_MSG
        {
            public DEVICE_TASK_MSG_VAL msg;
            public byte[] argc;
            public string dest_ip;
        }

        public enum DEVICE_TASK_MSG_VAL
        {
            MSG_UPDATE_START_ASK,
            MSG_UPDATE_START_REPLY,
            MSG_UPDATE_END_ASK,
            MSG_UPDATE_END_REPLY,
            MSG_UPDATE_PROTOCOL_ASK,
            MSG_UPDATE_PROTOCOL_REPLY,
        }

        /// <summary>
        /// 升级文件目录
        /// </summary>
        public static string file_path1;
        /// <summary>
        /// Its files are sent after those of file_path1, so they get higher FIDs.
        /// </summary>
        public static string file_path2;

        /// <summary>
        /// With these values each request goes out three times 500 ms apart, and its reply is
        /// awaited for 1500 ms in all.
        /// </summary>
        const int SEND_TIMES = 3;           //请求发送次数
        const int SEND_INTERVAL = 500;      //重发间隔(毫秒)

        public DEVICE_TASK_DESC devic_desc;
        Udp_Connect udp_connect;
        DeviceTask_Finish_Delegate finish_callback;
        DeviceTask_Progress_Delegate progress_callback;
        /// <summary>
        /// Filled by send_msg from other threads and drained only inside send_ask; a message taken
        /// there that is not the awaited reply is dropped.
        /// </summary>
        BlockingCollection<DEVICE_TASK_MSG> msg_queue = new BlockingCollection<DEVICE_TASK_MSG>();

        /// <summary>
        /// Set while a file is being sent and reset to null after it ends, so check_file and
        /// search_file_task_list2 find nothing between files.
        /// </summary>
        FileTask file_task;                 //当前文件升级任务
        AutoResetEvent file_finish_event = new AutoResetEvent(false);
        Protocol.FILE_FLAG file_result;
        /// <summary>
        /// These three lengths feed the overall progress figure worked out in
        /// FileTask_Progress_CallBack.
        /// </summary>
        long total_len;                     //全部文件长度
        long finish_len;                    //已完成文件长度
        long file_len;                      //当前文件长度

        public DeviceTask(DEVICE_TASK_DESC desc, Udp_Connect udp_connect, DeviceTask_Finish_Delegate finish, DeviceTask_Progress_Delegate progress, bool start)
        {
            devic_desc = desc;
            this.udp_connect = udp_connect;
            finish_callback = finish;
            progress_callback = progress;
            // With start false no thread is made, so update never runs and the finish callback
            // never fires.
            if (start)
            {
                Thread task_thread = new Thread(task_run);
                task_thread.IsBackground = true;
                task_thread.Start();
            }
        }

        /// <summary>
        /// 发送到消息队列
        /// </summary>
        /// <param name="msg"></param>
        public void send_msg(DEVICE_TASK_MSG msg)
        {
            msg_queue.Add(msg);
        }

        /// <summary>
        /// 文件是否正在传输
        /// </summary>
        /// <param name="file_name"></param>
        /// <returns></returns>
        public bool check_file(string file_name)
        {
            // Copied to a local so a reset of file_task to null by the task thread between the
            // check and the use has no effect.
            FileTask task = file_task;
            return task != null && task.task_desc.local_file_name == file_name;
        }

        /// <summary>
        /// 根据FID查询文件升级任务
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public FileTask search_file_task_list2(byte[] fid)
        {
            FileTask task = file_task;
            // Only the first two FID bytes are compared; update builds each FID as two bytes from
            // the file index plus one.
            if (task != null && task.task_desc.fid[0] == fid[0] && task.task_desc.fid[1] == fid[1])
            {
                return task;
            }
            return null;
        }

        /// <summary>
        /// 目录下的全部文件, 目录不存在则为空
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static List<string> get_all_files(string folder)
        {
            List<string> files = new List<string>();
            // A null, empty or missing folder gives an empty list; ordinal sorting keeps the file
            // order, and so the FIDs, the same on every run.
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                files.AddRange(Directory.GetFiles(folder));
                files.Sort(StringComparer.Ordinal);
            }
            return files;
        }

        private void task_run()
        {
            Protocol.UPDATE_FLAG result = update();
            if (finish_callback != null)
            {
                finish_callback(devic_desc, result);
            }
        }

        /// <summary>
        /// Each step must succeed before the next starts; for the protocol query only the presence
        /// of a reply is checked, not its content.
        /// </summary>
        private Protocol.UPDATE_FLAG update()
        {
            if (send_ask(Protocol.Creat_ProtocolAsk_Pack(devic_desc.cid, devic_desc.protocol), "ProtocolAsk", DEVICE_TASK_MSG_VAL.MSG_UPDATE_PROTOCOL_REPLY) == null)
            {
                return Protocol.UPDATE_FLAG.UPDATE_FLAG_TIMEOUT;
            }
            Protocol.UPDATE_FLAG result = send_update_ask(Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_START_ASK, "UpdateStart", DEVICE_TASK_MSG_VAL.MSG_UPDATE_START_REPLY);
            if (result != Protocol.UPDATE_FLAG.UPDATE_FLAG_OK)
            {
                return result;
            }
            List<string> files = get_all_files(file_path1);
            files.AddRange(get_all_files(file_path2));
            // Reading every file here loads them all into the shared cache, so the lengths summed
            // into total_len match what each FileTask later sends.
            foreach (string file in files)
            {
                total_len += Fs_agency.Fs_agencySingle.get_file_buff(file).Length;
            }
            for (int i = 0; i < files.Count; i++)
            {
                FileTask.FILE_TASK_DESC file_desc = new FileTask.FILE_TASK_DESC();
                file_desc.cid = devic_desc.cid;                                     //设备应答按CID转到本任务
                // The first file gets FID 1, the second FID 2, and so on.
                file_desc.fid = BitConverter.GetBytes((ushort)(i + 1));
                file_desc.file_name = Path.GetFileName(files[i]);
                file_desc.local_file_name = files[i];
                file_len = Fs_agency.Fs_agencySingle.get_file_buff(files[i]).Length;
                file_task = new FileTask(file_desc, udp_connect, devic_desc.dest_ip, devic_desc.dest_port, FileTask_Finish_CallBack, FileTask_Progress_CallBack);
                file_task.start();
                // Blocks until FileTask_Finish_CallBack stores the result, so only one file is in
                // transfer at a time.
                file_finish_event.WaitOne();
                file_task = null;
                if (file_result != Protocol.FILE_FLAG.FILE_FLAG_OK)
                {
                    return Protocol.UPDATE_FLAG.UPDATE_FLAG_FILE_FAIL;
                }
                // Added only after a file has fully gone, so the progress base moves past it at
                // that point.
                finish_len += file_len;
            }
            // With no files in either folder the loop is skipped, and the update-end request
            // follows the start directly.
            return send_update_ask(Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_END_ASK, "UpdateEnd", DEVICE_TASK_MSG_VAL.MSG_UPDATE_END_REPLY);
        }

        /// <summary>
        /// 升级开始/结束请求, 应答第80字节为0表示拒绝
        /// </summary>
        private Protocol.UPDATE_FLAG send_update_ask(Protocol.UPDATE_MANAGE_COMMON cmd, string name, DEVICE_TASK_MSG_VAL reply_msg)
        {
            Protocol.SEND_BUFF buff = Protocol.Creat_UpdateManage_Pack(devic_desc.cid, cmd, devic_desc.dest_addr, devic_desc.dev_model, devic_desc.sec_code,
                (byte)devic_desc.check_type, "Version=" + devic_desc.version + "\n");
            byte[] reply = send_ask(buff, name, reply_msg);
            if (reply == null)
            {
                return Protocol.UPDATE_FLAG.UPDATE_FLAG_TIMEOUT;
            }
            // A reply of 80 bytes or fewer, or one whose byte 80 is zero, counts as refused.
            return reply.Length > 80 && reply[80] != 0 ? Protocol.UPDATE_FLAG.UPDATE_FLAG_OK : Protocol.UPDATE_FLAG.UPDATE_FLAG_REFUSED;
        }

        /// <summary>
        /// 发送请求并等待应答, 重发完仍无应答返回null
        /// </summary>
        private byte[] send_ask(Protocol.SEND_BUFF buff, string name, DEVICE_TASK_MSG_VAL reply_msg)
        {
            // Sends now and up to twice more 500 ms apart; the wait below covers the same 1500 ms.
            udp_connect.creat_udp_pack(devic_desc.dest_ip, devic_desc.dest_port, buff.buff, (int)buff.len, SEND_TIMES, 1, SEND_INTERVAL, null, name);
            DateTime end_time = DateTime.Now.AddMilliseconds(SEND_TIMES * SEND_INTERVAL);
            byte[] reply = null;
            DEVICE_TASK_MSG msg;
            // Math.Max holds the timeout at zero once the deadline has passed, since a negative
            // value other than -1 would make TryTake throw and -1 would wait without end.
            while (reply == null && msg_queue.TryTake(out msg, Math.Max(0, (int)(end_time - DateTime.Now).TotalMilliseconds)))
            {
                if (msg.msg == reply_msg)
                {
                    reply = msg.argc;
                }
            }
            // Stops any further resends whether or not a reply came.
            udp_connect.remove_pack(devic_desc.dest_ip, name);
            return reply;
        }

        private void FileTask_Finish_CallBack(FileTask.FILE_TASK_DESC task_desc, Protocol.FILE_FLAG result)
        {
            file_result = result;
            file_finish_event.Set();
        }

        private void FileTask_Progress_CallBack(FileTask.FILE_TASK_DESC task_desc, int progress)
        {
            if (progress_callback != null)
            {
                // Example: total_len 3000, a finished 1000-byte file and a 2000-byte file at 50%
                // give (1000 + 1000) * 100 / 3000 = 66.
                progress_callback(devic_desc, (int)((finish_len + file_len * progress / 100) * 100 / total_len));
            }
        }
    }
}
