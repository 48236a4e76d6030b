// Example: uses UpdateManage as a caller does: searches every device, opens developer mode on each, updates them all.
// Arguments: [local_ip] [brocast_ip] [update_folder] [account] [password]
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VS802_Update;
using VS802_Update.Cls;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // Missing arguments fall back to a loopback address and broadcast, an update_files
            // folder beside the program, and a default account and password.
            string local_ip = args.Length > 0 ? args[0] : "127.0.0.1";
            UpdateManage.BROCAST_IP = args.Length > 1 ? args[1] : "127.255.255.255";
            // DeviceTask reads this static folder when its update runs, so it has to be set before
            // updating starts.
            DeviceTask.file_path1 = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "update_files");
            string account = args.Length > 3 ? args[3] : "admin";
            string password = args.Length > 4 ? args[4] : "123456";
            UpdateManage manage = new UpdateManage(local_ip);
            // One event serves every step: each callback sets it and the main thread waits on it,
            // so the search, each developer request and the update run strictly one after another.
            AutoResetEvent done = new AutoResetEvent(false);

            //搜索全部设备
            List<DEVICE_BASE_INFO> found = null;
            // An address of six FF bytes asks every device to answer.
            DEVICE_ADDR all = new DEVICE_ADDR { addr = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, search_version = 1 };
            manage.search_device("ALL", "ALL", new List<DEVICE_ADDR> { all }, null, list => { found = list; done.Set(); });
            done.WaitOne();
            UpdateManage.device_search_list_printf(found);
            // With nothing found the program ends before any developer request is sent.
            if (found.Count == 0)
            {
                Console.WriteLine("no device found");
                return;
            }

            //开启开发者模式, 组建升级列表
            List<DEVICE_INFO> update_list = new List<DEVICE_INFO>();
            foreach (DEVICE_BASE_INFO device in found)
            {
                // The wait that follows keeps developer requests from overlapping, since they
                // share the same event.
                manage.Developer_Control(account, password, device.dev_model, device.dest_ip, device.dest_addr, Protocol.DEVELOPER_CONTROL.DEVELOPER_OPEN,
                    (ip, addr, type, result) => { Console.WriteLine("developer " + ip + ": " + result); done.Set(); });
                done.WaitOne();
                // The device's software version becomes the version sent in the update-start and
                // update-end requests.
                update_list.Add(new DEVICE_INFO { dest_ip = device.dest_ip, dest_addr = device.dest_addr, dev_model = device.dev_model,
                    sec_code = device.sec_code, version = device.software_version, protocol = device.protocol });
            }

            //升级
            manage.update_device(update_list, (list, success, fail) => { Console.WriteLine("updated: " + success + " success, " + fail + " fail"); done.Set(); },
                progress => Console.WriteLine("progress: " + progress));
            done.WaitOne();
            manage.udp_connect.close();
        }
    }
}
