/*
 * Tests the scan processor with xUnit. Each test gets its own random temp folder, created when the
 * test class is instantiated and deleted recursively in Dispose. WriteScan builds a scan folder
 * holding an ini file and two images whose text is the scan name plus an index, so copies can be
 * told apart. The tests check that GetImageFilePath picks the File1 entry and that CopyFile moves
 * files for one application name but copies them for the other. They also check that a zero
 * FileCount copies nothing and that COPYDATASTRUCT marshals with native field offsets.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace ScanSnapProcessorTests
{
    public class ScanSnapProcessorTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // ScanSnap の scan ini と、そこに書かれた 2 つの画像ファイルを作る
        private string WriteScan(string name, string application, int fileCount)
        {
            string scanFolder = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
            // FileCount is written as given, but two File entries are always listed below it. A
            // count of 0 therefore still leaves real files on disk, which must not be touched.
            string ini = "[INFO]\r\nApplication=" + application + "\r\n[FILES]\r\nFileCount=" + fileCount + "\r\n";
            for (int i = 1; i <= 2; i++)
            {
                string imagePath = Path.Combine(scanFolder, "scan" + i + ".jpg");
                File.WriteAllText(imagePath, name + i);
                ini += "File" + i + "=" + imagePath + "\r\n";
            }
            string iniPath = Path.Combine(scanFolder, "scan.ini");
            File.WriteAllText(iniPath, ini);
            return iniPath;
        }

        [Fact]
        public void GetImageFilePathReturnsFile1()
        {
            string iniPath = WriteScan("scan", "ScanSnap Manager", 2);

            // The expected path is the File1 entry, not File2, even though both files exist.
            Assert.Equal(Path.Combine(folder, "scan", "scan1.jpg"), ScanSnapProcessor.ScanSnapProcessor.GetImageFilePath(iniPath));
        }

        [Fact]
        public void CopyFileMovesFromManagerAndCopiesFromOrganizer()
        {
            string managerIni = WriteScan("manager", "ScanSnap Manager", 2);
            string organizerIni = WriteScan("organizer", "ScanSnap Organizer", 2);
            string managerDest = Directory.CreateDirectory(Path.Combine(folder, "managerDest")).FullName;
            string organizerDest = Directory.CreateDirectory(Path.Combine(folder, "organizerDest")).FullName;
            ScanSnapProcessor.ScanSnapProcessor processor = new ScanSnapProcessor.ScanSnapProcessor();

            Assert.True(processor.CopyFile(managerIni, managerDest));
            Assert.True(processor.CopyFile(organizerIni, organizerDest));

            for (int i = 1; i <= 2; i++)
            {
                string fileName = "scan" + i + ".jpg";
                Assert.Equal("manager" + i, File.ReadAllText(Path.Combine(managerDest, fileName)));
                // Scans from the Manager application must be moved, so the source image must be
                // gone.
                Assert.False(File.Exists(Path.Combine(folder, "manager", fileName)));
                Assert.Equal("organizer" + i, File.ReadAllText(Path.Combine(organizerDest, fileName)));
                // Scans from the Organizer application are copied, so the source image stays in
                // place.
                Assert.True(File.Exists(Path.Combine(folder, "organizer", fileName)));
            }
        }

        [Fact]
        public void CopyFileReturnsFalseWhenFileCountIsZero()
        {
            string iniPath = WriteScan("scan", "ScanSnap Manager", 0);
            string dest = Directory.CreateDirectory(Path.Combine(folder, "dest")).FullName;

            Assert.False(new ScanSnapProcessor.ScanSnapProcessor().CopyFile(iniPath, dest));
            // A false result must leave the destination empty and the source image untouched.
            Assert.Empty(Directory.GetFiles(dest));
            Assert.True(File.Exists(Path.Combine(folder, "scan", "scan1.jpg")));
        }

        // WM_COPYDATA の COPYDATASTRUCT は (ULONG_PTR, DWORD, PVOID) の配置で渡す
        [Fact]
        public void CopyDataStructHasNativeLayout()
        {
            ScanSnapProcessor.ScanSnapProcessor.COPYDATASTRUCT cd = new ScanSnapProcessor.ScanSnapProcessor.COPYDATASTRUCT();
            cd.cbData = 8;
            cd.lpData = new IntPtr(0x1234);
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(cd));
            Marshal.StructureToPtr(cd, p, false);

            // On 64-bit, dwData takes bytes 0-7, cbData 8-11, padding 12-15 and lpData 16-23. On
            // 32-bit the offsets are 0, 4 and 8. Both layouts match the IntPtr.Size and 2 *
            // IntPtr.Size offsets read here.
            Assert.Equal(8, Marshal.ReadInt32(p, IntPtr.Size));
            Assert.Equal(cd.lpData, Marshal.ReadIntPtr(p, 2 * IntPtr.Size));
            Marshal.FreeHGlobal(p);
        }
    }
}
