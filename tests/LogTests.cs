/*
 * These xUnit tests drive LogLib's Log and check its output. They capture the console and read the
 * log files, which they find through the value names stored under the program's registry key. The
 * files are opened with shared access and the timestamp prefix is stripped before comparing.
 * Dispose removes each test's key afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LogLib;
using Microsoft.Win32;
using Xunit;

namespace LogLib.Tests
{
    /// <summary>
    /// The tests of one class run one at a time: they share the current folder, the console and
    /// the registry. Each uses its own programName, whose key is deleted afterwards.
    /// </summary>
    public class LogTests : IDisposable
    {
        /// <summary>
        /// The program name is appended to this key, whose value names the tests read as the paths
        /// of the recorded log files.
        /// </summary>
        private const string Key = @"SOFTWARE\Telrivel\Log\";

        /// <summary>
        /// Regex for the bracketed timestamp prefix. The message follows it directly, with no space
        /// between.
        /// </summary>
        private const string Stamp = @"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\]";

        public void Dispose()
        {
            // Passing false makes a missing key no error, since a test may leave no key behind.
            foreach (string programName in new[] { "TestWriteLine", "TestRolling", "TestBurst", "TestCreate", "TestMissing" })
                Registry.LocalMachine.DeleteSubKeyTree(Key + programName, false);
        }

        private static string[] RecordedFiles(string programName)
        {
            // Sorting by name lets the rolling tests treat [0] as the earlier file. This relies on
            // file names that change with the second and sort in time order.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key + programName))
                return key == null ? new string[0] : key.GetValueNames().OrderBy(n => n).ToArray();
        }

        // The log keeps its current file open for writing.
        private static string[] Lines(string fileName)
        {
            // Without FileShare.ReadWrite this open would throw while the log still holds the
            // file. RemoveEmptyEntries drops the empty piece after the final newline.
            using (var reader = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] Messages(string fileName)
        {
            // Strips the 21-character prefix, so "[...]one" becomes "one".
            return Lines(fileName).Select(line => line.Substring("[yyyy-MM-dd HH:mm:ss]".Length)).ToArray();
        }

        private static string ConsoleOutput(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Redirected so everything the action writes to the console is captured in output.
            Console.SetOut(output);
            action();
            Console.SetOut(console);
            return output.ToString();
        }

        [Fact]
        public void WriteLineGoesToConsoleAndLogFile()
        {
            ILog log = new Log(100, "writeline", "TestWriteLine", 10);

            // "\r?\n" accepts either newline convention.
            Assert.Matches("^" + Stamp + "Client Connected\r?\n$", ConsoleOutput(() => log.WriteLine("Client Connected")));
            string file = Assert.Single(RecordedFiles("TestWriteLine"));
            Assert.Matches("^" + Stamp + "Client Connected$", Assert.Single(Lines(file)));
        }

        [Fact]
        public void NewFileAfterLogCountPerFileMessages()
        {
            // Two messages per file. The sleep puts "three" in a later second, so its new file
            // gets a different name from the first.
            ILog log = new Log(2, "rolling", "TestRolling", 10);
            log.WriteLine("one");
            log.WriteLine("two");
            Thread.Sleep(1100);
            log.WriteLine("three");

            string[] files = RecordedFiles("TestRolling");
            Assert.Equal(2, files.Length);
            Assert.Equal(new[] { "one", "two" }, Messages(files[0]));
            Assert.Equal(new[] { "three" }, Messages(files[1]));
        }

        [Fact]
        public void RollingWithinOneSecondKeepsEveryMessage()
        {
            ILog log = new Log(2, "burst", "TestBurst", 10);
            string[] messages = Enumerable.Range(1, 10).Select(i => "message " + i).ToArray();
            foreach (string message in messages)
                log.WriteLine(message);

            // The ten calls may straddle a change of second, and so two file names.
            Assert.Equal(messages, RecordedFiles("TestBurst").SelectMany(Messages));
        }

        [Fact]
        public void CreateLogFileDeletesOldestBeyondLogFileCount()
        {
            // At most two files are kept. The registry values store each path's creation time,
            // with create1 the older.
            ILog log = new Log(100, "create", "TestCreate", 2);
            Directory.CreateDirectory("log");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key + "TestCreate"))
            {
                key.SetValue("log/create1.log", DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss"));
                key.SetValue("log/create2.log", DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            File.WriteAllText("log/create1.log", "");
            File.WriteAllText("log/create2.log", "");

            // With create3 recorded there are three, so the oldest, create1, must be dropped from
            // the disk and the key. Close releases the new file's handle.
            log.CreateLogFile("log/create3.log").Close();

            Assert.Equal(new[] { "log/create2.log", "log/create3.log" }, RecordedFiles("TestCreate"));
            Assert.False(File.Exists("log/create1.log"));
            Assert.True(File.Exists("log/create2.log"));
        }

        [Fact]
        public void FileThatCannotBeOpenedStillLogsToConsole()
        {
            // The folder "missing" does not exist, so the file cannot be opened.
            ILog log = new Log(100, @"missing\x", "TestMissing", 10);

            string console = ConsoleOutput(() =>
            {
                log.WriteLine("first");
                log.WriteLine("second");
            });

            Assert.Matches("^" + Stamp + "first\r?\n" + Stamp + "second\r?\n$", console);
            Assert.Empty(RecordedFiles("TestMissing"));

            // A program name too long for a registry key fails after the file is opened, which is
            // then closed again.
            new Log(100, "registry", new string('x', 256), 10).WriteLine("third");
            string[] files = Directory.GetFiles("log", "registry*.log");
            Assert.NotEmpty(files);
            // FileShare.None throws if any handle on the file is still open, which shows the file
            // was closed after the registry failure.
            foreach (string file in files)
                new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }
    }
}
