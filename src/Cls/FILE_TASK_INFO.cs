/*
 * Groups one FileTask with its finish and progress callbacks.
 */
namespace VS802_Update.Cls
{
    /// <summary>
    /// 文件升级任务信息
    /// </summary>
    public class FILE_TASK_INFO
    {
        public FileTask task;
        public FileTask.FileTask_Finish_Delegate finish_callback;
        public FileTask.FileTask_Progress_Delegate progress_callback;
    }
}
