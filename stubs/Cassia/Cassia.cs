// Stand-in for the Cassia library and the Windows Terminal Services server behind it.
// The local server's sessions are read from the text file that CASSIA_SESSIONS names, one a line:
// the user name, then, optionally after whitespace, the client's IP address. Unset, there are none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Cassia
{
    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
    }

    public interface ITerminalServer : IDisposable
    {
        void Open();
        IList<ITerminalServicesSession> GetSessions();
    }

    public interface ITerminalServicesSession
    {
        IPAddress ClientIPAddress { get; }
        string UserName { get; }
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer()
        {
            return new TerminalServer();
        }
    }

    class TerminalServer : ITerminalServer
    {
        string[] lines = new string[0];

        public void Open()
        {
            string file = Environment.GetEnvironmentVariable("CASSIA_SESSIONS");
            if (file != null) lines = File.ReadAllLines(file);
        }

        public IList<ITerminalServicesSession> GetSessions()
        {
            List<ITerminalServicesSession> sessions = new List<ITerminalServicesSession>();
            foreach (string line in lines)
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 0)
                    sessions.Add(new TerminalServicesSession(fields[0], fields.Length > 1 ? IPAddress.Parse(fields[1]) : null));
            }
            return sessions;
        }

        public void Dispose() { }
    }

    class TerminalServicesSession : ITerminalServicesSession
    {
        public TerminalServicesSession(string userName, IPAddress clientIPAddress)
        {
            UserName = userName;
            ClientIPAddress = clientIPAddress;
        }

        public IPAddress ClientIPAddress { get; private set; }
        public string UserName { get; private set; }
    }
}
