namespace VS802_Update.Cls
{
    /// <summary>
    /// 查询地址
    /// </summary>
    public class DEVICE_ADDR
    {
        /// <summary>
        /// Request headers copy exactly six bytes of an address into bytes 8-13.
        /// </summary>
        public byte[] addr;             //设备地址, FF FF FF FF FF FF 为全部设备
        public int search_version;      //查询协议版本
    }
}
