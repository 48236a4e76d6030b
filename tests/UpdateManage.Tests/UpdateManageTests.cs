using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using VS802_Update;
using VS802_Update.Cls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateManage.Tests
{
    /// <summary>
    /// Two stand-in devices on loopback: 127.0.0.2 answers version 0 searches, 127.0.0.3 version 1.
    /// </summary>
    public class DevicesFixture : IDisposable
    {
        /// <summary>
        /// A new GUID-named temp folder for each fixture, so the files of one run don't meet those
        /// of another; Dispose deletes it with all its contents.
        /// </summary>
        public string root = Path.Combine(Path.GetTempPath(), "update_manage_tests_" + Guid.NewGuid().ToString("N"));
        public StandInDevice dev2;
        public StandInDevice dev3;

        public DevicesFixture()
        {
            // Set before any UpdateManage exists, since xUnit builds the fixture before the test
            // class, so searches go to the loopback broadcast address that each device binds with
            // its second socket.
            VS802_Update.UpdateManage.BROCAST_IP = "127.255.255.255";
            // A device drops a search whose top bit of byte 4 differs from its version, so dev2
            // answers only version 0 searches and dev3 only version 1; software versions 2.1 and
            // 3.1 let the search test tell the replies apart.
            dev2 = start_device("127.0.0.2", "020000000002", 0, "2.1");
            dev3 = start_device("127.0.0.3", "030000000003", 1, "3.1");
        }

        StandInDevice start_device(string ip, string addr, int version, string software_version)
        {
            // Both devices use the common port: their own sockets bind different IPs and their
            // broadcast sockets set ReuseAddress; model, code, account and password match what the
            // tests send.
            StandInDevice device = new StandInDevice
            {
                ip = ip, port = VS802_Update.UpdateManage.COMMON_PORT, addr = Convert.FromHexString(addr), version = version,
                model = "VS802", sec_code = "SC01", account = "admin", password = "123456",
                folder = Path.Combine(root, ip), software_version = software_version,
            };
            device.start();
            return device;
        }

        public void Dispose()
        {
            dev2.stop();
            dev3.stop();
            Directory.Delete(root, true);
        }
    }

    public class UpdateManageTests : IClassFixture<DevicesFixture>, IDisposable
    {
        static readonly TimeSpan WAIT = TimeSpan.FromSeconds(10);
        readonly DevicesFixture devices;
        readonly VS802_Update.UpdateManage manage = new VS802_Update.UpdateManage("127.0.0.1");

        public UpdateManageTests(DevicesFixture devices)
        {
            this.devices = devices;
        }

        public void Dispose()
        {
            manage.udp_connect.close();
        }

        /// <summary>
        /// Six 0xFF bytes make the device skip its address check and answer, paired with the reply
        /// version the search asks for.
        /// </summary>
        static DEVICE_ADDR all_devices(int search_version)
        {
            return new DEVICE_ADDR { addr = Enumerable.Repeat((byte)0xFF, 6).ToArray(), search_version = search_version };
        }

        /// <summary>
        /// Blocks until the developer callback gives its result; the first assert requires that the
        /// request was accepted, the second that a result came within WAIT.
        /// </summary>
        bool developer(string ip, byte[] addr, string password)
        {
            TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
            Assert.True(manage.Developer_Control("admin", password, "VS802", ip, addr, Protocol.DEVELOPER_CONTROL.DEVELOPER_OPEN,
                (dest_ip, dest_addr, type, result) => answer.TrySetResult(result)));
            Assert.True(answer.Task.Wait(WAIT));
            return answer.Task.Result;
        }

        static DEVICE_INFO device_info(string ip, byte[] addr)
        {
            return new DEVICE_INFO { dest_ip = ip, dest_addr = addr, dev_model = "VS802", sec_code = "SC01", version = "2.0", protocol = "1" };
        }

        /// <summary>
        /// Packs the finish counts into one int as success * 100 + fail, so 2 successes and 1
        /// failure give 201.
        /// </summary>
        int update(List<DEVICE_INFO> list, VS802_Update.UpdateManage.Update_Progress_Delegate progress)
        {
            TaskCompletionSource<int> finish = new TaskCompletionSource<int>();
            Assert.True(manage.update_device(list, (dev_list, success, fail) => finish.TrySetResult(success * 100 + fail), progress));
            Assert.True(finish.Task.Wait(WAIT));
            return finish.Task.Result;
        }

        /// <summary>
        /// Sends from a fresh socket straight to the manager's port, so nothing the manager sends
        /// back reaches the test.
        /// </summary>
        static void send_to_manage(params byte[][] packets)
        {
            using Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            foreach (byte[] packet in packets)
            {
                sender.SendTo(packet, new IPEndPoint(IPAddress.Loopback, VS802_Update.UpdateManage.COMMON_PORT));
            }
        }

        /// <summary>
        /// A reply of the given length and update manage command, with a cid of zeros, that no ask has sent.
        /// </summary>
        static byte[] unasked_reply(int len, Protocol.UPDATE_MANAGE_COMMON command)
        {
            byte[] reply = new byte[len];
            reply[4] = 0x01;
            reply[5] = (byte)command;
            return reply;
        }

        string write_file(string folder, string name, int len)
        {
            Directory.CreateDirectory(folder);
            byte[] data = new byte[len];
            // Seeding Random with the length makes each file's bytes the same on every run.
            new Random(len).NextBytes(data);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void Start_listens_on_local_ip_and_set_local_ip_moves_it()
        {
            manage.set_local_ip("127.0.0.4");
            Assert.True(developer("127.0.0.2", devices.dev2.addr, "123456"));
            using Socket old_address = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            old_address.Bind(new IPEndPoint(IPAddress.Loopback, VS802_Update.UpdateManage.COMMON_PORT));
        }

        [Fact]
        public void Search_finds_devices_of_both_reply_versions()
        {
            List<int> progress = new List<int>();
            TaskCompletionSource<List<DEVICE_BASE_INFO>> finish = new TaskCompletionSource<List<DEVICE_BASE_INFO>>();
            // A search reply that no ask caused is sent first; the assertions below then require
            // that only the two real devices end up in the result.
            send_to_manage(unasked_reply(64, Protocol.UPDATE_MANAGE_COMMON.CMD_SEARCH_REPLY));
            Thread.Sleep(300);
            // Only version 1 is asked for, yet the test expects dev2's version 0 reply too, with
            // search_version 0 recorded for it.
            Assert.True(manage.search_device("ALL", "ALL", new List<DEVICE_ADDR> { all_devices(1) }, progress.Add, list => finish.TrySetResult(list)));
            // A second search while one is running must be refused.
            Assert.False(manage.search_device("ALL", "ALL", new List<DEVICE_ADDR> { all_devices(1) }, null, null));
            Assert.True(finish.Task.Wait(WAIT));

            List<DEVICE_BASE_INFO> found = finish.Task.Result.OrderBy(d => d.dest_ip).ToList();
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, found.Select(d => d.dest_ip));
            Assert.Equal(devices.dev2.addr, found[0].dest_addr);
            Assert.Equal(("2.1", "02:00:00:00:00:02", 0), (found[0].software_version, found[0].mac, found[0].search_version));
            Assert.Equal(devices.dev3.addr, found[1].dest_addr);
            Assert.Equal(("3.1", "03:00:00:00:00:03", "1", "10", 1), (found[1].software_version, found[1].mac, found[1].protocol, found[1].android_version, found[1].search_version));
            // One address gives exactly one progress report, of 100.
            Assert.Equal(new[] { 100 }, progress);
        }

        [Fact]
        public void Search_stop_ends_the_search_at_the_current_address()
        {
            List<int> progress = new List<int>();
            TaskCompletionSource<List<DEVICE_BASE_INFO>> finish = new TaskCompletionSource<List<DEVICE_BASE_INFO>>();
            Stopwatch watch = Stopwatch.StartNew();
            // Three addresses, stopped at once: the finish callback must come within three seconds
            // with no progress report, so the search must not move on to the remaining addresses.
            manage.search_device("ALL", "ALL", new List<DEVICE_ADDR> { all_devices(0), all_devices(0), all_devices(0) }, progress.Add, list => finish.TrySetResult(list));
            manage.search_stop();
            Assert.True(finish.Task.Wait(WAIT));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 3000);
            Assert.Empty(progress);
        }

        [Fact]
        public void Developer_control_reports_grant_refusal_and_silence()
        {
            // A stray developer reply, sent before any request, must not be taken as an answer to
            // the requests that follow.
            send_to_manage(unasked_reply(96, Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_DEVELOPER_REPLY));
            Thread.Sleep(300);
            Assert.True(developer("127.0.0.3", devices.dev3.addr, "123456"));
            Assert.False(developer("127.0.0.2", devices.dev2.addr, "wrong"));

            Stopwatch watch = Stopwatch.StartNew();
            TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
            manage.Developer_Control("admin", "123456", "VS802", "127.0.0.9", new byte[6], Protocol.DEVELOPER_CONTROL.DEVELOPER_OPEN, (ip, addr, type, result) => answer.TrySetResult(result));
            Assert.False(manage.Developer_Control("admin", "123456", "VS802", "127.0.0.2", devices.dev2.addr, Protocol.DEVELOPER_CONTROL.DEVELOPER_OPEN, null));
            Assert.True(answer.Task.Wait(WAIT));
            Assert.False(answer.Task.Result);
            Assert.InRange(watch.ElapsedMilliseconds, 1500, 5000);

            // Once the timed-out request has ended, the manager must accept and complete developer
            // control again.
            Assert.True(developer("127.0.0.2", devices.dev2.addr, "123456"));
        }

        [Fact]
        public void Update_sends_every_file_to_each_answering_device()
        {
            string folder1 = Path.Combine(devices.root, "files1");
            string folder2 = Path.Combine(devices.root, "files2");
            // 5000, 10 and 1500 bytes spread over the two DeviceTask folders, so both folders and
            // files of different sizes are sent.
            List<string> files = new List<string> { write_file(folder1, "a.bin", 5000), write_file(folder1, "b.txt", 10), write_file(folder2, "c.bin", 1500) };
            DeviceTask.file_path1 = folder1;
            DeviceTask.file_path2 = folder2;
            // At most two devices are updated at once for three targets.
            manage.set_device_max(2);
            List<int> progress = new List<int>();

            int result = update(new List<DEVICE_INFO> { device_info("127.0.0.2", devices.dev2.addr), device_info("127.0.0.3", devices.dev3.addr), device_info("127.0.0.9", new byte[6]) },
                p => progress.Add(p));

            Assert.Equal(2 * 100 + 1, result);
            // 66 is two of three devices done: 2 * 100 / 3 with integer division.
            Assert.Contains(66, progress);
            foreach (StandInDevice device in new[] { devices.dev2, devices.dev3 })
            {
                foreach (string file in files)
                {
                    // Every file from both folders must arrive on each answering device byte for
                    // byte, under its own file name.
                    Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(device.folder, Path.GetFileName(file))));
                }
            }
        }

        [Fact]
        public void Remove_file_buff_keeps_a_file_in_transfer_and_frees_it_after()
        {
            string file = write_file(Path.Combine(devices.root, "files3"), "d.bin", 3000);
            DeviceTask.file_path1 = Path.GetDirectoryName(file);
            // Cleared so the files2 folder set by an earlier test is not part of this update.
            DeviceTask.file_path2 = null;
            List<bool> removed_in_transfer = new List<bool>();

            // Each progress report tries to free the file's buffer while the update is running;
            // every one of these tries must return false.
            update(new List<DEVICE_INFO> { device_info("127.0.0.2", devices.dev2.addr) }, p => removed_in_transfer.Add(manage.remove_file_buff(file)));

            Assert.NotEmpty(removed_in_transfer);
            Assert.DoesNotContain(true, removed_in_transfer);
            // The buffer must still be cached after the update, and removing it through the list
            // call must drop it.
            Assert.True(Fs_agency.Fs_agencySingle.file_buff_list.ContainsKey(file));
            manage.remove_file_buff_list(new List<string> { file });
            Assert.False(Fs_agency.Fs_agencySingle.file_buff_list.ContainsKey(file));
        }

        [Fact]
        public void Received_packets_of_wrong_length_or_unknown_code_are_ignored()
        {
            // RE_BUFF_Modify_V10 must give null for a null buffer, for a length longer than the
            // buffer and for zero, and otherwise the first len bytes, here { 1, 2 }.
            Assert.Null(Protocol.RE_BUFF_Modify_V10(null, 4));
            Assert.Null(Protocol.RE_BUFF_Modify_V10(new byte[4], 5));
            Assert.Null(Protocol.RE_BUFF_Modify_V10(new byte[4], 0));
            Assert.Equal(new byte[] { 1, 2 }, Protocol.RE_BUFF_Modify_V10(new byte[] { 1, 2, 3 }, 2));

            // Three bad packets: one too short, one with function byte 0x09, and one with command
            // 0x7E; the manager must log that last one as code 126 and still answer dev2
            // afterwards.
            send_to_manage(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3, 4, 0x09, 0x01, 0, 0 }, new byte[] { 1, 2, 3, 4, 0x01, 0x7E, 0, 0 });
            // The log is written on the manager's receive path, so the test polls for the entry
            // for up to WAIT before asserting on it.
            SpinWait.SpinUntil(() => File.Exists(ManagerCenter.IO.LogWrite.log_path) && File.ReadAllText(ManagerCenter.IO.LogWrite.log_path).Contains("指令码126"), WAIT);
            Assert.Contains("指令码126", File.ReadAllText(ManagerCenter.IO.LogWrite.log_path));
            Assert.True(developer("127.0.0.2", devices.dev2.addr, "123456"));
        }
    }
}
