/*
 * Describes one device to be updated: where to reach it, the model, code, version and protocol to
 * send, plus its state, result, progress and retry count.
 */
namespace VS802_Update.Cls
{
    /// <summary>
    /// 待升级设备信息
    /// </summary>
    public class DEVICE_INFO
    {
        /// <summary>
        /// Four bytes, matching the 4-byte CID that creat_head copies into every packet header.
        /// </summary>
        public byte[] cid = new byte[4];       //升级时分配
        public byte[] dest_addr;
        public string dest_ip;
        public string dev_model;
        public string sec_code;
        public string version;
        public string protocol;
        public ushort local_port;
        public DEVICE_STATE stat;
        public bool result;
        public int progress;
        public int try_count;
    }
}
