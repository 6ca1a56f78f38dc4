/*
 * Tests for Program, which polls the current console user and reports sign-in, sign-out and reload
 * to init.exe. The tests put stub commands first on PATH and run each test in a fresh temporary
 * folder. They write the user name into a console_user file there, call Program's methods or start
 * the built program, then check the sso file, the log and the fw.log that the stub init.exe
 * writes. Program's static fields are reset in the constructor, so each test starts with no
 * remembered user and zero poll counts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace cli
{
    // Program keeps its state in static fields and its files in the working folder, so all tests
    // stay in this one class, which xunit runs one test at a time, each in a folder of its own.
    public class ProgramTests
    {
        /// <summary>
        /// Static initializers run before the constructor replaces Program.init_exe, so this keeps
        /// the program's own value for the process test to name its link.
        /// </summary>
        static readonly string windows_init_exe = Program.init_exe;
        static readonly string stubs = Find_Stubs();
        readonly string work = Directory.CreateTempSubdirectory().FullName;
        static ProgramTests()
        {
            // Prepending with ':' puts the stubs ahead of the system commands of the same name.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
        public ProgramTests()
        {
            // Program's files are relative to the working folder, so moving into this test's
            // folder keeps tests from seeing each other's logs or users.
            Directory.SetCurrentDirectory(work);
            Program.init_exe = Path.Combine(stubs, "init.exe");
            Program.sso_file = Path.Combine(work, "sso");
            // Clearing the state, the reload count and the last user and domain stops one test's
            // polls from carrying into the next.
            Program.state = 0;
            Program.reload = 0;
            Program.old_user = "";
            Program.old_dom = "";
        }
        static string Find_Stubs()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "query"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }
        static void Console_User(string name)
        {
            File.WriteAllText("console_user", name);
        }
        string Log_Text()
        {
            // Single fails the test unless exactly one log file matches.
            return File.ReadAllText(Directory.GetFiles(work, "*sso.log").Single());
        }
        // init.exe runs without being waited for, so this waits up to 10 seconds for its lines.
        string[] Fw_Lines(int count)
        {
            string fw_log = Path.Combine(work, "fw.log");
            Stopwatch waited = Stopwatch.StartNew();
            // Stops as soon as the file has count lines or 10 seconds pass, so a missing line
            // fails the assertion instead of hanging.
            while (!(File.Exists(fw_log) && File.ReadAllLines(fw_log).Length >= count) && waited.Elapsed.TotalSeconds < 10)
            {
                Thread.Sleep(20);
            }
            return File.Exists(fw_log) ? File.ReadAllLines(fw_log) : new string[0];
        }
        [Fact]
        public void Get_User_Dom_finds_the_console_user()
        {
            Console_User("Alice\n");
            // The trailing newline is dropped and the name lowercased; an empty or deleted file
            // both give an empty user.
            Assert.Equal(new[] { "local", ".", "alice" }, Program.Get_User_Dom());
            Console_User("");
            Assert.Equal(new[] { "local", ".", "" }, Program.Get_User_Dom());
            File.Delete("console_user");
            Assert.Equal(new[] { "local", ".", "" }, Program.Get_User_Dom());
        }
        [Fact]
        public void Sign_in_is_sent_and_kept()
        {
            Console_User("Alice");
            Program.users();
            Assert.Equal(new[] { "--send users --login" }, Fw_Lines(1));
            // The sso file keeps the domain and user joined by '#'.
            Assert.Equal(".#alice", File.ReadAllText(Program.sso_file));
            Assert.Contains("Login: Username: alice, Domain: .", Log_Text());
        }
        [Fact]
        public void Sign_out_is_sent_once()
        {
            Console_User("Alice");
            Program.users();
            Console_User("");
            Program.users();
            Assert.Equal("", File.ReadAllText(Program.sso_file));
            // A third poll with still no user must not log or send a second logout.
            Program.users();
            Assert.Single(Log_Text().Split('\n'), line => line.EndsWith("Logout: Send_to_FW"));
            Assert.Single(Fw_Lines(2), line => line == "--send users --logout");
        }
        [Fact]
        public void Change_of_user_takes_two_polls()
        {
            Console_User("Alice");
            Program.users();
            Console_User("Bob");
            Program.users();
            // The first poll after a change only signs Alice out, so the file still names her
            // until the next poll signs Bob in.
            Assert.Equal(".#alice", File.ReadAllText(Program.sso_file));
            Assert.Contains("--send users --logout", Fw_Lines(2));
            Program.users();
            Assert.Equal(".#bob", File.ReadAllText(Program.sso_file));
            Assert.Contains("Login: Username: bob, Domain: .", Log_Text());
            Assert.Equal(2, Fw_Lines(3).Count(line => line == "--send users --login"));
        }
        [Fact]
        public void Reload_is_sent_on_the_29th_unchanged_poll()
        {
            Console_User("Alice");
            // Poll 0 signs Alice in and polls 1 to 28 are 28 unchanged polls, so the next call is
            // the 29th unchanged one.
            for (int poll = 0; poll <= 28; poll++) Program.users();
            Assert.DoesNotContain("Reload", Log_Text());
            Program.users();
            Assert.Contains("Reload: Username: alice, Domain: .", Log_Text());
            Assert.Contains("--send users --reload", Fw_Lines(2));
        }
        [Fact]
        public void Start_reports_the_sign_in()
        {
            // The started program looks for init.exe under its original name in the working
            // folder, so a link there leads it to the stub.
            File.CreateSymbolicLink(Path.Combine(work, windows_init_exe), Path.Combine(stubs, "init.exe"));
            Console_User("Alice");
            ProcessStartInfo start_proc = new ProcessStartInfo("dotnet");
            start_proc.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cli.dll"));
            start_proc.ArgumentList.Add("-d");
            start_proc.WorkingDirectory = work;
            start_proc.RedirectStandardOutput = true;
            Process agent = Process.Start(start_proc);
            try
            {
                // Reading asynchronously lets the wait give up after 10 seconds rather than block
                // on a silent process.
                System.Threading.Tasks.Task<string> first_line = agent.StandardOutput.ReadLineAsync();
                Assert.True(first_line.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal("Debug mode is active.", first_line.Result);
                Assert.Equal(new[] { "--send users --login" }, Fw_Lines(1));
            }
            finally
            {
                // The agent keeps polling on its own, so it is killed even when an assertion
                // fails.
                agent.Kill();
                agent.WaitForExit();
            }
        }
    } //ProgramTests
} //cli
