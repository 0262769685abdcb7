/*
 * Unpacks an embedded resource into a temp folder named after the running assembly, runs a bundled
 * dependency installer silently, then starts the client executable from that folder. A named mutex
 * lets only one copy of the loader proceed at a time. Extraction is skipped when the folder
 * already exists. The resource is copied to a temp file and then read through a GZip stream as a
 * series of records, each holding a name length, the name, a size and the file bytes. Errors are
 * logged to a temp log file and shown in a message box, and the extract folder is then deleted so
 * the next run extracts again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace StandaloneLoader
{
    class Program
    {
        private const string ZIP_FILE_NAME_PREFIX = "eltadorData_";
        private const string TARGET_NAME = "EltadorStandalone";
        private const string ELTADOR_CLIENT_NAME = "EltadorClient.exe";
        private const string ELTADOR_DEPENDENCY_INSTALLER_NAME = "Eltador-Dependency-Setup.exe";
        /// <summary>
        /// The mutex is named after the executing assembly, so every process started from the same
        /// assembly competes for the same system mutex.
        /// </summary>
        private static Mutex s_singleInstanceMutex = new Mutex(initiallyOwned: false, name: Assembly.GetExecutingAssembly().GetName().Name);

        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[8192];
            int bytesRead;
            // Read returns 0 only at end of stream, which ends the copy.
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Reads until count bytes are in the buffer or the stream ends, as a single Read may return
        /// fewer bytes than asked. Returns the number of bytes read.
        /// </summary>
        private static int ReadFully(Stream input, byte[] buffer, int count)
        {
            int total = 0;
            int bytesRead;
            while (total < count && (bytesRead = input.Read(buffer, total, count - total)) > 0)
            {
                total += bytesRead;
            }
            return total;
        }

        /// <summary>
        /// DecompressFile is called until it returns false, which happens only when fewer than 4
        /// bytes remain at the start of a record.
        /// </summary>
        private static void DecompressToDirectory(string sCompressedFile, string sDir)
        {
            // Decompress to temp directory
            using (var vFileStreamIn = new FileStream(sCompressedFile, FileMode.Open, FileAccess.Read, FileShare.None))
            using (var vZipStream = new GZipStream(vFileStreamIn, CompressionMode.Decompress, true))
            {
                while (DecompressFile(sDir, vZipStream));
            }
        }

        /// <summary>
        /// Reads one record: a 4-byte name length in characters, that many 2-byte UTF-16
        /// characters, an 8-byte file size, then exactly that many bytes of content. It returns
        /// true after the file is written.
        /// </summary>
        private static bool DecompressFile(string sDir, GZipStream zipStream)
        {
            var bytes = new byte[4];
            if (ReadFully(zipStream, bytes, 4) < 4)
            {
                return false;
            }
            // BitConverter uses the machine's byte order, little-endian on x86 and x64. For
            // example, bytes 05 00 00 00 give a 5-character name, which occupies the next 10
            // bytes.
            var nFileNameLength = BitConverter.ToInt32(bytes, 0);

            bytes = new byte[2];
            var sFileName = new StringBuilder();
            for (var i = 0; i < nFileNameLength; ++i)
            {
                ReadFully(zipStream, bytes, 2);
                sFileName.Append(BitConverter.ToChar(bytes, 0));
            }
            var sCompleteFileName = sFileName.ToString();

            bytes = new byte[8];
            ReadFully(zipStream, bytes, 8);
            var nFileSize = BitConverter.ToInt64(bytes, 0);

            var targetFile = Path.Combine(sDir, sCompleteFileName);
            // The name may contain subfolders such as "Bin64\...", so missing intermediate
            // directories are created before the file is opened.
            var sTargetDir = Path.GetDirectoryName(targetFile);
            if (!Directory.Exists(sTargetDir))
            {
                Directory.CreateDirectory(sTargetDir);
            }
            var nRealFileSize = nFileSize;
            using (var vTargetFile = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                const int BUFFER_SIZE = 2 * 1024 * 1024; // 2MB
                bytes = new byte[BUFFER_SIZE];
                while (nRealFileSize > 0)
                {
                    // Math.Min keeps the requested count within the buffer and within int range.
                    // For example, a size of 5,000,000 reads 2,097,152, then 2,097,152, then the
                    // remaining 805,696 bytes. Shorter reads simply loop again.
                    int bytesRead = zipStream.Read(bytes, 0, (int)Math.Min(nRealFileSize, BUFFER_SIZE));
                    // If the stream ends before the stated size, the file is left short and the
                    // next record read finds no header.
                    if (bytesRead == 0)
                        break; // EOF
                    nRealFileSize -= bytesRead;
                    vTargetFile.Write(bytes, 0, bytesRead);
                }
            }
            return true;
        }

        private static void WriteResourceOut(string filePath, string resourcePath)
        {
            // Copies the named manifest resource to filePath, replacing any existing file there.
            using (Stream inputStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath),
                          outputStream = File.Create(filePath))
            {
                CopyStream(inputStream, outputStream);
            }
        }

        private static void Log(string msg)
        {
            // Each call opens the log, appends one timestamped line and closes it, creating the
            // file if it is absent.
            System.IO.StreamWriter file = System.IO.File.AppendText(Path.Combine(Path.GetTempPath(), "EltadorStandaloneLoader.log"));
            try
            {
                file.WriteLine(DateTime.Now + ": " + msg);
            }
            finally
            {
                file.Close();
            }
        }

        static void Main(string[] args)
        {
            string tempFolderPath = System.IO.Path.GetTempPath();
            var tempExtractToPath = tempFolderPath + @"\" + TARGET_NAME + "_" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            bool ownsMutex = false;
            try
            {
                // A zero timeout tests the mutex without blocking. A second instance logs and
                // exits at once.
                if (!s_singleInstanceMutex.WaitOne(0))
                {
                    Log("Another instance of " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " is already running. Exiting...");
                    return;
                }
                // Tracked so that ReleaseMutex in the finally block runs only when this process
                // actually acquired the mutex.
                ownsMutex = true;

                // An existing folder is taken as a complete extraction. The catch block deletes
                // the folder after a failure so that a broken extraction is not reused.
                if (Directory.Exists(tempExtractToPath))
                {
                    Log("Skipping data extraction because folder '" + tempExtractToPath + "' already exists.");
                }
                else
                {        
                    //Create tmp file name
                    var zipPath = Path.Combine(tempFolderPath, ZIP_FILE_NAME_PREFIX + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

                    //Extract embedded zipfile 
                    WriteResourceOut(zipPath, "EltadorLoader.Resources.StandaloneData");

                    //Extract zipfile
                    var sa = new StandaloneZip(zipPath);
                    Log("Extracting data to " + tempExtractToPath);
                    sa.ExtractTo(tempExtractToPath);

                    //delete temp zip
                    File.Delete(zipPath);
                }

                //setup EltadorClient Executable path
                var exePath = tempExtractToPath + @"\Bin64\" + ELTADOR_CLIENT_NAME;

                //Install Eltador dependencies
                var eltadorDependencyInstaller = tempExtractToPath + @"\" + ELTADOR_DEPENDENCY_INSTALLER_NAME;
                Log("Starting eltadorDependencyInstaller (" + eltadorDependencyInstaller + ")");
                // The switches run the installer without UI. Waiting for it to exit ensures the
                // dependencies are in place before the client starts.
                var installerProc = Process.Start(eltadorDependencyInstaller, "/VERYSILENT /SUPPRESSMSGBOXES");
                installerProc.WaitForExit();

  
                //start Eltador
                Log("Starting " + ELTADOR_CLIENT_NAME + " (" + exePath + ")");
                // The client is not waited for. The loader then exits and releases the mutex, so a
                // new loader can run while the client is still open.
                Process.Start(exePath);
            }
            catch (Exception ex)
            {
                Log(ex.ToString());

                MessageBox.Show("Sorry, your Eltador Client was unable to start. Here is some more information about the error: \n\n" + ex, "Something went wrong ...", MessageBoxButtons.OK, MessageBoxIcon.Error);

                //Delete temp folder
                if (Directory.Exists(tempExtractToPath))
                {
                    // A failed delete, for example when files are still locked, is ignored so the
                    // error handling itself cannot throw.
                    try
                    {
                        Directory.Delete(tempExtractToPath, recursive: true);
                    }
                    catch(Exception)
                    {
                        // couldn't delete folder. 
                        //Nothing to do
                    }
                }
            }
            finally
            {
                if (ownsMutex)
                {
                    s_singleInstanceMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Wraps a path to the temp archive. ExtractTo logs around the static DecompressToDirectory
        /// of the enclosing class.
        /// </summary>
        public class StandaloneZip
        {
            readonly string m_zipPath;

            public StandaloneZip(string zipPath)
            {
                m_zipPath = zipPath;
            }

            public void ExtractTo(string extractToPath)
            {
                Log("Starting decompression");
                DecompressToDirectory(m_zipPath, extractToPath);
                Log("Finished");
            }
        }
    }
}
