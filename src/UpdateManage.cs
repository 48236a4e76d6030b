/*
 * Drives firmware and file updates for networked devices over UDP, covering device discovery, a
 * one-shot developer-mode request and a bounded pool of concurrent per-device update tasks. Every
 * incoming datagram is queued by Udp_Recv_Deal and handled on one background thread, which reads a
 * category byte and a command byte from the header and routes the packet by its 4-byte cid, and
 * for file transfers by a 2-byte fid. Search walks sear_addr_list one address at a time, moving on
 * from the completion callback of the send queue and collecting replies on thread-pool workers
 * into device_search_list. Updates fill device_task_list up to UPDATE_DEVICE_MAX tasks from
 * device_info_list and refill it from each task's finish callback until no device is left
 * unfinished. The flags search_flag, update_flag and developer_flag each allow only one operation
 * of their kind at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using VS802_Update.Cls;
using System.Text.RegularExpressions;
using System.Threading;

namespace VS802_Update
{
    /// <summary>
    /// 升级管理
    /// </summary>
    public class UpdateManage
    {
        /// <summary>
        /// Callback shapes handed in by callers: search progress as a percentage, the collected
        /// search list at the end, overall update progress, the final update tally, and the outcome
        /// of a developer-control request.
        /// </summary>
        public delegate void Device_Search_Progress_Delegate(int progress);
        public delegate void Device_Search_Finish_Delegate(List<DEVICE_BASE_INFO> dev_info_list);
        public delegate void Update_Finish_Delegate(List<DEVICE_INFO> dev_info_list, int success_count, int fail_count);
        public delegate void Update_Progress_Delegate(int progress);
        public delegate void Device_Developer_Delegate(string dest_ip, byte[] dest_addr, Protocol.DEVELOPER_CONTROL type, bool result);
        public delegate void delegate_deal_search(SearchReplyInfo o);

        /// <summary>
        /// 广播IP
        /// </summary>
        public static string BROCAST_IP = "255.255.255.255";

        /// <summary>
        /// Callbacks for the current search and update run. Each start call overwrites them, and
        /// they are invoked from background threads, not from the thread that started the run.
        /// </summary>
        public Device_Search_Finish_Delegate        device_search_deal;
        public Device_Search_Progress_Delegate      device_search_progress;
        public Update_Finish_Delegate               update_finish_deal;
        public Update_Progress_Delegate             update_progress_deal;


        ////////////当前PC IP
        public string local_ip;
        /// <summary>
        /// Sends every outgoing packet and delivers every received datagram to Udp_Recv_Deal.
        /// set_local_ip replaces it with a new instance.
        /// </summary>
        public Udp_Connect udp_connect;

        //////////////////////////////柔性搜索/////////////////////////////
        public List<DEVICE_ADDR> sear_addr_list;
        /// <summary>
        /// Index into sear_addr_list of the address being searched. It moves forward by one each
        /// time the tracked search send reports sendtime 3.
        /// </summary>
        public int current_search_addr;
        public string search_sec_code;
        public string search_dev_modle;
        /// <summary>
        /// Random 4-byte id stamped into every search packet of the current run. deal_search
        /// accepts only replies whose first 4 bytes equal it, so replies from an earlier run are
        /// dropped.
        /// </summary>
        public byte[] search_cid;

        /// <summary>
        /// 升级
        /// </summary>
        int UPDATE_DEVICE_MAX = 10;           //一次性最多10台设备升级
        /// <summary>
        /// A failed device goes back to idle only while try_count &lt; UPDATE_TRY_MAX. With the
        /// value 1, the first failure already ends that device's run.
        /// </summary>
        int UPDATE_TRY_MAX = 1;               //每台升级尝试1次
        /// <summary>
        /// The devices of the current update run. The list reference passed to update_device is
        /// stored and changed in place, so the caller's objects show stat, progress and result as
        /// the run goes on.
        /// </summary>
        List<DEVICE_INFO> device_info_list = new List<DEVICE_INFO>();//待升级列表
        /// <summary>
        /// The device updates currently in flight. Its size is capped by UPDATE_DEVICE_MAX and its
        /// entries are found again by cid when packets or callbacks arrive.
        /// </summary>
        public List<DeviceTask> device_task_list = new List<DeviceTask>();  //升级任务列表
        /// <summary>
        /// device_finish_lock serialises starting and finishing tasks. device_progress_lock
        /// serialises progress updates on their own, so progress reports do not wait on task
        /// turnover.
        /// </summary>
        object device_finish_lock = new object();
        object device_progress_lock = new object();
        /// <summary>
        /// Set by update_device and cleared once no device is left unfinished. A second
        /// update_device call returns false while it is set.
        /// </summary>
        public bool update_flag = false;

        /// <summary>
        /// True while a search is walking the address list. search_stop clears it, and the next
        /// tracked send callback then reports the list gathered so far.
        /// </summary>
        public bool search_flag = false;
        public List<DEVICE_BASE_INFO> device_search_list = new List<DEVICE_BASE_INFO>();

        /// <summary>
        /// Standalone file-transfer tasks keyed by cid. Packets whose cid matches no device task
        /// fall back to this list, and file_task_lock guards its removals.
        /// </summary>
        private List<FILE_TASK_INFO> file_task_list = new List<FILE_TASK_INFO>();    //普通文件升级任务列表
        object file_task_lock = new object();

        /////----------开发者控制--------/////
        byte[] developer_cid;
        /// <summary>
        /// State of the single pending developer request, kept in fields so that both the reply
        /// handler and the timeout callback can report against the same target.
        /// </summary>
        byte[] developer_dest_addr;
        Protocol.DEVELOPER_CONTROL developer_type;
        //开发者模式控制类
        bool developer_flag = false;
        string developer_model = "";
        string developer_dest_ip = "";
        Device_Developer_Delegate developer_callback;
        /// <summary>
        /// Guards device_search_list, which several thread-pool workers running deal_search can
        /// append to at once.
        /// </summary>
        readonly object lock_device_search_list = new object();
        public Thread DealRevMesInfo;


        /////----------广播搜索处理线程列表-------/////
        Mutex mutex_RevInfoQueue = new Mutex();
        /// <summary>
        /// Received datagrams waiting for DealMesInfo. Both the adding and the removing side take
        /// mutex_RevInfoQueue.
        /// </summary>
        public List<MesInfo> RevInfoQueue = new List<MesInfo>();
        /// <summary>
        /// Wakes DealMesInfo when Udp_Recv_Deal adds to an empty queue. Because it is auto-reset,
        /// each Set releases a single wait.
        /// </summary>
        public AutoResetEvent autoreset = new AutoResetEvent(false);

        /// <summary>
        /// Diagnostic summary of list sizes. sear_addr_list is null until the first search, so it
        /// is reported as 0 in that case.
        /// </summary>
        public override string ToString()
        {
            string info = string.Empty;
            info += string.Format("device_info_list.Count={0} ", device_info_list.Count);
            info += string.Format("device_task_list.Count={0} ", device_task_list.Count);
            info += string.Format("sear_addr_list.Count={0} ", sear_addr_list != null ? sear_addr_list.Count : 0);
            info += string.Format("device_search_list.Count={0} ", device_search_list.Count);
            info += string.Format("file_task_list.Count={0} ", file_task_list.Count);
            return info;
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="local_ip"></param>
        public UpdateManage(string local_ip)
        {
            // The queue-draining thread is started before the UDP receiver exists. It only blocks
            // on autoreset until Udp_Recv_Deal queues something, so no packet can reach it early.
            // As a background thread it does not keep the process alive.
            DealRevMesInfo = new Thread(DealMesInfo);
            DealRevMesInfo.Priority = ThreadPriority.AboveNormal;
            DealRevMesInfo.IsBackground = true;
            DealRevMesInfo.Start();//广播搜索处理线程开启
            this.local_ip = local_ip;                                                      //本机IP
            // All traffic, both sent and received, uses COMMON_PORT on the given local address.
            udp_connect = new Udp_Connect(local_ip, UpdateManage.COMMON_PORT);           //UDP初始化
            //UDP数据回调函数
            udp_connect.udp_recv_delegate = new Udp_Connect.Udp_Recv_Delegate(Udp_Recv_Deal);
            //UDP接收处理线程开启
            udp_connect.start_recv();
        }

        /// <summary>
        /// 设置本机IP并重启UDP
        /// </summary>
        /// <param name="ip"></param>
        public void set_local_ip(string ip)
        {
            // The current connection is closed before being replaced. The new one gets the same
            // Udp_Recv_Deal callback, so received packets keep flowing into the same queue and the
            // same processing thread.
            if (udp_connect != null)
            {
                udp_connect.close();
            }
            local_ip = ip;                                                   //更改本机IP
            udp_connect = new Udp_Connect(local_ip, UpdateManage.COMMON_PORT);   //UDP初始化
            //UDP数据回调函数
            udp_connect.udp_recv_delegate = new Udp_Connect.Udp_Recv_Delegate(Udp_Recv_Deal);
            //UDP接收处理线程开启
            udp_connect.start_recv();
        }

        /// <summary>
        /// Single UDP port used for binding, for broadcasts and for each task's destination port.
        /// </summary>
        public static int COMMON_PORT = 16802;

        /// <summary>
        /// 查找设备
        /// </summary>
        /// <param name="sec_code"></param>
        /// <param name="dev_modle"></param>
        /// <param name="list"></param>
        /// <param name="func"></param>
        public bool search_device(string sec_code, string dev_modle, List<DEVICE_ADDR> list, Device_Search_Progress_Delegate func, Device_Search_Finish_Delegate func1)
        {
            // A second search while one is running is rejected with false rather than restarting.
            // The list passed in must hold at least one address, because index 0 is read right
            // away.
            if (!search_flag)
            {
                search_flag = true;
                lock (lock_device_search_list)
                {
                    // Results from the previous run are cleared under the list lock, because
                    // thread-pool workers from that run may still be appending.
                    device_search_list.Clear();                 //查询队列设备列表清零
                }
                current_search_addr = 0;                    //初始化
                sear_addr_list = list;
                // These fields must be set before the first send, because
                // Send_Device_Search_Ask_V10 reads search_sec_code and search_dev_modle to build
                // both packets, and deal_search copies them into each result.
                search_dev_modle = dev_modle;
                search_sec_code = sec_code;
                string sdp;

                string search_model = dev_modle;
                if (sear_addr_list[current_search_addr].search_version == 1)
                {
                    string temp = sec_code == "ALL" ? "ALLOF" : sec_code;
                    sdp = "IDENTIFYCODE=" + temp + "\n";
                    search_model = dev_modle == "ALL" ? "ALLOF" : dev_modle;
                }
                else
                {
                    sdp = "SecCode=" + sec_code + "\n";
                }
                device_search_progress = func;
                device_search_deal = func1;
                //SDP为识别码的字符化
                search_cid = Get_Cid();     //随机cid

                sear_addr_list_printf(sear_addr_list);
                // Only the first address is sent here. Every later address is sent from
                // Device_Search_Ask_Delegate once the previous address's tracked send completes,
                // so the addresses are searched strictly in order.
                Send_Device_Search_Ask_V10(search_cid, sear_addr_list[current_search_addr],
                    search_model, sdp);

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// 停止搜索
        /// </summary>
        public void search_stop()
        {
            if (search_flag)
            {
                search_flag = false;
            }
        }

        /// <summary>
        /// 查询设备列表打印
        /// </summary>
        /// <param name="list"></param>
        public static void sear_addr_list_printf(List<DEVICE_ADDR> list)
        {
            // Console trace of the first six bytes of each search address. Each addr must hold at
            // least six bytes.
            Console.WriteLine("Search Addr List:");
            for (int i = 0; i < list.Count; i++)
            {
                Console.WriteLine("addr:" + list[i].addr[0] + " " + list[i].addr[1] + " " + list[i].addr[2] + " " + list[i].addr[3] + " " + list[i].addr[4] + " " + list[i].addr[5]);
            }
        }

        /// <summary>
        /// 设备查询回调函数
        /// </summary>
        /// <param name="sendtime"></param>
        private void Device_Search_Ask_Delegate(int sendtime)
        {
            // The tracked search packet is queued with 3 as an argument, and only sendtime 3 moves
            // the search on. Values 1, 2 and any other value return without any effect.
            switch (sendtime)
            {
                case 1:
                case 2:
                    return;
                case 3:
                    break;
                default:
                    return;
            }
            // When search_stop has cleared the flag, the else branch still hands the partial list
            // to the finish callback, so a stopped search is reported once and sends nothing more.
            if (search_flag)
            {
                current_search_addr++;              //按照查询顺序查询
                if (device_search_progress != null)
                {
                    // Progress is the share of addresses already done, in integer percent. For
                    // example, with 4 addresses, finishing the first gives 1*100/4 = 25 and
                    // finishing the last gives 100.
                    device_search_progress((current_search_addr * 100) / sear_addr_list.Count);
                }
                if (current_search_addr < sear_addr_list.Count)            //扫描的地址未完全查询
                {
                    string sdp;
                    string search_model = search_dev_modle;
                    if (sear_addr_list[current_search_addr].search_version == 1)
                    {
                        string temp = search_sec_code == "ALL" ? "ALLOF" : search_sec_code;
                        sdp = "IDENTIFYCODE=" + temp + "\n";
                        search_model = search_dev_modle == "ALL" ? "ALLOF" : search_dev_modle;
                    }
                    else
                    {
                        sdp = "SecCode=" + search_sec_code + "\n";
                    }
                    Send_Device_Search_Ask_V10(search_cid, sear_addr_list[current_search_addr],
                        search_model, sdp);
                }
                else
                {
                    // All addresses are done: the collected list is reported and then search_flag
                    // is cleared, so a new search can start only after the callback returns.
                    if (device_search_deal != null)
                    {
                        device_search_deal(device_search_list);
                    }

                    search_flag = false;
                }
            }
            else
            {
                if (device_search_deal != null)
                {
                    device_search_deal(device_search_list);
                }
            }
        }

        /// <summary>
        /// 设备查询(VERSION1.0)  广播地址 +  飞行器地址
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="device"></param>
        /// <param name="s"></param>
        private void Send_Device_Search_Ask_V10(byte[] cid, DEVICE_ADDR device, string dev_model, string s)
        {
            //广播
            string sdp;
            // Two broadcasts go out per address with the same cid. The first uses the IDENTIFYCODE
            // form, with "ALL" replaced by "ALLOF" in both the code and the model, and a final
            // argument of 1. The second uses the SecCode form with the raw model and a final
            // argument of 0. The text is rebuilt here from the search fields, not taken from the
            // parameters.
            string temp = search_sec_code == "ALL" ? "ALLOF" : search_sec_code;
            sdp = "IDENTIFYCODE=" + temp + "\n";
            string search_model = search_dev_modle == "ALL" ? "ALLOF" : search_dev_modle;
            Protocol.SEND_BUFF buff = Protocol.Creat_DeviceSearch_Pack(cid, device.addr, search_model, sdp, 1);
            //发送数据包
            udp_connect.creat_udp_pack(BROCAST_IP, UpdateManage.COMMON_PORT,
                buff.buff, (int)buff.len, 3, 1, 500, null, "DeviceSearch");
            sdp = "SecCode=" + search_sec_code + "\n";
            search_model = search_dev_modle;
            buff = Protocol.Creat_DeviceSearch_Pack(cid, device.addr, search_model, sdp, 0);
            //发送数据包
            udp_connect.creat_udp_pack(BROCAST_IP, UpdateManage.COMMON_PORT, buff.buff,
                (int)buff.len, 3, 1, 500, Device_Search_Ask_Delegate, "DeviceSearch");
        }

        /// <summary>
        /// 开发者控制
        /// </summary>
        public bool Developer_Control(string account, string password, string dev_model, string dest_ip, byte[] dest_addr, Protocol.DEVELOPER_CONTROL type, Device_Developer_Delegate func)
        {
            // Only one developer request may be pending, and a null target address is refused.
            // Both cases return false without sending anything.
            if (developer_flag == true || dest_addr == null)            //当前正处于开发者控制模式
            {
                return false;
            }
            developer_cid = Get_Cid();
            developer_model = dev_model;
            developer_dest_ip = dest_ip;
            developer_dest_addr = dest_addr;
            developer_type = type;
            developer_callback = func;
            // The flag is set before the send so that a reply or a timeout arriving on another
            // thread sees the request as pending. It is cleared again by the matching reply or by
            // sendtime 4.
            developer_flag = true;
            Send_Developer_Ask(developer_dest_ip, developer_cid, developer_dest_addr, developer_model, developer_type, build_developer_sdp(account, password));
            
            return true;
        }

        /// <summary>
        /// 组建sdpstr
        /// </summary>
        /// <param name="account"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public string build_developer_sdp(string account, string password)
        {
            // Builds newline-separated key=value text closed by a NUL. For example, account "a"
            // and password "p" give "Account=a\nPassword=p\n\0".
            string sdp_info="";           
            sdp_info+="Account=" + account + "\n";
            sdp_info+="Password=" + password + "\n";
            sdp_info += "\0";
            return sdp_info;
        }

        /// <summary>
        /// 开发者控制超时回调函数
        /// </summary>
        /// <param name="sendtime"></param>
        private void Device_Developer_Ask_Delegate(int sendtime)
        {
            // The developer packet is queued with 4 as an argument. Sendtimes 1 to 3 do nothing,
            // and sendtime 4 releases the pending request and reports failure through the
            // callback.
            switch (sendtime)
            {
                case 1:
                case 2:
                case 3:
                    break;
                case 4:
                    developer_flag = false;
                    if (developer_callback != null)
                    {
                        developer_callback(developer_dest_ip,developer_dest_addr,developer_type, false);
                    }
                    break;
            }
        }

        private void Send_Developer_Ask(string dest_ip, byte[] cid, byte[] dest_addr, string dev_model, Protocol.DEVELOPER_CONTROL type, string sdp_info)
        {
            Protocol.SEND_BUFF buff = Protocol.Creat_UpdateDeveloperAsk_Pack(cid, dest_addr, dev_model, type, sdp_info);
            // Sent directly to the device's IP, not broadcast. The "DeveloperAsk" tag is what the
            // reply handler passes to remove_pack to drop this packet from the UDP queue.
            udp_connect.creat_udp_pack(dest_ip, UpdateManage.COMMON_PORT, buff.buff, (int)buff.len, 4, 1, 500, Device_Developer_Ask_Delegate,
               "DeveloperAsk");
        }

        /// <summary>
        /// 设备升级过程中，设备升级完成后回调函数 
        /// </summary>
        /// <param name="task_desc"></param>
        /// <param name="result"></param>
        public void FileTask_Finish_CallBack(FileTask.FILE_TASK_DESC task_desc, Protocol.FILE_FLAG result)
        {
            // Runs under file_task_lock so that lookup, callback and removal of a finished
            // standalone task do not interleave with another finish.
            lock (file_task_lock)
            {
                FILE_TASK_INFO file_task = search_file_task_list2(task_desc.cid);
                if (file_task != null)
                {
                    if (file_task.finish_callback != null)
                    {
                        // The caller's finish callback runs before the task leaves the list, so it
                        // can still find the task by cid.
                        file_task.finish_callback(task_desc, result);
                    }
                    string file_name = task_desc.local_file_name;
                    // The entry is removed before remove_file_buff is called, so the finished task
                    // no longer counts as a user. The buffer is freed only if no other file task
                    // or device task still names the file.
                    file_task_list.Remove(file_task);
                    remove_file_buff(file_name);
                }
            }
        }

        /// <summary>
        /// 进度回调函数
        /// </summary>
        /// <param name="task_desc"></param>   文件升级任务描述符
        /// <param name="progress"></param>     升级进度
        public void FileTask_Progress_CallBack(FileTask.FILE_TASK_DESC task_desc, int progress)
        {
            // Unlike the finish path this takes no lock. It only looks the task up by cid and
            // forwards the progress, and it does nothing when the task is already gone.
            FILE_TASK_INFO file_task = search_file_task_list2(task_desc.cid);
            if (file_task != null)
            {
                if (file_task.progress_callback != null)
                {
                    file_task.progress_callback(task_desc, progress);
                }
            }
        }

        public bool update_device(List<DEVICE_INFO> dev_info_list, Update_Finish_Delegate update_finish_deal, Update_Progress_Delegate update_progress_deal)
        {
            // Returns false while a run is active. Otherwise the list is adopted, reset and
            // started, and true is returned.
            if (!update_flag)
            {
                update_flag = true;
                device_info_list = dev_info_list;
                this.update_finish_deal = update_finish_deal;
                this.update_progress_deal = update_progress_deal;
                device_info_preinit(device_info_list);
                //开始升级
                if (Fs_agency.Fs_agencySingle == null) { Fs_agency.CreateInstance(); Fs_agency.Fs_agencySingle.creat_file_buff_list(DeviceTask.get_all_files(DeviceTask.file_path1)); Fs_agency.Fs_agencySingle.creat_file_buff_list(DeviceTask.get_all_files(DeviceTask.file_path2)); }
                // Starts the first batch of up to UPDATE_DEVICE_MAX tasks. Every later batch is
                // started from DeviceTask_Finish_CallBack.
                toggle_device_update();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// 设备列表状态初始化
        /// </summary>
        /// <param name="list"></param>
        private void device_info_preinit(List<DEVICE_INFO> list)
        {
            // Resets run state so that a list reused from an earlier run starts with every device
            // idle, untried and at 0 progress.
            for (int i = 0; i < list.Count; i++)
            {
                list[i].local_port = Convert.ToUInt16(UpdateManage.COMMON_PORT);
                list[i].stat = DEVICE_STATE.DEVICE_IDLE;
                list[i].result = false;
                list[i].progress = 0;
                list[i].try_count = 0;
            }
        }

        /// <summary>
        /// TaskStatus用来维护任务列表
        /// 开启设备升级任务链表
        /// </summary>
        /// <returns></returns>
        private int toggle_device_update()
        {
            // Shares device_finish_lock with DeviceTask_Finish_CallBack, which calls this method
            // while already holding the lock. C# lock is re-entrant on the same thread, so that
            // nested call does not block.
            lock (device_finish_lock)
            {
                // Returns -1 only when no device is idle at entry. Otherwise it tops the task list
                // up to UPDATE_DEVICE_MAX and returns 0, including when it runs out of idle
                // devices partway. For example, with 25 devices and a limit of 10, the first call
                // starts 10 tasks, and each finish starts the next idle device.
                if (get_idel_device_count() > 0)
                {
                    //补设备任务列表到最大升级数量
                    while (device_task_list.Count < UPDATE_DEVICE_MAX)
                    {
                        DEVICE_INFO device_info = get_next_device();
                        if (device_info == null)                                                //无设备升级了
                        {
                            return 0;
                        }
                        // The device is marked as updating before its task is built, so
                        // get_next_device will not hand it out a second time.
                        device_info.stat = DEVICE_STATE.DEVICE_UPDATE_ING;                      //转换设备状态为 升级中
                        device_info.progress = 0;                                               //进度清0
                        DeviceTask.DEVICE_TASK_DESC task_desc = new DeviceTask.DEVICE_TASK_DESC();
                        // Each attempt gets a new cid that no device in the run already holds, so
                        // replies to a retried device's earlier attempt are not routed to its new
                        // task.
                        device_info.cid = get_unique_cid();
                        task_desc.cid = device_info.cid;                                        //结构体转换设备升级任务描述符
                        task_desc.dest_addr = device_info.dest_addr;
                        task_desc.dest_ip = device_info.dest_ip;
                        task_desc.local_port = device_info.local_port;
                        task_desc.version = device_info.version;
                        task_desc.dev_model = device_info.dev_model;
                        task_desc.sec_code = device_info.sec_code;
                        task_desc.dest_port = Convert.ToUInt16(UpdateManage.COMMON_PORT);
                        task_desc.check_type = Protocol.FILE_CHECK_TYPE.TYPE_NONE;
                        task_desc.protocol = device_info.protocol;
                        // The task is given the shared UDP connection and both callbacks. From
                        // here on, packets carrying its cid reach it through send_msg in
                        // Udp_file_Recv_deal.
                        DeviceTask device_task = new DeviceTask(task_desc, udp_connect, DeviceTask_Finish_CallBack, DeviceTask_Progress_CallBack, true);
                        device_task_list.Add(device_task);                                      //设备升级任务列表添加一个设备升级任务

                    }
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
        }
        private byte[] get_unique_cid()
        {
            // Draws random cids until one matches no cid held by a device in device_info_list.
            byte[] cid = Get_Cid();
            while (search_device_task_cid_exist(cid))
            {
                cid = Get_Cid();
            }
            return cid;
        }
        /// <summary>
        /// 设备升级完成回调函数
        /// 
        /// 1. 错误判定 device_task_list, device_info_list （升级成功或者设备IP不是我要升级的) wrong design ,
        /// 备注： 1. 截出设备CID， 判定错误
        ///        2.  try_count < UPDATE_TRY_MAX (未超时） ，添加任务递归开始
        ///        3.  try_count > UPDATE_TRY_MAX (超时了），stat = DEVICE_FINISH_UPDATE
        ///        4.  get_unfinish_device_count()==0  所有进程结束回报
        ///        5.  unfinish_count != 0 否则未完成10项进程
        /// 
        ///       
        /// </summary>
        private void DeviceTask_Finish_CallBack(DeviceTask.DEVICE_TASK_DESC task_desc, Protocol.UPDATE_FLAG result)
        {
            // Guards the whole finish path, including the nested refill, so that two tasks
            // finishing at once cannot both claim the same idle device or both see the run as
            // complete.
            lock (device_finish_lock)
            {
                // A finish for a cid that is no longer in the task list is logged and ignored.
                // Neither the device state nor the counts change.
                DeviceTask device_task = search_device_task_list2(task_desc.cid);           //根据CID搜索设备升级任务列表
                if (device_task == null)
                {
                    Console.WriteLine("Unknow device task, cid: " + ByteToString(task_desc.cid, 4));    //未知设备ID，退出回调
                    return;
                }
                DEVICE_INFO device_info = search_device_info_list2(task_desc.cid);          //根据ID搜索待升级设备列表信息
                if (device_info == null)
                {
                    Console.WriteLine("Unknow device info, cid: " + ByteToString(task_desc.cid, 4));    //未知设备ID，退出回调
                    return;
                }
                // try_count counts finished attempts. With UPDATE_TRY_MAX = 3, failures one and
                // two return the device to idle for another attempt, and failure three makes the
                // failure final.
                device_info.try_count++;

                if (result == Protocol.UPDATE_FLAG.UPDATE_FLAG_OK)//升级成功
                {
                    device_info.stat = DEVICE_STATE.DEVICE_UPDATE_FINISH;
                    device_info.result = true;
                }
                else           //升级失败
                {
                    if (device_info.try_count < UPDATE_TRY_MAX)//尝试次数不足
                    {
                        device_info.stat = DEVICE_STATE.DEVICE_IDLE;
                        device_info.result = false;

                    }
                    else//尝试次数足够，认为失败(进度状态在 device_info 结构体）
                    {
                        device_info.stat = DEVICE_STATE.DEVICE_UPDATE_FINISH;
                        device_info.result = false;
                    }
                }

                // Removing the task frees a slot under UPDATE_DEVICE_MAX before
                // toggle_device_update tries to refill.
                device_task_list.Remove(device_task);//设备升级任务列表移除设备升级任务

                // Unfinished means idle or updating. At zero, the run ends: the tally is success =
                // devices with result true, fail = list size minus success. For example, 10
                // devices with 7 successes report 7 and 3.
                if (get_unfinish_device_count() == 0)//设备升级完成 所有升级任务完成 回调通知升级完成
                {
                    device_info_list_printf(device_info_list);
                    update_flag = false;
                    if (update_finish_deal != null)
                    {//统一通知外部调用
                        update_finish_deal(device_info_list, get_success_device_count(), device_info_list.Count - get_success_device_count());
                    }
                }
                else                                            //设备未升级完成则 开始下一个设备的升级 递归开始
                {
                    // Some device is still unfinished, so the freed slot is handed to the next
                    // idle device. If none is idle, this returns -1 and the remaining running
                    // tasks finish the run.
                    toggle_device_update();
                }
            }
        }
        private void DeviceTask_Progress_CallBack(DeviceTask.DEVICE_TASK_DESC task_desc, int progress)
        {
            // Holds a lock of its own, separate from the finish lock, so progress bookkeeping does
            // not wait on task turnover.
            lock (device_progress_lock)
            {
                DEVICE_INFO device_info = search_device_info_list2(task_desc.cid);              //根据CID搜索获取设备信息
                if (device_info == null)
                {
                    Console.WriteLine("Unknow device info, cid: " + ByteToString(task_desc.cid, 4));
                    return;
                }
                // Values above 100 are clamped, so one device cannot push the overall percentage
                // above 100.
                if (progress > 100)
                {
                    progress = 100;
                }
                device_info.progress = progress;                                                //设备进度 

                if (update_progress_deal != null)                                               //通知外部 探测升级进度
                {
                    update_progress_deal(calculate_update_progress());//通知外部调用
                }
            }
        }

        /// <summary>
        /// Overall percent is the integer mean of the per-device progress. For example, devices at
        /// 100, 50 and 0 give 150*100/300 = 50.
        /// </summary>
        private int calculate_update_progress()
        {
            int total_progress = 0;
            for (int i = 0; i < device_info_list.Count; i++)
            {
                total_progress += device_info_list[i].progress;
            }
            return total_progress * 100 / (device_info_list.Count * 100);
        }

        /// <summary>
        /// 移除文件
        /// </summary>
        /// <param name="file_name"></param>
        /// <returns></returns>
        public bool remove_file_buff(string file_name)
        {
            //检测当前文件
            for (int i = 0; i < file_task_list.Count; i++)
            {
                // A buffer still named by a standalone file task or a device task is kept and
                // false is returned. Only when no task uses the file is it dropped from the
                // file-buffer singleton.
                if (file_task_list[i].task.task_desc.file_name == file_name)
                {
                    return false;
                }
            }

            for (int i = 0; i < device_task_list.Count; i++)
            {
                if (device_task_list[i].check_file(file_name))
                {
                    return false;
                }
            }
            Fs_agency.Fs_agencySingle.remove_file_buff(file_name);
            return true;
        }

        /// <summary>
        /// 移除文件集合
        /// </summary>
        /// <param name="file_list"></param>
        /// <returns></returns>
        public bool remove_file_buff_list(List<string> file_list)
        {
            // Each name is checked against both task lists and, if unused, passed to
            // remove_file_buff, which repeats the same checks. Names still in use are skipped
            // without any report, and the method returns true in every case.
            for (int i = 0; i < file_list.Count; i++)
            {
                bool flag = false;
                //检测当前升级任务
                for (int j = 0; j < file_task_list.Count; j++)
                {
                    if (file_task_list[j].task.task_desc.file_name == file_list[i])
                    {
                        flag = true;
                        break;
                    }
                }
                if (flag == false)
                {
                    for (int j = 0; j < device_task_list.Count; j++)
                    {
                        if (device_task_list[j].check_file(file_list[i]))
                        {
                            flag = true;
                            break;
                        }
                    }
                }
                if (flag == false)
                {
                    remove_file_buff(file_list[i]);
                }
            }

            return true;
        }

        /// <summary>
        /// 设置最大升级的设备数量
        /// </summary>
        /// <param name="max_count"></param>
        /// <returns></returns>
        public bool set_device_max(int max_count)
        {
            // Values of zero or below are refused. A new limit only affects how far later refills
            // top up device_task_list, and tasks already running are not stopped.
            if (max_count > 0)
            {
                UPDATE_DEVICE_MAX = max_count;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Carries one search reply from the receive thread to a thread-pool worker.
        /// </summary>
        public class SearchReplyInfo
        {
            public string destip;
            public byte[] buff;
            public int len;
        }
        /// <summary>
        /// One received datagram waiting in RevInfoQueue. port is always filled with COMMON_PORT.
        /// </summary>
        public class MesInfo
        {
            public string remoteIP;
            public byte[] data;
            public int port;
            public int len;
        }
        /// <summary>
        /// Runs on the thread pool so that parsing search replies does not hold up the single
        /// receive-processing thread. Packets shorter than 64 bytes, or with a length beyond the
        /// buffer, are ignored.
        /// </summary>
        private void deal_search(object obj)
        {
            SearchReplyInfo o = obj as SearchReplyInfo;
            string destip = o.destip;
            byte[] buff = o.buff;
            int len = o.len;
            if (buff == null || len < 64 || len > buff.Length)
            {
                return;
            }
            byte[] cid = new byte[4];
            Array.Copy(buff, 0, cid, 0, 4);
            // Only replies echoing this run's search_cid are accepted. Before any search,
            // search_cid is null and Equals returns false.
            if (Equals(cid, search_cid, 4))
            {                                                   //比较CID

                // Check, lock, check again: the first lookup skips the lock for IPs already
                // recorded, and the second, inside the lock, stops two workers from adding the
                // same IP. Each IP appears at most once even though a device may answer both
                // broadcast forms.
                if (device_base_info_search(destip) == null)
                {
                    lock (lock_device_search_list)
                    {
                        if (device_base_info_search(destip) == null)
                        {
                            DEVICE_BASE_INFO dev_info = new DEVICE_BASE_INFO();
                            // Everything after the 64-byte header is ASCII text made of key=value
                            // lines.
                            byte[] sdp = new byte[len - 64];
                            Array.Copy(buff, 64, sdp, 0, len - 64);
                            string sdp2 = Encoding.ASCII.GetString(sdp);
                            // When byte 4 is 0x81, the reply is read with the upper-case key set
                            // and marked search_version 1, and "ALL" in the search terms is
                            // recorded as "ALLOF". Otherwise the older key set is used and
                            // search_version is 0.
                            if (buff[4] == 0x81)
                            {
                                dev_info.hardware_version = Get_SDP_value(sdp2, "HARDWAREVER");
                                dev_info.software_version = Get_SDP_value(sdp2, "SOFTWAREVER");
                                dev_info.mcu_version = Get_SDP_value(sdp2, "MCUVER");
                                dev_info.mac = Get_SDP_value(sdp2, "MACADDR");
                                dev_info.protocol = Get_SDP_value(sdp2, "PROTOCOL");
                                dev_info.sec_code = search_sec_code.Contains("ALL") ? "ALLOF" : search_sec_code;
                                dev_info.dev_model = search_dev_modle.Contains("ALL") ? "ALLOF" : search_dev_modle;
                                dev_info.comments = Get_SDP_value(sdp2, "PROTOCOL");
                                dev_info.search_version = 1;
                                dev_info.android_version = Get_SDP_value(sdp2, "ANDROIDVER");
                            }
                            else
                            {
                                dev_info.hardware_version = Get_SDP_value(sdp2, "Hardware");
                                dev_info.software_version = Get_SDP_value(sdp2, "Software");
                                dev_info.mcu_version = Get_SDP_value(sdp2, "MCU");
                                dev_info.mac = Get_SDP_value(sdp2, "MAC");
                                dev_info.sec_code = search_sec_code;
                                dev_info.dev_model = search_dev_modle;
                                dev_info.search_version = 0;
                            }
                            dev_info.dest_addr = new byte[6];
                            // The device address is the six bytes at offsets 8 to 13 of the reply.
                            Array.Copy(buff, 8, dev_info.dest_addr, 0, 6);
                            dev_info.dest_ip = destip;
                            device_search_list.Add(dev_info);                          //第！！二次查询到设备，添加 设备定位信息 到设备列表中
                        }
                    }
                }
            }

        }
        /// <summary>
        /// 处理接收ONEX数据
        /// </summary>
        /// <param name="destip"></param>
        /// <param name="buff"></param>
        /// <param name="len"></param>
        private void Udp_file_Recv_deal(string destip, byte[] buff, int len)//DataMessage 数据+远程IP地址
        {
            // The buffer is first passed through Protocol.RE_BUFF_Modify_V10, and a null result is
            // dropped. Its returned length replaces len, and at least 6 bytes are required because
            // bytes 4 and 5 select the handling.
            buff = Protocol.RE_BUFF_Modify_V10(buff, len);
            if (buff == null) return;
            len = buff.Length;
            if (len < 6) return;
            DeviceTask device_task;
            FileTask device_file_task;
            byte[] cid = new byte[4];
            byte[] fid = new byte[2];
            DeviceTask.DEVICE_TASK_MSG task_msg = new DeviceTask.DEVICE_TASK_MSG();
            FileTask.FILE_TASK_MSG file_task_msg = new FileTask.FILE_TASK_MSG();

            // Byte 4 picks the category, where each pair such as 0x01 and 0x81 is handled the same
            // way, and byte 5 picks the command within it.
            if (buff[4] == 0x01||buff[4]==0x81)//设备升级管理
            {
                switch ((Protocol.UPDATE_MANAGE_COMMON)buff[5])
                {
                    case Protocol.UPDATE_MANAGE_COMMON.CMD_SEARCH_REPLY:// 查询应答
                        // Search replies are handed off to the thread pool and never reach a
                        // device task.
                        System.Threading.ThreadPool.QueueUserWorkItem(deal_search, new SearchReplyInfo() { destip = destip, buff = buff, len = len });
                        return;
                    case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_DEVELOPER_REPLY:
                        // The reply is read at byte 80, so anything of 80 bytes or fewer is
                        // dropped.
                        if (len <= 80) return;
                        Array.Copy(buff, 0, cid, 0, 4);
                        // Accepted only when both the cid and the sender IP match the pending
                        // request. Replies from other devices, or for an earlier request, are
                        // ignored.
                        if (Equals(cid, developer_cid, 4))
                        {
                            if ((developer_dest_ip == destip))
                            {
                                // The queued request is removed from the UDP send queue and the
                                // pending flag is released before the callback, so the callback
                                // may start a new developer request.
                                udp_connect.remove_pack(developer_dest_ip, "DeveloperAsk");               //移除UDP队列中对应的数据
                                developer_flag = false;
                                if (developer_callback != null)            //回调表示模式开关
                                {
                                    if (buff[80] == 0)            //开启失败
                                    {
                                        developer_callback(developer_dest_ip, developer_dest_addr, developer_type, false);
                                    }
                                    else                  //开启成功
                                    {
                                        developer_callback(developer_dest_ip, developer_dest_addr, developer_type, true);
                                    }
                                }
                            }
                        }
                        return;
                    case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_START_ASK:// 升级开始请求
                        task_msg.msg = DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_START_ASK;
                        break;
                    case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_START_REPLY:// 升级开始应答
                        task_msg.msg = DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_START_REPLY;
                        break;
                    case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_END_ASK:// 升级结束请求
                        task_msg.msg = DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_END_ASK;
                        break;
                    case Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_END_REPLY:// 升级结束应答
                        task_msg.msg = DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_END_REPLY;
                        break;
                    default:
                        ManagerCenter.IO.LogWrite.Add_log_unusual(string.Format("收到无效数据：功能码{0},指令码{1}", Protocol.FUNC_CODE.FUNC_UPDATE_MANAGE.ToString(), buff[5]));
						return;
                }
                // The first four bytes carry the cid. A packet whose cid matches no running device
                // task is dropped.
                Array.Copy(buff, 0, cid, 0, 4);                                    //截出CID 
                task_msg.argc = buff;
                task_msg.dest_ip = destip;
                device_task = search_device_task_list2(cid);
                if (device_task != null)
                {
                    device_task.send_msg(task_msg);//发送到主线程消息队列
                }
            }
            else if (buff[4] == 0x02 || buff[4] == 0x82)
            {
                switch ((Protocol.PROTOCOL_DETECT_COMMON)buff[5])
                {
                    case Protocol.PROTOCOL_DETECT_COMMON.CMD_PROTOCOL_ASK:// 协议查询请求
                        task_msg.msg = DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_PROTOCOL_ASK;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_PROTOCOL_ASK;
                        break;
                    case Protocol.PROTOCOL_DETECT_COMMON.CMD_PROTOCOL_REPLY:// 协议查询应答
                        task_msg.msg = DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_PROTOCOL_REPLY;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_PROTOCOL_REPLY;
                        break;
                    default:
                        return;
                }
                Array.Copy(buff, 0, cid, 0, 4);
                task_msg.argc = buff;
                task_msg.dest_ip = destip;
                // Protocol queries go to the device task with this cid first. If there is none,
                // they fall back to a standalone file task with the same cid.
                device_task = search_device_task_list2(cid);
                if (device_task != null)
                {
                    device_task.send_msg(task_msg);//发送到主线程消息队列
                }
                else//升级任务列表未能检测到CID
                {
                    FILE_TASK_INFO file_task = search_file_task_list2(cid); //文件升级任务列表查询CID
                    if (file_task != null)
                    {
                        file_task_msg.argc = buff;
                        file_task_msg.dest_ip = destip;
                        file_task.task.send_msg(file_task_msg);//发送到文件升级线程消息队列
                    }
                }
            }
            else if (buff[4] == 0x04 || buff[4] == 0x84)
            {
                switch ((Protocol.FILE_TRANSFER_COMMON)buff[5])
                {
                    case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_STAR_ASK:// 文件传输请求
                        // Start and end messages carry the fid at offsets 24 and 25, so 26 bytes
                        // are needed. Data messages carry it at offsets 8 and 9, so 10 are enough.
                        if (len < 26) return;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_FILE_START_ASK;
                        Array.Copy(buff, 24, fid, 0, 2);   //截出FID
                        break;
                    case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_STAR_REPLY:// 文件传输应答
                        if (len < 26) return;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_FILE_START_REPLY;
                        Array.Copy(buff, 24, fid, 0, 2);   //截出FID
                        break;
                    case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_END_ASK:// 文件传输结束请求
                        if (len < 26) return;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_FILE_END_ASK;
                        Array.Copy(buff, 24, fid, 0, 2);   //截出FID
                        break;
                    case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_END_REPLY:// 文件传输结束应答
                        if (len < 26) return;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_FILE_END_REPLY;
                        Array.Copy(buff, 24, fid, 0, 2);   //截出FID
                        break;
                    case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_DATA_ASK:// 文件数据传输请求
                        if (len < 10) return;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_FILE_DATA_ASK;
                        Array.Copy(buff, 8, fid, 0, 2);    //截出FID                    
                        break;
                    case Protocol.FILE_TRANSFER_COMMON.CMD_FILE_DATA_REPLY:// 文件数据传输应答
                        if (len < 10) return;
                        file_task_msg.msg = FileTask.FILE_TASK_MSG_VAL.MSG_FILE_DATA_REPLY;
                        Array.Copy(buff, 8, fid, 0, 2);    //截出FID
                        break;
                    default:
                        return;
                }
                Array.Copy(buff, 0, cid, 0, 4);
                file_task_msg.argc = buff;
                file_task_msg.dest_ip = destip;
                // A device task routes the message to its own file task found by fid, and drops it
                // when no fid matches. Standalone file tasks are found by cid alone, and the fid
                // is not used.
                device_task = search_device_task_list2(cid);
                if (device_task != null)
                {
                    device_file_task = device_task.search_file_task_list2(fid);
                    if (device_file_task != null)
                    {
                        device_file_task.send_msg(file_task_msg);
                    }
                }
                else//升级任务列表未能检测到CID
                {
                    FILE_TASK_INFO file_task = search_file_task_list2(cid); //文件升级任务列表查询CID
                    if (file_task != null)
                    {
                        file_task.task.send_msg(file_task_msg);//发送到文件升级线程消息队列
                    }
                }
            }
        }
        /// <summary>
        /// Udp接收回调函数 
        /// </summary>
        /// <param name="remotip"></param>
        /// <param name="buff"></param>
        /// <param name="len"></param>
        public void Udp_Recv_Deal(string remotip, byte[] buff, int len)
        {
            // Called from the UDP receive path. It only queues the datagram and signals, so the
            // receiver is not held up by packet handling.
            MesInfo mes_info = new MesInfo();
            mes_info.data = buff;
            mes_info.remoteIP = remotip;
            mes_info.port = COMMON_PORT;
            mes_info.len = len;

            // The mutex guards the list against DealMesInfo removing entries at the same time.
            mutex_RevInfoQueue.WaitOne();
            RevInfoQueue.Add(mes_info);
            mutex_RevInfoQueue.ReleaseMutex();

            autoreset.Set();
        }
        /// <summary>
        /// UDP回调处理消息队列
        /// </summary>
        private void DealMesInfo()
        {
            while (true)
            {
                // Waits only when the queue looks empty. If Set came while the previous batch was
                // being handled, the event is already signalled and the wait returns at once.
                if (RevInfoQueue.Count == 0)//没有要处理的数据的时候 线程将阻塞
                {
                    autoreset.WaitOne();
                }
                // Handles the number of entries seen at this point. Items added meanwhile stay
                // queued for the next pass of the outer loop.
                int num = RevInfoQueue.Count;
                for (int i = 0; i < num; i++)
                {
                    mutex_RevInfoQueue.WaitOne();
                    // The head is read under the mutex, but handled with the mutex released, so
                    // Udp_Recv_Deal can keep adding while a packet is processed. The head is
                    // removed only afterwards, and this thread is the only one that removes.
                    MesInfo mes_info = RevInfoQueue[0];
                    mutex_RevInfoQueue.ReleaseMutex();
                    if (mes_info != null) Udp_file_Recv_deal(mes_info.remoteIP, mes_info.data, mes_info.len);   //回调处理数据
                    mutex_RevInfoQueue.WaitOne();
                    RevInfoQueue.RemoveAt(0);
                    mutex_RevInfoQueue.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// 磁性搜索设备 Search_Ack
        /// </summary>
        /// <param name="dest_ip"></param>
        /// <returns></returns>
        public DEVICE_BASE_INFO device_base_info_search(string dest_ip)
        {
            // Linear scan by IP under the search-list lock. Because C# lock is re-entrant,
            // deal_search can call this while already holding the lock.
            lock (lock_device_search_list)
            {
                for (int i = 0; i < device_search_list.Count; i++)
                {
                    if (device_search_list[i].dest_ip == dest_ip)
                    {
                        return device_search_list[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 查询设备信息表
        /// </summary>
        /// <param name="list"></param>
        public static void device_search_list_printf(List<DEVICE_BASE_INFO> list)
        {
            // Console trace of search results. Each dest_addr must hold at least six bytes, and a
            // null address prints as empty.
            for (int i = 0; i < list.Count; i++)
            {
                Console.WriteLine("Device base info:" + i.ToString());
                Console.WriteLine("dest_addr:" + ToHexString(list[i].dest_addr, 6));
                Console.WriteLine("dest_ip:" + list[i].dest_ip);
                Console.WriteLine("dev_model:" + list[i].dev_model);
                Console.WriteLine("sec_code:" + list[i].sec_code);
                Console.WriteLine("software_version:" + list[i].software_version);
                Console.WriteLine("hardware_version:" + list[i].hardware_version);
                Console.WriteLine("mcu_version:" + list[i].mcu_version);
                Console.WriteLine("mac:" + list[i].mac);
            }
        }

        /// <summary>
        /// 升级设备列表信息打印
        /// </summary>
        /// <param name="list"></param>
        public static void device_info_list_printf(List<DEVICE_INFO> list)
        {
            // Console trace of the final device states. It is printed when a run completes.
            for (int i = 0; i < list.Count; i++)
            {
                Console.WriteLine("Device :" + i.ToString());
                Console.WriteLine("cid:" + ToHexString(list[i].cid, 4));
                Console.WriteLine("dest_addr:" + ToHexString(list[i].dest_addr, 6));
                Console.WriteLine("dest_ip:" + list[i].dest_ip);

                Console.WriteLine("dev_model:" + list[i].dev_model);
                Console.WriteLine("sec_code:" + list[i].sec_code);
                Console.WriteLine("version:" + list[i].version);
                Console.WriteLine("local_port:" + list[i].local_port);
                Console.WriteLine("stat:" + list[i].stat);
                Console.WriteLine("result:" + list[i].result);
                Console.WriteLine("try_count:" + list[i].try_count);
            }
        }

        /// <summary>
        /// Space-separated hex of the first len bytes, with a trailing space. For example, {0x0A,
        /// 0xFF} with len 2 gives "0A FF ". len must not exceed the array length.
        /// </summary>
        public static string ByteToString(byte[] InBytes, int len)
        {
            string StringOut = "";
            for (int i = 0; i < len; i++)
            {
                StringOut = StringOut + string.Format("{0:X2} ", InBytes[i]);
            }
            return StringOut;
        }

        /// <summary>
        /// 将Byte[]转成String
        /// </summary>
        /// <param name="bytes">Byte[]</param>
        /// <returns>String</returns>
        public static string ToHexString(byte[] bytes, int len)
        {

            // Hex without separators. For example, {0x0A, 0xFF} gives "0AFF". A null array gives
            // an empty string rather than an exception.
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();
                for (int i = 0; i < len; i++)
                {
                    strB.Append(bytes[i].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }

        /// <summary>
        /// 获取下一个升级设备
        /// </summary>
        private DEVICE_INFO get_next_device()
        {
            // Returns the first idle device in list order, so devices start in the order the
            // caller listed them, and retried devices are picked up again from the front.
            for (int i = 0; i < device_info_list.Count; i++)
            {
                if (device_info_list[i].stat == DEVICE_STATE.DEVICE_IDLE)
                {
                    return device_info_list[i];
                }
            }
            return null;
        }

        /// <summary>
        /// 获取升级列表中空闲设备数量
        /// </summary>
        /// <returns></returns>
        public int get_idel_device_count()
        {
            // Counts idle devices. toggle_device_update only starts filling when this is above
            // zero.
            int count = 0;
            for (int i = 0; i < device_info_list.Count; i++)
            {
                if (device_info_list[i].stat == DEVICE_STATE.DEVICE_IDLE)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 获取未完成设备列表数量
        /// </summary>
        /// <returns></returns>
        public int get_unfinish_device_count()
        {
            // Counts idle and updating devices together. Reaching zero is the only condition that
            // ends an update run.
            int count = 0;
            for (int i = 0; i < device_info_list.Count; i++)
            {
                if (device_info_list[i].stat != DEVICE_STATE.DEVICE_UPDATE_FINISH)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 获取升级中的设备数量
        /// </summary>
        /// <returns></returns>
        public int get_updating_device_count()
        {
            int count = 0;
            for (int i = 0; i < device_info_list.Count; i++)
            {
                if (device_info_list[i].stat == DEVICE_STATE.DEVICE_UPDATE_ING)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 获取升级成功的设备数量
        /// </summary>
        /// <returns></returns>
        public int get_success_device_count()
        {
            // Counts devices whose result is true. The failure count in the finish report is
            // derived from it as list size minus this value.
            int count = 0;
            for (int i = 0; i < device_info_list.Count; i++)
            {
                if (device_info_list[i].result == true)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 字符串转16进制字节数组
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        private static byte[] strToToHexByte(string hexString)
        {
            // Spaces are stripped and each pair of hex digits becomes one byte. For example, "0A
            // 1B" becomes "0A1B" and then {0x0A, 0x1B}.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }

        /// <summary>
        /// Index lookup matching only the first four bytes of each device cid. It returns -1 when
        /// none matches.
        /// </summary>
        public int search_device_info_list(byte[] cid)
        {
            for (int i = 0; i < device_info_list.Count; i++)
            {
                if ((device_info_list[i].cid[0] == cid[0]) &&
                    (device_info_list[i].cid[1] == cid[1]) &&
                    (device_info_list[i].cid[2] == cid[2]) &&
                    (device_info_list[i].cid[3] == cid[3]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same four-byte match as the index lookup, but returns the device itself or null. The
        /// finish and progress callbacks use it to find the device a task belongs to.
        /// </summary>
        public DEVICE_INFO search_device_info_list2(byte[] cid)
        {
            for (int i = 0; i < device_info_list.Count; i++)
            {
                if ((device_info_list[i].cid[0] == cid[0]) &&
                    (device_info_list[i].cid[1] == cid[1]) &&
                    (device_info_list[i].cid[2] == cid[2]) &&
                    (device_info_list[i].cid[3] == cid[3]))
                {
                    return device_info_list[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Index lookup over the running device tasks by the first four bytes of their cid. It
        /// returns -1 when none matches.
        /// </summary>
        public int search_device_task_list(byte[] cid)
        {
            for (int i = 0; i < device_task_list.Count; i++)
            {
                if ((device_task_list[i].devic_desc.cid[0] == cid[0]) &&
                    (device_task_list[i].devic_desc.cid[1] == cid[1]) &&
                    (device_task_list[i].devic_desc.cid[2] == cid[2]) &&
                    (device_task_list[i].devic_desc.cid[3] == cid[3]))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Compares the full cid, length first, against every device in device_info_list.
        /// get_unique_cid uses it to keep cids distinct within a run.
        /// </summary>
        public bool search_device_task_cid_exist(byte[] cid)
        {
            List<DEVICE_INFO> info=device_info_list;
            for (int i = 0; i < info.Count;i++ )
            {
                if (info[i].cid.Length == cid.Length)
                {
                    bool same = true;
                    for (int j = 0; j < cid.Length; j++)
                    {
                        if (info[i].cid[j] != cid[j])
                        {
                            same = false;
                            break;
                        }
                    }
                    if (same)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the running device task whose cid matches in its first four bytes, or null.
        /// Packet routing and the finish callback both depend on it.
        /// </summary>
        public DeviceTask search_device_task_list2(byte[] cid)
        {
            for (int i = 0; i < device_task_list.Count; i++)
            {
                if ((device_task_list[i].devic_desc.cid[0] == cid[0]) &&
                    (device_task_list[i].devic_desc.cid[1] == cid[1]) &&
                    (device_task_list[i].devic_desc.cid[2] == cid[2]) &&
                    (device_task_list[i].devic_desc.cid[3] == cid[3]))
                {
                    return device_task_list[i];
                }
            }
            return null;
        }

        /// <summary>
        /// 普通升级文件任务列表查询
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>
        public int search_file_task_list(byte[] cid)
        {
            // Index lookup over standalone file tasks by the first four bytes of the cid. It
            // returns -1 when none matches.
            for (int i = 0; i < file_task_list.Count; i++)
            {
                if ((file_task_list[i].task.task_desc.cid[0] == cid[0]) &&
                    (file_task_list[i].task.task_desc.cid[1] == cid[1]) &&
                    (file_task_list[i].task.task_desc.cid[2] == cid[2]) &&
                    (file_task_list[i].task.task_desc.cid[3] == cid[3]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the standalone file task for a cid, or null. The finish and progress callbacks
        /// and the fallback packet routing use it.
        /// </summary>
        public FILE_TASK_INFO search_file_task_list2(byte[] cid)
        {
            for (int i = 0; i < file_task_list.Count; i++)
            {
                if ((file_task_list[i].task.task_desc.cid[0] == cid[0]) &&
                    (file_task_list[i].task.task_desc.cid[1] == cid[1]) &&
                    (file_task_list[i].task.task_desc.cid[2] == cid[2]) &&
                    (file_task_list[i].task.task_desc.cid[3] == cid[3]))
                {
                    return file_task_list[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Index lookup over standalone file tasks by the two fid bytes. It returns -1 when none
        /// matches.
        /// </summary>
        public int search_file_task_list3(byte[] fid)
        {
            for (int i = 0; i < file_task_list.Count; i++)
            {
                if ((file_task_list[i].task.task_desc.fid[0] == fid[0]) &&
                    (file_task_list[i].task.task_desc.fid[1] == fid[1]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same two-byte fid match as the index lookup, but returns the task itself or null.
        /// </summary>
        public FILE_TASK_INFO search_file_task_list4(byte[] fid)
        {
            for (int i = 0; i < file_task_list.Count; i++)
            {
                if ((file_task_list[i].task.task_desc.fid[0] == fid[0]) &&
                    (file_task_list[i].task.task_desc.fid[1] == fid[1]))
                {
                    return file_task_list[i];
                }
            }
            return null;
        }


        /// <summary>
        /// 2个数组 长度下相等 则判为true 
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public bool Equals(byte[] b1, byte[] b2, int len)
        {
            // A three-argument overload, not an override of object.Equals. It compares the first
            // len bytes, so both arrays must hold at least len bytes, and a null on either side
            // gives false.
            if (b1 == null || b2 == null) return false;

            for (int i = 0; i < len; i++)
                if (b1[i] != b2[i]) return false;//只要有一个不相等 则返回false
            return true;
        }

        /// <summary>
        /// 获取随机ID 4个数组 16进制
        /// </summary>
        /// <returns>4个字节的数组</returns>
        public byte[] Get_Cid()
        {
            // The first GUID group is eight hex digits, parsed as a uint and converted to four
            // bytes in the machine's byte order. For example, a group "1a2b3c4d" on a
            // little-endian machine gives {0x4D, 0x3C, 0x2B, 0x1A}.
            string[] guids = Guid.NewGuid().ToString().Split('-');
            uint cidV = uint.Parse(guids[0], System.Globalization.NumberStyles.AllowHexSpecifier);
            byte[] cid = BitConverter.GetBytes(cidV);
            return cid;
        }

        /// <summary>
        /// 获取随机ID 2个数组 16进制
        /// </summary>
        /// <returns> 2个字节数组</returns>
        public byte[] Get_fid()
        {
            // Same approach as Get_Cid, but the second GUID group's four hex digits become a
            // ushort and then two bytes.
            string[] guids = Guid.NewGuid().ToString().Split('-');
            ushort fidV = ushort.Parse(guids[1], System.Globalization.NumberStyles.AllowHexSpecifier);
            byte[] fid = BitConverter.GetBytes(fidV);
            return fid;
        }

        private string Get_SDP_value(string src_str, string search_str)
        {
            // Returns the text after '=' on the first line that contains the key as a substring,
            // or "" when no line contains it. For example, key "SOFTWAREVER" in
            // "HARDWAREVER=2\nSOFTWAREVER=5\n" gives "5". A short key such as "MCU" matches the
            // first line that contains it anywhere.
            if (src_str.Contains(search_str))
            {
                string[] temp = src_str.Split('\n');
                for (int i = 0; i < temp.Length; i++)
                {
                    if (temp[i].Contains(search_str))
                    {
                        Regex rgx = new Regex("=");
                        string[] words = rgx.Split(temp[i]);
                        return words[1];
                    }
                }
                return "";
            }
            else
            {
                return "";
            }
        }
    }
}
