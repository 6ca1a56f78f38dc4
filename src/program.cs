/*
 * Polls the console session every ten seconds and launches an external init.exe with a login,
 * logout or reload action as the console user appears, changes, stays or leaves. Get_User_Dom
 * gathers the domain and console username, users compares them with the pair last reported in
 * static fields, and Send_Data_to_FW starts init.exe. Each decision is logged with a timestamp,
 * and the sso file holds "domain#user" while someone is on the console and is emptied otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace cli
{
    class Program
    {
        public static string init_exe = @"C:\Program Files\Zenvotia\EndPoint\sbin\init.exe";
        public static string sso_file = @"c:\program files\Zenvotia\EndPoint\var\sso";
        public static string debug_file = @"c:\program files\Zenvotia\EndPoint\etc\debug";
        public static bool debug = false;
        /// <summary>
        /// Set to 1 when a login or reload is sent, and back to 0 after the logout sent when the
        /// console becomes empty, so that logout is not repeated on every idle poll.
        /// </summary>
        public static int state = 0;
        public static int reload = 0;
        public static string cur_type = "";
        public static string cur_dom = "";
        public static string cur_user = "";
        /// <summary>
        /// The pair last sent with --login; empty means no login is outstanding, so the next poll
        /// that finds a user sends one.
        /// </summary>
        public static string old_dom = "";
        public static string old_user = "";
        /// <summary>
        /// Returns three entries: [0] "ad" or "local", [1] the computer's domain or ".", [2] the
        /// lowercased console username, or an empty string when none was found.
        /// </summary>
        public static string[] Get_User_Dom()
        {
            string[] auth_user = new string[3];
            try
            {
                // GetComputerDomain throws when the machine is not in a domain, and the catch
                // turns that into the local case.
                auth_user[1] = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().ToString();
                auth_user[0] = "ad";
            }
            catch
            {
                auth_user[0] = "local";
                auth_user[1] = ".";
            }
            ProcessStartInfo start_proc = new ProcessStartInfo();
            start_proc.WindowStyle = ProcessWindowStyle.Hidden;
            start_proc.RedirectStandardOutput = true;
            start_proc.UseShellExecute = false;
            // Runs the Windows query command and reads its session table from redirected output
            // until the stream ends.
            start_proc.FileName = "query";
            start_proc.Arguments = "session console";
            Process process = new Process();
            process.StartInfo = start_proc;
            process.Start();
            string line;
            string[] words;
            char[] delimiters = new char[] { ' ' };
            auth_user[2] = "";
            while((line = process.StandardOutput.ReadLine()) != null)
            {
                if(line.Contains("console"))
                {
                    words = line.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                    // The username column exists only when someone is logged on: ">console  alice
                    // 1  Active" splits into four words and yields "alice", while a row without a
                    // user has three words and leaves the name empty.
                    if (words.Length == 4)
                    {
                        if (words[1] != "")
                        {
                            auth_user[2] = words[1].ToLower();
                            break;
                        }
                        else
                        {
                            auth_user[2] = "";
                        }
                    }
                    else
                    {
                        auth_user[2] = "";
                    }
                }
                // Every line that does not break out clears the username, so a name survives only
                // through the break above; any later line would otherwise wipe it.
                auth_user[2] = "";
            }
            process.Dispose();
            return auth_user;
        } //get_user_dom
        public static void Log_Write (string log)
        {
            if (debug) Console.WriteLine("main() => " + log);
            // The log file is opened, appended to and closed on every call, so each entry is
            // written before the next poll.
            StreamWriter log_file = File.AppendText(@"c:\program files\Zenvotia\EndPoint\var\sso.log");
            string log_stamp = String.Format("{0:yyyy-MM-dd HH:mm:ss}",DateTime.Now);
            log_file.WriteLine(log_stamp + " -- " + log);
            log_file.Close();
        }
        /// <summary>
        /// Starts init.exe with "--send users" plus the action, so "--logout" becomes "--send users
        /// --logout"; it does not wait for the process and returns 0 in every case.
        /// </summary>
        public static int Send_Data_to_FW(string action)
        {
            string arguments = "--send users " + action;
            if (debug) Console.WriteLine("exec() => " + init_exe + " " + arguments);
            Process process_cli;
            ProcessStartInfo start_proc = new ProcessStartInfo();
            start_proc.WindowStyle = ProcessWindowStyle.Hidden;
            start_proc.RedirectStandardOutput = false;
            start_proc.UseShellExecute = false;
            start_proc.FileName = init_exe;
            start_proc.Arguments = arguments;
            process_cli = new Process();
            process_cli.StartInfo = start_proc;
            process_cli.Start();
            process_cli.Dispose();
            return 0;
        }
        public static void users()
        {
            bool connected = false;
            string[] sso_info = Get_User_Dom();
            cur_type = sso_info[0];
            cur_dom = sso_info[1];
            cur_user = sso_info[2];
            if(debug) Console.WriteLine("loop() => Domain: " + cur_dom + ", Username: " + cur_user);
            if (cur_user != "")
            {
                connected = true;
            }
            else
            {
                connected = false;
            }
            if(!connected)
            {
                // The logout is sent only on the first empty poll after a login; later empty polls
                // just clear the sso file and the old pair.
                if(state == 1)
                {
                    Log_Write("Logout: Send_to_FW");
                    Send_Data_to_FW("--logout");
                    state = 0;
                }
                File.WriteAllText(sso_file, "");
                old_user = "";
                old_dom = "";
            }
            else
            {
                // Same user as last reported: no new login is sent, only the periodic reload and a
                // rewrite of the sso file.
                if (cur_dom == old_dom && cur_user == old_user)
                {
                    // Login sets reload to 1 and the increment at the end raises it to 2, so the
                    // refresh fires after 28 further unchanged polls, about 280 seconds at the 10
                    // second interval, and then repeats on the same cycle.
                    if (reload == 30)
                    {
                        reload = 1;
                        Send_Data_to_FW("--reload");
                        Log_Write("Reload: Send_to_FW");
                        Log_Write("Reload: Username: " + cur_user + ", Domain: " + cur_dom);
                        state = 1;
                        if(debug) Console.WriteLine("info() => state=1");
                    }
                    File.WriteAllText(sso_file, cur_dom + "#" + cur_user);
                }
                else
                {
                    // A different user replaced the reported one: this poll only logs the old user
                    // out and returns before the increment, and the cleared pair makes the next
                    // poll log in the new user, so a switch takes two polls.
                    if (old_user != "")
                    {
                        Log_Write("Logout: Send_to_FW");
                        Log_Write("Logout: Username: " + old_user + ", Domain: " + old_dom);
                        Send_Data_to_FW("--logout");
                        old_user = "";
                        old_dom = "";
                        return;
                    }
                    else
                    {
                        old_dom = cur_dom;
                        old_user = cur_user;
                        Log_Write("Login: Send_to_FW");
                        Log_Write("Login: Username: " + cur_user + ", Domain: " + cur_dom);
                        Send_Data_to_FW("--login");
                        File.WriteAllText(sso_file, cur_dom + "#" + cur_user);
                        if(debug) Console.WriteLine("info() => state=1");
                        state = 1;
                        reload = 1;
                    }
                }
                reload++;
            }
        } //users
        static void Main(string[] args)
        {
            // Only a first argument of exactly "-d" turns on console echo; any other argument is
            // ignored.
            if (args.Length == 0 ) { debug = false; }
            else
            {
                if(args[0] == "-d") {
                    Console.WriteLine("Debug mode is active.");
                    debug = true;
                }
            }
            Log_Write("Starting SSO");
            // Runs until the process is stopped; each pass is one users poll followed by a 10
            // second pause.
            while (true)
            {
                users();
                System.Threading.Thread.Sleep(10000);
            }
        } //main
    } //Program
} //cli
