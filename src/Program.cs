/*
 * Writes the current user's remote desktop client address into a copy of an ini template. Main
 * reads the switches and uses Cassia to find this user's session that has a client address. When
 * external use is asked for, it prefers the remote address that GetIPbyNetStat reads from netstat
 * output. It then copies the template over the save path and replaces each line containing ip=
 * with that address. consoleOutPut drops all progress text when -hidden is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Cassia;
using System.Text;

namespace RDP_IPConfig_Set
{
    class Program
    {
        static void Main(string[] args)
        {
            bool showConsole = true;
            string found_IP = "";
          string[] arguments = Environment.GetCommandLineArgs();
           // Only this default folder is created before the copy, even when -save2config points
           // elsewhere.
           String dirLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)  + @"\PriraVo\TCPIpExtension";
           string saveLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)+ @"\PriraVo\TCPIpExtension\config.ini";

            if ((arguments.Contains("-hidden"))) showConsole = false;
            string configLocation = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\config.ini";
            bool ExternalIPUsage = false;
            consoleOutPut("SavePath:" + saveLocation, showConsole);
            // GetCommandLineArgs includes the program path, which matches no switch. Substring(13)
            // drops exactly the 13 characters of -save2config= or -basicconfig=, and a repeated
            // switch lets the later value win. -useExternalIP2 also starts with -useExternalIP, so
            // both spellings set the same flag.
            foreach (string argument in arguments)
            {
                if ((argument.StartsWith("-save2config="))) saveLocation = argument.Substring(13);
                if ((argument.StartsWith("-basicconfig="))) configLocation =  argument.Substring(13);
                if ((argument.StartsWith("-useExternalIP"))) ExternalIPUsage = true;
                if ((argument.StartsWith("-useExternalIP2"))) ExternalIPUsage = true;
            }


            ITerminalServicesManager manager = new TerminalServicesManager();

            using (ITerminalServer server = manager.GetLocalServer())
            {
                server.Open();

                
                foreach (ITerminalServicesSession session in server.GetSessions())
                {


                    // Only sessions of the account running this process that have a client address
                    // count, and if several match, the last one enumerated decides found_IP.
                    if (session.ClientIPAddress != null && System.Environment.UserName == session.UserName)
                    {
                        consoleOutPut("IP:" + session.ClientIPAddress+ "| Environment.UserName: " + System.Environment.UserName +" |  session.UserName: " + session.UserName , showConsole);
                       
                            string externalIP = GetIPbyNetStat();
                            string sessionIP = session.ClientIPAddress.ToString();

                       
                        if (ExternalIPUsage)
                        {
                            if ((externalIP.Length > 0) && !sessionIP.Equals(externalIP))
                            {

                                consoleOutPut("External-IP:" + externalIP, showConsole);
                                found_IP = externalIP;
                         

                            }
                            else found_IP = session.ClientIPAddress.ToString();
                        }
                        else found_IP = session.ClientIPAddress.ToString();

                    }
                }
                // When no matching session was found, nothing is copied or written, so an earlier
                // saved file stays as it was.
                if (found_IP != "")
                {

                consoleOutPut("Path to save:" + dirLocation, showConsole);
                
                 Directory.CreateDirectory(dirLocation);
                    consoleOutPut("copy now", showConsole);

                    consoleOutPut("basicconfig: " + configLocation, showConsole);
            
                    try
                    {
                // The template overwrites the saved file on every run, so the rewrite below always
                // starts from the template's lines rather than from the previous result.
                File.Copy(configLocation, saveLocation, true);



               
                    consoleOutPut("copy after", showConsole);


                        StringBuilder str = new StringBuilder();
                        string path = "";
                        string[] lines = System.IO.File.ReadAllLines(saveLocation);
                        foreach (string line in lines)
                        {
                            if (line.Contains(@"ip="))
                            {
                                path = "ip=" + found_IP;
                                str.Append(path + "\r\n");
                            }
                            else
                                str.Append(line + "\r\n");
                        }
                        File.WriteAllText(saveLocation, str.ToString());
                    }
                    catch (Exception ex) { consoleOutPut("Exception: " + ex.Message, showConsole); }
                    finally { consoleOutPut(saveLocation, showConsole); consoleOutPut("-DONE-", showConsole); }
                }
            }

      
        }                                                   

        /// <summary>
        /// Easy to switch between console and nothing
        /// </summary>
        public static void consoleOutPut(string text, bool show)
        {
            if (show) Console.WriteLine(text);
        }
        /// <summary>
        /// Uses netstat to find the remote IP of a connection on the remote desktop port (3389)
        /// </summary>
        public static string GetIPbyNetStat()
        {
            string foundIP = "";
            bool severalIPs = false;
            // Any failure returns an empty string, so the caller falls back to the session
            // address. So do connections from several addresses, as netstat cannot tell which
            // one is this user's.
            try {
           
                using (Process p = new Process())
                {
                    ProcessStartInfo ps = new ProcessStartInfo();
                    // -a lists all connections, -n keeps addresses numeric, -o adds the owning
                    // process id column, and -p TCP restricts rows to TCP.
                    ps.Arguments = "-a -n -o -p TCP";
                    ps.FileName = "netstat.exe";
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardInput = true;
                    ps.RedirectStandardOutput = true;
                    ps.RedirectStandardError = true;

                    p.StartInfo = ps;
                    p.Start();

                    StreamReader stdOutput = p.StandardOutput;
                    StreamReader stdError = p.StandardError;

                    string content = stdOutput.ReadToEnd() + stdError.ReadToEnd();
                    p.WaitForExit();

                    //Get The Rows
                    string[] rows = System.Text.RegularExpressions.Regex.Split(content, "\r\n");
                    foreach (string row in rows)
                    {
                        // Only rows whose local address is on port 3389 count, not other ports,
                        // PIDs or outgoing connections to port 3389.
                        if (row.Contains("3389"))
                        {
                            string[] tokens = System.Text.RegularExpressions.Regex.Split(row, "\\s+");
                            if (tokens.Length > 4 && (tokens[1].Equals("UDP") || tokens[1].Equals("TCP")) && tokens[2].EndsWith(":3389"))
                            {
                                string localIP = System.Text.RegularExpressions.Regex.Replace(tokens[2], @"\[(.*?)\]", "1.1.1.1");
                                                   localIP =   localIP.Substring(0,localIP.IndexOf(":"));

                                string remoteIP = System.Text.RegularExpressions.Regex.Replace(tokens[3], @"\[(.*?)\]", "1.1.1.1");
                                                               remoteIP = remoteIP.Substring(0,remoteIP.IndexOf(":"));

                                if (!remoteIP.Equals(localIP))
                                {
                                    severalIPs = severalIPs || (foundIP != "" && !foundIP.Equals(remoteIP));
                                    foundIP = remoteIP;
                                }
                            }

                        }
                    }

                }
            }
            catch (Exception objException)
            {
                 Console.WriteLine(objException.Message);
            }
            return severalIPs ? "" : foundIP;
        }
    }
}
