// Runs the built app on the text phone as a child process and splits what it prints into screens.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WinKee.Tests
{
    public class Phone
    {
        public const string Unlock = "tap OpenFile\npick Data/demo.kdbx\ntype PasswordBox demo\ntap Accept\nwait";

        private readonly List<KeyValuePair<string, string>> screens = new List<KeyValuePair<string, string>>();

        public static string NewAppData()
        {
            return Directory.CreateTempSubdirectory("winkee-").FullName;
        }

        /// <summary>Starts the app with this app data folder, types the commands and reads every screen.</summary>
        public static Phone Run(string appData, params string[] commands)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "WinKee.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.Environment["PHONE_APPDATA"] = appData;
            using (Process process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(string.Join("\n", commands) + "\n");
                process.StandardInput.Close();
                if (!process.WaitForExit(60000))
                {
                    process.Kill(true);
                    Assert.Fail("the app did not finish in 60 s:\n" + output.Result);
                }
                Assert.Equal("", errors.Result);
                Assert.DoesNotMatch(@"\((nothing to tap|no field|no file picker|unknown command|the app crashed)", output.Result);
                Phone phone = new Phone();
                // Each command is echoed as "> command" before its screen; the first screen has no command.
                foreach (string block in ("\n" + output.Result).Split("\n> "))
                {
                    int end = block.IndexOf('\n');
                    phone.screens.Add(new KeyValuePair<string, string>(block.Substring(0, end), block.Substring(end + 1).TrimEnd('\n') + "\n"));
                }
                return phone;
            }
        }

        /// <summary>The screen before the first command.</summary>
        public string First
        {
            get { return screens[0].Value; }
        }

        /// <summary>The screen printed after the nth time (from 1) this command was given; 0 for the last time.</summary>
        public string After(string command, int nth = 0)
        {
            List<string> found = screens.Where(s => s.Key == command).Select(s => s.Value).ToList();
            return found[nth == 0 ? found.Count - 1 : nth - 1];
        }
    }
}
