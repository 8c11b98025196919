/*
 * Lets two instances of this window, sharing the same title, pass a scan's ini path between them.
 * An instance started with a setting app path finds the already-open window by that title and
 * sends it the ini path through WM_COPYDATA. An instance started with a result path hooks its
 * window procedure and starts a scan. When the hook receives the ini path, the processor copies or
 * moves the scanned files beside the result file. The first image's new path is then written into
 * that result file and the window closes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ScanSnapProcessor;

namespace LinkUnitySS
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        private ScanSnapProcessor.ScanSnapProcessor processor = new ScanSnapProcessor.ScanSnapProcessor();

        public MainWindow()
        {
            InitializeComponent();

            // ScanSnap Managerから起動された場合、スキャン待ちのウィンドウへiniファイルのパスを送信
            // (自分のウィンドウが作られる前に検索する)
            string iniPath = ScanSnapProcessor.ScanSnapProcessor.SettingAppPath;
            if (iniPath != null)
            {
                IntPtr hWnd = ImageConnection.FindWindow(null, Title);
                ScanSnapProcessor.ScanSnapProcessor.COPYDATASTRUCT cd = new ScanSnapProcessor.ScanSnapProcessor.COPYDATASTRUCT();
                cd.lpData = Marshal.StringToHGlobalUni(iniPath);
                // The byte count includes the terminating null: a 10-character path gives (10 + 1)
                // * 2 = 22 bytes of UTF-16.
                cd.cbData = (iniPath.Length + 1) * 2;
                ImageConnection.SendMessage(hWnd, ScanSnapProcessor.ScanSnapProcessor.WM_COPYDATA, 0, ref cd);
                // SendMessage returns only after the receiving window has processed the message,
                // so the buffer is freed only after the receiver has read the string.
                Marshal.FreeHGlobal(cd.lpData);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 呼び出し元から起動された場合以外は終了
            if (ScanSnapProcessor.ScanSnapProcessor.ResultPath == null)
            {
                Close();
                return;
            }

            // WM_COPYDATAを受け取るフックを追加し、スキャン開始
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
            // The hook is attached before the scan starts so that a reply arriving during the scan
            // is not missed; any non-zero scan result closes the window.
            if (processor.ExecuteScan() != 0)
            {
                Close();
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == ScanSnapProcessor.ScanSnapProcessor.WM_COPYDATA)
            {
                // iniファイルのパスを取得
                ScanSnapProcessor.ScanSnapProcessor.COPYDATASTRUCT cd = Marshal.PtrToStructure<ScanSnapProcessor.ScanSnapProcessor.COPYDATASTRUCT>(lParam);
                string iniPath = Marshal.PtrToStringUni(cd.lpData);

                // 結果ファイルのフォルダへコピー/移動し、最初のファイルのパスを結果ファイルに書き込む
                string resultPath = ScanSnapProcessor.ScanSnapProcessor.ResultPath;
                string destFolderPath = Path.GetDirectoryName(resultPath);
                if (processor.CopyFile(iniPath, destFolderPath))
                {
                    string imageFilePath = Path.Combine(destFolderPath, Path.GetFileName(ScanSnapProcessor.ScanSnapProcessor.GetImageFilePath(iniPath)));
                    File.WriteAllText(resultPath, imageFilePath);
                }
                // The message is marked handled and the window closes whether or not the copy
                // succeeded; on failure the result file is simply not written.
                handled = true;
                Close();
            }
            return IntPtr.Zero;
        }
    }
}
