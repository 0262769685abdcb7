using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using StandaloneLoader;
using Xunit;

namespace EltadorLoader.Tests
{
    public class LoaderTests
    {
        private const string DATA_FOLDER_NAME = "EltadorStandalone_EltadorLoader";
        private const string LOG_NAME = "EltadorStandaloneLoader.log";

        private static string NewTempFolder()
        {
            // Format "N" gives 32 hex digits with no hyphens, so each test gets its own empty
            // folder.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Starts the built exe as a user does, with its temp folder set to tempDir.
        private static Process StartLoader(string tempDir)
        {
            // The path is quoted so that spaces in it still make one argument, and UseShellExecute
            // must be false for EnvironmentVariables to be applied.
            var info = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false };
            // Mono's Path.GetTempPath reads TMPDIR, so the loader unpacks and logs under tempDir.
            info.EnvironmentVariables["TMPDIR"] = tempDir;
            // Lets mono resolve Windows-style paths whose case or backslashes differ from the
            // disk.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        // The client stand-in may run on after the loader exits, so its log is polled.
        private static string[] WaitForLines(string file, int count)
        {
            var lines = new string[0];
            // 600 passes of 100 ms allow about 60 seconds; if fewer than count lines appear, the
            // short array is returned and the caller's assertion fails.
            for (var i = 0; i < 600 && lines.Length < count; i++, Thread.Sleep(100))
            {
                if (File.Exists(file))
                {
                    lines = File.ReadAllLines(file);
                }
            }
            return lines;
        }

        private static bool Xdotool(string args)
        {
            var proc = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
            proc.WaitForExit();
            // xdotool search exits non-zero when no window matches.
            return proc.ExitCode == 0;
        }

        // Returns a third of the bytes asked for, as a GZipStream may at the end of its input buffer.
        private class ShortReadGZipStream : GZipStream
        {
            public ShortReadGZipStream(Stream stream) : base(stream, CompressionMode.Decompress) { }

            public override int Read(byte[] array, int offset, int count)
            {
                // Math.Max keeps at least one byte per call: a request for 2 gives 2/3 = 0, which
                // would look like end of stream, so 1 is read instead.
                return base.Read(array, offset, Math.Max(1, count / 3));
            }
        }

        [Fact]
        public void FirstStartUnpacksAndRunsInstallerThenClient_LaterStartSkipsUnpacking()
        {
            var tempDir = NewTempFolder();
            var dataDir = Path.Combine(tempDir, DATA_FOLDER_NAME);
            var clientLog = Path.Combine(dataDir, "Bin64", "started.log");

            Assert.True(StartLoader(tempDir).WaitForExit(60000));
            // The compressed archive in the temp folder must be gone after unpacking.
            Assert.False(File.Exists(Path.Combine(tempDir, "eltadorData_EltadorLoader")));
            // Read without polling, so the installer has finished by the time the loader exits.
            Assert.Equal(new[] { "Eltador-Dependency-Setup.exe /VERYSILENT /SUPPRESSMSGBOXES" }, File.ReadAllLines(Path.Combine(dataDir, "started.log")));
            // The client gets no arguments, so its line is "EltadorClient.exe " and Trim drops the
            // trailing space.
            Assert.Equal("EltadorClient.exe", WaitForLines(clientLog, 1).Single().Trim());

            Assert.True(StartLoader(tempDir).WaitForExit(60000));
            Assert.Contains("Skipping data extraction", File.ReadAllText(Path.Combine(tempDir, LOG_NAME)));
            // The second start appends a second line to the same client log.
            Assert.Equal(2, WaitForLines(clientLog, 2).Length);
        }

        [Fact]
        public void SecondCopyExitsWhileTheMutexIsHeld()
        {
            var log = Path.Combine(Path.GetTempPath(), LOG_NAME);
            // This test uses the real temp folder, so only text written after this point is
            // checked.
            var logLength = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            using (var mutex = new Mutex(false, typeof(Program).Assembly.GetName().Name))
            {
                mutex.WaitOne();
                // A mutex owned by the test thread can be re-entered by that same thread, so Main
                // must run on another thread to see it as held.
                var secondCopy = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
                secondCopy.Start();
                secondCopy.Join();
                mutex.ReleaseMutex();
            }
            Assert.Contains("Another instance of EltadorLoader is already running", File.ReadAllText(log).Substring(logLength));
        }

        [Fact]
        public void FailedStartShowsTheErrorAndDeletesTheDataFolder()
        {
            var tempDir = NewTempFolder();
            var dataDir = Path.Combine(tempDir, DATA_FOLDER_NAME);
            Directory.CreateDirectory(dataDir); // counts as unpacked, but holds no installer

            var loader = StartLoader(tempDir);
            var boxShown = false;
            // Up to 120 waits of 500 ms; pressing Return closes the error box so the loader can
            // exit.
            for (var i = 0; i < 120 && !loader.WaitForExit(500); i++)
            {
                if (Xdotool("search --name \"Something went wrong\""))
                {
                    boxShown = true;
                    Xdotool("key Return");
                }
            }

            Assert.True(loader.HasExited);
            Assert.True(boxShown);
            Assert.Contains("Exception", File.ReadAllText(Path.Combine(tempDir, LOG_NAME)));
            Assert.False(Directory.Exists(dataDir));
        }

        [Fact]
        public void ExtractToWritesEveryRecordByteForByte()
        {
            var tempDir = NewTempFolder();
            var files = new Dictionary<string, byte[]>
            {
                { "a.txt", Encoding.UTF8.GetBytes("first") },
                { "sub/big.bin", new byte[5 * 1024 * 1024 + 3] }, // larger than the 2 MB buffer
                { "b.txt", Encoding.UTF8.GetBytes("after the big one") },
            };
            new Random(1).NextBytes(files["sub/big.bin"]);
            var archive = Path.Combine(tempDir, "archive");
            // Each record is an int32 name length, the name as UTF-16 chars, an int64 byte count
            // and then the bytes.
            using (var writer = new BinaryWriter(new GZipStream(File.Create(archive), CompressionMode.Compress), Encoding.Unicode))
            {
                foreach (var file in files)
                {
                    writer.Write(file.Key.Length);
                    writer.Write(file.Key.ToCharArray());
                    writer.Write((long)file.Value.Length);
                    writer.Write(file.Value);
                }
            }

            new Program.StandaloneZip(archive).ExtractTo(Path.Combine(tempDir, "out"));
            var decompressFile = typeof(Program).GetMethod("DecompressFile", BindingFlags.NonPublic | BindingFlags.Static);
            using (var shortReads = new ShortReadGZipStream(File.OpenRead(archive)))
            {
                // Called repeatedly until it returns false, each time reading from the same
                // stream.
                while ((bool)decompressFile.Invoke(null, new object[] { Path.Combine(tempDir, "short"), shortReads })) { }
            }

            foreach (var file in files)
            {
                Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(tempDir, "out", file.Key)));
                Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(tempDir, "short", file.Key)));
            }
            // Runs only when every assertion passes, because a failed assertion throws before this
            // line.
            Directory.Delete(tempDir, recursive: true);
        }
    }
}
