/*
 * Holds one device's answer to a search; Program copies its address, IP, model, code, software
 * version and protocol into a DEVICE_INFO for updating.
 */
namespace VS802_Update.Cls
{
    /// <summary>
    /// 查询到的设备信息
    /// </summary>
    public class DEVICE_BASE_INFO
    {
        public string dest_ip;
        public byte[] dest_addr;
        public string dev_model;
        public string sec_code;
        public string software_version;
        public string hardware_version;
        public string mcu_version;
        public string mac;
        public string protocol;
        public string comments;
        public string android_version;
        public int search_version;
    }
}
