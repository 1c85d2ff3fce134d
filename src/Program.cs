/*
 * Checks for a required launch argument, updates files in the program's directory from a server,
 * then starts the program named by that argument. updateVersion reads config.ini for the
 * url_version address and downloads version_server.ini from it. It compares each entry there with
 * the same key in the local version.ini, downloads the files whose server version is newer, and
 * then copies the server list over version.ini. readConfigFile turns key=value lines into a
 * Hashtable for every file read. Every failure is reported in a message box.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Collections;

namespace startapp
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main(string[] args)
        {
            // Without an argument there is no program to start, so the update step is not run
            // either.
            if (args.Length == 0) 
            {
                showError("调用参数不正确。");
                return;
            }

            // Every failure inside the update only shows a message and returns, so the target
            // program is still started when updating fails or is skipped.
            updateVersion();

            // The module's full path minus its file name leaves the directory with its trailing
            // separator, for example "C:\app\startapp.exe" minus "startapp.exe" gives "C:\app\".
            string pathRoot = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            string pathStart = pathRoot.Substring(0, pathRoot.Length - System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].Name.Length);
            try
            {
                // args[0] is appended directly to that directory, so it is a path relative to it,
                // and the started process gets the single argument "start".
                System.Diagnostics.Process.Start(pathStart + args[0], "start");
            }
            catch (Exception e)
            {
                showError(e.Message);
            }
        }

        private static void updateVersion() 
        {
            string itemVersionService = "";
            string itemVersionLocal = "";
            string itemKey = "";
            string urlDownload = "";

            Hashtable configTable;
            Hashtable versionServerTable;
            Hashtable versionTable;
            IDictionaryEnumerator enumeratorVersionItem;
            Version versionService;
            Version versionLocal;

            string pathRoot = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            string pathStart = pathRoot.Substring(0, pathRoot.Length - System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].Name.Length);
            string fileConfig = pathStart + "config.ini";
            string fileVersionServer = pathStart + "version_server.ini";

            // readConfigFile returns null after it has already shown its own message, so this only
            // returns.
            configTable = readConfigFile(fileConfig);
            if (configTable == null)
            {
                return;
            }
            if (!configTable.ContainsKey("url_version"))
            {
                showError("配置文件 config.ini 不正确，缺少 url_version 项。");
                return;
            }

            //下载所有需要更新的文件
            if (!downloadFile((string)configTable["url_version"], fileVersionServer))
            {
                showError("下载版本文件 " + (string)configTable["url_version"] + " 失败。");
                return;
            }
            // The server list is read back from the copy that was just downloaded. A missing local
            // version.ini also stops the update here.
            versionServerTable = readConfigFile(pathStart + "version_server.ini");
            versionTable = readConfigFile(pathStart + "version.ini");

            if (versionServerTable == null || versionTable == null)
            { 
                return;
            }

            urlDownload = (string)versionServerTable["url_download"];
            enumeratorVersionItem = versionServerTable.GetEnumerator();
            while (enumeratorVersionItem.MoveNext())
            {
                // Each remaining key is a file path relative to the program directory, and its
                // value is that file's version.
                itemKey = (string)enumeratorVersionItem.Key;

                //跳过 url_download 与 start_exe
                if (itemKey.Equals("url_download") || itemKey.Equals("start_exe"))
                {
                    continue;
                }

                //文件必须位于程序目录之内
                if (!isInsideFolder(pathStart, itemKey))
                {
                    continue;
                }

                itemVersionService = (string)enumeratorVersionItem.Value;
                // A file missing from version.ini gets the local version "". That never parses as
                // a Version, and any non-empty server version sorts after it, so the file is
                // downloaded.
                if (versionTable.ContainsKey(itemKey))
                {
                    itemVersionLocal = (string)versionTable[itemKey];
                }
                else
                {
                    itemVersionLocal = "";
                }

                //两个版本号都可解析时按版本号比较（1.10 新于 1.9），否则按字符串比较
                if (Version.TryParse(itemVersionService, out versionService) && Version.TryParse(itemVersionLocal, out versionLocal)
                    ? versionService.CompareTo(versionLocal) > 0
                    : itemVersionService.CompareTo(itemVersionLocal) > 0)
                {
                    // The first failed download ends the update. Files already replaced stay in
                    // place, and version.ini is left unchanged, so the next run compares against
                    // the old versions again.
                    if (!downloadFile(urlDownload + itemKey, pathStart + itemKey))
                    {
                        showError("新版本文件 " + itemKey + " 下载失败，请确保该文件程序不在运行状态。");
                        return;
                    }
                }
            }
            // This runs only after every needed download has succeeded, and it records the server
            // versions as the installed ones, overwriting the old version.ini.
            File.Copy(pathStart + "version_server.ini", pathStart + "version.ini", true);
        }

        #region 文件操作
        /// <summary>
        /// 读取 Ini 格式的配置文件。
        /// </summary>
        /// <param name="FileName">配置文件</param>
        /// <returns>配置项</returns>
        private static Hashtable readConfigFile(string FileName)
        {
            // Hashtable.Add throws on a repeated key. The catch below then turns that into an
            // error message and a null result for the whole file.
            Hashtable myConfigTable = new Hashtable();
            int iposSeparator = 0;
            string strReadLine = "";
            string keyItemName = "";
            string keyItemValue = "";

            StreamReader reader = null;
            //open the file for read
            try
            {
                if (!File.Exists(FileName))
                {
                    showMessage("配置文件 " + FileName + " 不存在，请检查。");
                    return null; //file not exist
                }

                reader = File.OpenText(FileName);
                while (reader.Peek() >= 0) //没到文件尾
                {
                    strReadLine = reader.ReadLine();
                    // Only the first '=' splits the line, so "a = b=c" gives key "a" and value
                    // "b=c". Lines without '=' or starting with it are ignored.
                    iposSeparator = strReadLine.IndexOf("=");
                    if (iposSeparator > 0 && iposSeparator < strReadLine.Length)
                    {
                        keyItemName = strReadLine.Substring(0, iposSeparator).Trim();
                        keyItemValue = strReadLine.Substring(iposSeparator + 1).Trim();
                        if (keyItemName != "")
                        {
                            myConfigTable.Add(keyItemName, keyItemValue);
                        }
                    }
                }
                return myConfigTable;
            }
            catch (Exception e)
            {
                showError(e.Message);
                return null;
            }
            finally
            {
                // The reader is closed on every path, including the early null return and an
                // exception.
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }
        /// <summary>
        /// 判断相对路径是否位于指定目录之内
        /// </summary>
        private static bool isInsideFolder(string basePath, string relativePath)
        {
            try
            {
                string fullBase = Path.GetFullPath(basePath);
                // The trailing separator stops "C:\app" from matching a path such as
                // "C:\app2\x.exe" as a prefix.
                if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    fullBase += Path.DirectorySeparatorChar;
                }
                // GetFullPath resolves ".." segments, so a key like "..\x.exe" lands outside the
                // base folder and is rejected. An invalid path throws and is treated as outside.
                string fullPath = Path.GetFullPath(basePath + relativePath);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 下载文件
        /// </summary>
        private static bool downloadFile(string urlFile, string localPath)
        {
            try
            {
                // GetResponse throws on an error status, so HTTP failures, network errors and a
                // locked target file all end in the catch and return false.
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(urlFile);
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                long totalBytes = res.ContentLength;

                using (Stream st = res.GetResponseStream())
                using (Stream so = new FileStream(localPath, FileMode.Create))
                {
                    long totalDownloadedByte = 0;
                    byte[] by = new byte[1024];
                    int osize = st.Read(by, 0, by.Length);
                    while (osize > 0)
                    {
                        totalDownloadedByte = osize + totalDownloadedByte;
                        // Pumps pending window messages between 1024-byte chunks.
                        Application.DoEvents();
                        so.Write(by, 0, osize);
                        osize = st.Read(by, 0, by.Length);
                    }

                    so.Close();
                    st.Close();
                }
            }
            catch (Exception e)
            {
                showError(e.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region 通用函数
        /// <summary>
        /// Used only when a configuration file does not exist.
        /// </summary>
        private static void showMessage(string strMessage)
        {
            MessageBox.Show(strMessage, "系统信息提示...", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        }

        private static void showError(string strMessage)
        {
            MessageBox.Show(strMessage, "系统信息提示...", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
        #endregion
    }
}
