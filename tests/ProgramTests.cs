/*
 * Tests the built program end to end: each test writes a session list to a file named by
 * CASSIA_SESSIONS, starts the exe under mono, then reads back the config it wrote under
 * XDG_CONFIG_HOME. Run is the shared path through which every test requires exit code zero. The
 * port-3389 test also opens real loopback connections, so the program sees them when it lists TCP
 * connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RDP_IPConfig_Set.Tests
{
    // Runs the built exe under mono, with the stand-ins of stubs/ (Cassia, netstat.exe).
    public class ProgramTests
    {
        /// <summary>
        /// Four levels up from the test output directory, to the folder that holds src/ and stubs/.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
        static readonly string User = Environment.UserName;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory and
        /// saved configs never carry over between tests.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The default save path, found under dir because Run sets XDG_CONFIG_HOME to it.
        /// </summary>
        string SavedConfig => Path.Combine(dir, "PriraVo/TCPIpExtension/config.ini");

        string Run(string sessions, params string[] args)
        {
            File.WriteAllText(Path.Combine(dir, "sessions.txt"), sessions);
            ProcessStartInfo ps = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            ps.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/RDP_IPConfig_Set.exe"));
            foreach (string arg in args) ps.ArgumentList.Add(arg);
            ps.Environment["CASSIA_SESSIONS"] = Path.Combine(dir, "sessions.txt");
            ps.Environment["XDG_CONFIG_HOME"] = dir;
            ps.Environment["MONO_IOMAP"] = "all";
            // The stubs directory comes first on PATH, so its netstat is found before any system
            // one.
            ps.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(ps))
            {
                // All output is read before WaitForExit, so a full pipe cannot block the child
                // while the test waits on it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void DefaultRunWritesTheSessionAddressIntoTheSavedConfig()
        {
            // Each session line holds a user name, then a space and an address; the program writes
            // the file with CRLF line endings.
            Run(User + " 10.1.2.3\n");
            Assert.Equal("ip=10.1.2.3\r\n", File.ReadAllText(SavedConfig));
        }

        [Fact]
        public void BasicConfigAndSave2ConfigRewriteEveryIpLine()
        {
            string basic = Path.Combine(dir, "basic.ini"), saved = Path.Combine(dir, "saved.ini");
            File.WriteAllText(basic, "[net]\nip=old\nserverip=x\nport=1\n");
            Run(User + " 10.1.2.3\n", "-basicconfig=" + basic, "-save2config=" + saved);
            Assert.Equal("[net]\r\nip=10.1.2.3\r\nip=10.1.2.3\r\nport=1\r\n", File.ReadAllText(saved));
            Assert.Equal("[net]\nip=old\nserverip=x\nport=1\n", File.ReadAllText(basic));
        }

        [Fact]
        public void OnlyTheLastAddressedSessionOfTheUserCounts()
        {
            // The user's only session has no address, so no config is written.
            Run("other 10.9.9.9\n" + User + "\n");
            Assert.False(File.Exists(SavedConfig));

            Run("other 10.9.9.1\n" + User + " 10.0.0.1\n" + User + " 10.0.0.2\n" + User + "\nother 10.9.9.2\n");
            Assert.Equal("ip=10.0.0.2\r\n", File.ReadAllText(SavedConfig));
        }

        [Fact]
        public void HiddenPrintsNothingAndStillWrites()
        {
            Assert.Empty(Run(User + " 10.1.2.3\n", "-hidden"));
            Assert.Equal("ip=10.1.2.3\r\n", File.ReadAllText(SavedConfig));
        }

        static Socket Connect(string from)
        {
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
            client.Connect(IPAddress.Loopback, 3389);
            return client;
        }

        [Fact]
        public void UseExternalIPTakesTheAddressOfTheOnlyConnectionToPort3389()
        {
            TcpListener listener = new TcpListener(IPAddress.Any, 3389);
            listener.Start();
            Socket first = Connect("127.0.0.2");
            // The clients are closed first, so no TIME_WAIT row stays on port 3389 for a later run.
            using (Socket firstAccepted = listener.AcceptSocket())
            using (first)
            {
                // The row of the connecting side, 127.0.0.2 to 127.0.0.1:3389, is not taken.
                Run(User + " 192.0.2.10\n", "-useExternalIP");
                Assert.Equal("ip=127.0.0.2\r\n", File.ReadAllText(SavedConfig));

                // Without -useExternalIP the session address is used, even while a connection is
                // open.
                Run(User + " 192.0.2.10\n");
                Assert.Equal("ip=192.0.2.10\r\n", File.ReadAllText(SavedConfig));

                // With a second client on port 3389 the user's own one is unknown, so the session address stays.
                Socket second = Connect("127.0.0.3");
                using (Socket secondAccepted = listener.AcceptSocket())
                using (second)
                {
                    Run(User + " 192.0.2.10\n", "-useExternalIP");
                    Assert.Equal("ip=192.0.2.10\r\n", File.ReadAllText(SavedConfig));
                }
            }
            // The listener stops only after both clients are closed.
            listener.Stop();
        }
    }
}
