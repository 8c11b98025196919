/*
 * Drives an external scanning application through Windows messages and handles the image files it
 * reports in an INI result file. ExecuteScan finds the application's main window by class name. If
 * the window is missing, it launches the executable registered under the App Paths registry key,
 * which GetScanSnapManagerPath reads. It then sends three WM_COPYDATA messages through
 * SendCommandToScanSnap: a notify packet with mode 0, a scan packet, and a notify packet with mode
 * 1. GetImageFilePath and CopyFile read the INI file through the kernel32 profile functions,
 * returning the first listed file or copying or moving every listed file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;

namespace ScanSnapProcessor
{
    /// <summary>
    /// FindWindow returns IntPtr.Zero when no window matches; with a null window name it matches on
    /// the class name alone.
    /// </summary>
    public class ImageConnection
    {
        [DllImport("USER32.dll")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, uint wParam, ref ScanSnapProcessor.COPYDATASTRUCT lParam);

    }

    public class ScanSnapProcessor
    {
        /// <summary>
        /// Managed mirror of the Win32 copy-data block: dwData carries the command code, cbData the
        /// byte count and lpData the unmanaged buffer the receiving window reads.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// With Pack 4 and Win32 BOOL marshaling this lays out as a 4-byte int and a 4-byte BOOL, 8
        /// bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SS_SCAN
        {
            public int Mode;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ScanningSide;
        }

        /// <summary>
        /// Marshal.SizeOf gives 4 bytes of Mode plus 255 bytes of AppName, 259, rounded up to 260
        /// by the 4-byte packing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct SS_NOTIFY
        {
            public int Mode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            public byte[] AppName;
        };

        static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public const int WM_COPYDATA = 0x4a;

        [DllImport("User32.dll")]
        public static extern int SendMessage(
          IntPtr hWnd,
          uint Msg,
          uint wParam,
          ref COPYDATASTRUCT lParam);

        [DllImport("advapi32.dll")]
        public static extern int RegOpenKeyEx(
        UIntPtr hKey,    // 開くサブキーのあるキーのハンドル
        string lpSubKey,  // 開くサブキー
        uint ulOptions, // オプション
        uint samDesired, // セキュリティのアクセス権
        out UIntPtr phkResult    // サブキーへのハンドル
        );

        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(
            UIntPtr hKey,                      // キーのハンドル
            String lpValueName,        // 値の名前
            IntPtr lpReserved,         // 予約
            out UInt32 lpType,         // 値の型
            StringBuilder lpData,  // 値のデータ
            ref UInt32 lpcbData        // データのサイズ
        );

        /// <summary>
        /// The LPStr attribute marshals the buffer as ANSI; when the key is absent the default
        /// string, here always "", is copied instead.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            [param: MarshalAs(UnmanagedType.LPStr)]StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName
         );

        /// <summary>
        /// Returns nDefault when the key is missing, which CopyFile relies on to detect an empty or
        /// absent FileCount.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetPrivateProfileInt(
            string lpAppName,
            string lpKeyName,
            int nDefault,
            string lpFileName
         );

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(
             UIntPtr hKey         // 閉じるキーのハンドル
         );

        /// <summary>
        /// Static so startup code can set them before any ScanSnapProcessor instance exists.
        /// </summary>
        public static string ResultPath { get; set; }
        public static string SettingAppPath { get; set; }

        /// <summary>
        /// Builds the payload for the given command code, sends it and frees it. Codes other than 2
        /// and 3 leave lpData at IntPtr.Zero and cbData at 0, so an empty message is sent.
        /// </summary>
        private static int SendCommandToScanSnap(IntPtr hWnd, int dwData, int mode)
        {
            try
            {
                // 転送データの作成
                COPYDATASTRUCT cd = new COPYDATASTRUCT();
                cd.dwData = (IntPtr)dwData;
                switch (dwData)
                {
                    case 2:
                        SS_NOTIFY notify = new SS_NOTIFY();
                        notify.Mode = mode;
                        // Allocating the full 255 bytes keeps the array length equal to SizeConst,
                        // as the marshaler requires.
                        notify.AppName = new byte[255];
                        byte[] name = System.Text.Encoding.ASCII.GetBytes("LinkUnitySS");
                        // "LinkUnitySS" fills bytes 0 to 10; bytes 11 to 254 stay zero, so the
                        // name ends with a NUL.
                        System.Array.Copy(name, notify.AppName, name.Length);
                        cd.lpData = Marshal.AllocCoTaskMem(Marshal.SizeOf(notify));
                        Marshal.StructureToPtr(notify, cd.lpData, true);
                        cd.cbData = Marshal.SizeOf(notify);
                        break;
                    case 3:
                        SS_SCAN scan = new SS_SCAN();
                        scan.Mode = 0;
                        scan.ScanningSide = true;
                        cd.lpData = Marshal.AllocCoTaskMem(Marshal.SizeOf(scan));
                        Marshal.StructureToPtr(scan, cd.lpData, true);
                        cd.cbData = Marshal.SizeOf(scan);
                        break;
                }
                // 転送
                int rc = ScanSnapProcessor.SendMessage(hWnd, WM_COPYDATA, 0, ref cd);
                // Freeing right after SendMessage is possible because SendMessage returns only
                // once the receiving window has processed the message.
                Marshal.FreeCoTaskMem(cd.lpData);

                return rc;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns -1 after showing a message box when no window can be found even after a launch
        /// attempt, otherwise 0.
        /// </summary>
        public int ExecuteScan()
        {
            // ScanSnap Mangerのメインウィンドウのハンドルを取得
            IntPtr hWnd = ImageConnection.FindWindow("ScanSnap Manager MainWndClass", null);
            if (hWnd == IntPtr.Zero)
            {
                string scanSnapManagerPath = GetScanSnapManagerPath();
                if (!string.IsNullOrEmpty(scanSnapManagerPath))
                {
                    // WaitForInputIdle blocks until the new process waits for input, giving its
                    // main window time to exist before the second lookup.
                    Process.Start(scanSnapManagerPath).WaitForInputIdle();
                    hWnd = ImageConnection.FindWindow("ScanSnap Manager MainWndClass", null);
                }
                if (hWnd == IntPtr.Zero)
                {
                    System.Windows.MessageBox.Show("FindWindowに失敗しました。");
                    return -1;
                }
            }

            // 連携元アプリケーション情報の送信
            // ScanMode：読み取り側 > 片面／両面 > モード > 解像度
            SendCommandToScanSnap(hWnd, 2, 0);
            // スキャン開始を送信
            SendCommandToScanSnap(hWnd, 3, 0);
            // 連携元アプリケーション情報の送信
            // ScanMode：読み取り側 > 片面／両面 > モード > 解像度
            SendCommandToScanSnap(hWnd, 2, 1);
            // The three sends run in a fixed order: notify with mode 0, scan, notify with mode 1.
            // Their return codes are not examined.
            return 0;
        }

        /// <summary>
        /// Reads the unnamed default value of the App Paths key under HKEY_LOCAL_MACHINE. Returns
        /// null when the key cannot be opened or the value cannot be read.
        /// </summary>
        private string GetScanSnapManagerPath()
        {
            // PfuSsMon.exe の場所を見つける
            string keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\PfuSsMon.exe";
            UIntPtr key;
            UInt32 KEY_READ = 0x20019;     // Readアクセス

            // レジストリキーのオープン
            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, keyName, 0, KEY_READ, out key) == 0)
                                                                                                  // ERROR_SUCCESS であれば、次の操作へ
            {
                // The same 1024 serves as the buffer capacity and as the in/out size passed to
                // RegQueryValueEx, which overwrites it with the size actually stored.
                UInt32 MAX_PATH = 1024;
                UInt32 regType;
                string scanSnapManagerPath = null;
                StringBuilder appPath = new StringBuilder((int)MAX_PATH);

                // レジストリの値を取得
                if (RegQueryValueEx(key, "", IntPtr.Zero, out regType, appPath, ref MAX_PATH) == 0)
                                                                                                         // ERROR_SUCCESS であれば、値を取得
                {
                    scanSnapManagerPath = appPath.ToString();
                }

                // レジストリキーのクローズ
                RegCloseKey(key);

                // The key is closed on this path whether or not the query succeeded.
                return scanSnapManagerPath;
            }
            return null;
        }

        /// <summary>
        /// Returns the FILES/File1 entry, or an empty string when it is missing; the 260-character
        /// buffer truncates longer values.
        /// </summary>
        public static string GetImageFilePath(string iniFilePath)
        {
            // iniファイル解析
            StringBuilder iniKeyValue = new StringBuilder(260);
            GetPrivateProfileString("FILES", "File1", "", iniKeyValue, (uint)iniKeyValue.Capacity, iniFilePath);

            return iniKeyValue.ToString();
        }

        /// <summary>
        /// Returns false when FileCount is 0 or missing, otherwise true after every entry is
        /// handled. An exception from Move or Copy stops the loop and leaves earlier files already
        /// transferred.
        /// </summary>
        public bool CopyFile(string iniFilePath, string destFolderPath)
        {
            StringBuilder iniKeyValue = new StringBuilder(260);
            bool moveFile = false;

            // Applicationの値を参照し、ScanSnap Managerで読み込んだ場合はファイルを移動する。
            GetPrivateProfileString("INFO", "Application", "", iniKeyValue, (uint)iniKeyValue.Capacity, iniFilePath);
            string Application = iniKeyValue.ToString();
            // Manager output is moved and Organizer output is copied; any other Application value
            // also copies, because moveFile starts false.
            if (Application.Contains("ScanSnap Manager"))
            {
                moveFile = true;
            }
            else if (Application.Contains("ScanSnap Organizer"))
            {
                moveFile = false;
            }

            // ファイル数の取得
            uint fileCount = GetPrivateProfileInt("FILES", "FileCount", 0, iniFilePath);
            if (fileCount == 0)
            {
                return false;
            }

            // iniファイルよりファイル名を取得し、コピー/移動
            for (int i = 1; i <= fileCount; i++)
            {
                string label = "File" + i;
                // The buffer is cleared before each read so every path starts from an empty
                // buffer.
                iniKeyValue.Remove(0, iniKeyValue.Length);
                GetPrivateProfileString("FILES", label, "", iniKeyValue, (uint)iniKeyValue.Capacity, iniFilePath);
                string srcPath = iniKeyValue.ToString();

                string fileName = Path.GetFileName(srcPath);
                // Only the file name is kept, so File2 = C:\scan\a.pdf with destFolderPath D:\out
                // becomes D:\out\a.pdf.
                string destPath = Path.Combine(destFolderPath, fileName);

                if (moveFile)
                {
                    File.Move(srcPath, destPath);
                }
                else
                {
                    // Copy overwrites an existing destination, while File.Move above throws if the
                    // destination already exists.
                    File.Copy(srcPath, destPath, true);
                }
            }
            return true;
        }
    }
}
