/*
 * Caches file contents in memory keyed by local path, behind one shared instance that
 * CreateInstance sets and that DeviceTask and FileTask read through get_file_buff. A file is read
 * on first request and kept until remove_file_buff drops it.
 */
using System.Collections.Generic;
using System.IO;

namespace VS802_Update.Cls
{
    /// <summary>
    /// 升级文件缓存, 以本地路径为键
    /// </summary>
    public class Fs_agency
    {
        public static Fs_agency Fs_agencySingle;

        public Dictionary<string, byte[]> file_buff_list = new Dictionary<string, byte[]>();

        public static void CreateInstance()
        {
            Fs_agencySingle = new Fs_agency();
        }

        /// <summary>
        /// 读取文件到缓存
        /// </summary>
        /// <param name="files"></param>
        public void creat_file_buff_list(List<string> files)
        {
            lock (file_buff_list)
            {
                foreach (string file in files)
                {
                    // A path already cached is not read again, so repeated paths cost nothing.
                    if (!file_buff_list.ContainsKey(file))
                    {
                        file_buff_list[file] = File.ReadAllBytes(file);
                    }
                }
            }
        }

        /// <summary>
        /// 释放文件缓存
        /// </summary>
        /// <param name="file_name"></param>
        public void remove_file_buff(string file_name)
        {
            lock (file_buff_list)
            {
                file_buff_list.Remove(file_name);
            }
        }

        /// <summary>
        /// 获取文件内容, 已释放的文件重新读取
        /// </summary>
        /// <param name="file_name"></param>
        /// <returns></returns>
        public byte[] get_file_buff(string file_name)
        {
            lock (file_buff_list)
            {
                // The same lock is taken again inside creat_file_buff_list; C# locks are
                // reentrant, so this does not block.
                creat_file_buff_list(new List<string> { file_name });
                return file_buff_list[file_name];
            }
        }
    }
}
