namespace VS802_Update.Cls
{
    /// <summary>
    /// 设备升级状态
    /// </summary>
    public enum DEVICE_STATE
    {
        /// <summary>
        /// First member, so a new DEVICE_INFO's stat starts as idle.
        /// </summary>
        DEVICE_IDLE,                //空闲
        DEVICE_UPDATE_ING,          //升级中
        DEVICE_UPDATE_FINISH,       //升级完成
    }
}
