// Stand-in for a Ditron fiscal register ("RT"), a device that is not rebuilt. It listens on
// 127.0.0.1 and answers each command line of the driver's line protocol with one line: "OK.",
// the value of an INFO query, or "ERROR n". It keeps the state that those commands change and
// those queries read, computed from what it is sent, echoes each line to standard output and
// keeps them for a test to read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DitronStandIn
{
    public class DitronDevice
    {
        private const string OK = "OK.";
        private const string Firmware = "WEC 1.00";
        /// <summary>
        /// Commands that are taken without changing the state.
        /// </summary>
        private static readonly string[] Taken = { "CHIAVEREG", "KEEPALIVE", "PRMSG", "ALLEG", "INPTERM", "INPALFA", "VIS", "PIVA", "PREP", "SETP", "RTEJINVIOAE", "SENDLOTT", "REPORTNUM=3", "NOFISRIGA" };

        private readonly TcpListener _listener;
        private readonly object _lock = new object();
        private readonly List<string> _received = new List<string>();
        private readonly string _serial;
        private int _zClosings;
        private int _receipts;
        private long _grandTotal;
        /// <summary>
        /// "sale", "refund", "void", "nofis", or null when no document is open.
        /// </summary>
        private string _document;
        private long _due;
        private long _paid;
        private DateTime _lastClose;
        private bool _lastOpWasClosing;
        private DateTime _drawerOpenUntil;
        /// <summary>
        /// Set by a refused document; its lines are refused until CLEAR or RESPRN.
        /// </summary>
        private bool _error;
        private int _connections;

        public DitronDevice(int port, DateTime lastFiscalClose, string serial = "96DTR012345")
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _lastClose = lastFiscalClose;
            _serial = serial;
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public int OpenConnections { get { lock (_lock) return _connections; } }

        public string[] Received()
        {
            lock (_lock)
                return _received.ToArray();
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
                // Stop ends the listener.
            }
        }

        private void Serve(TcpClient client)
        {
            lock (_lock)
                _connections++;
            try
            {
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("RT " + line);
                    string reply;
                    lock (_lock)
                    {
                        _received.Add(line);
                        reply = Answer(line);
                    }
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (IOException)
            {
                // The driver closed the connection.
            }
            finally
            {
                client.Close();
                lock (_lock)
                    _connections--;
            }
        }

        private string Answer(string line)
        {
            string cmd = Command(line);
            try
            {
                if (cmd.Length == 0)
                    return OK;
                if (cmd == "CLEAR" || cmd == "RESPRN")
                {
                    _error = false;
                    if (cmd == "RESPRN")
                        _document = null;
                    return OK;
                }
                if (cmd.StartsWith("INFOCODICE="))
                    return Info(cmd.Substring(11));
                if (cmd.StartsWith("NOTACRED") || cmd.StartsWith("DOCANNULLO"))
                    return OpenReturn(cmd, line);
                if (cmd.StartsWith("VENDREP=") || cmd.StartsWith("SCONTOVAL=") || cmd.StartsWith("INPNUM=") || cmd.StartsWith("CHIUS"))
                    return Fiscal(cmd);
                if (cmd == "NOFISAPRI" || cmd == "NOFISCHIUDI")
                {
                    _document = cmd == "NOFISAPRI" ? "nofis" : null;
                    return OK;
                }
                if (cmd == "AZZGIOTIPO=1")
                {
                    _zClosings++;
                    _receipts = 0;
                    _lastClose = DateTime.Now;
                    _lastOpWasClosing = true;
                    return OK;
                }
                if (cmd == "INPTERM=37")
                {
                    // A cashier pushes the drawer shut again after 5 seconds.
                    _drawerOpenUntil = DateTime.Now.AddSeconds(5);
                    return OK;
                }
                foreach (string taken in Taken)
                {
                    if (cmd.StartsWith(taken))
                        return OK;
                }
                return "ERROR 1";
            }
            catch (FormatException)
            {
                return "ERROR 2";
            }
        }

        /// <summary>
        /// A line of a fiscal document: an item, a discount, a surcharge or a payment.
        /// </summary>
        private string Fiscal(string cmd)
        {
            if (_error || (cmd.StartsWith("CHIUS") && (_document == null || _document == "nofis")))
            {
                _error = true;
                return "ERROR 3";
            }
            if (cmd.StartsWith("VENDREP="))
            {
                // Departments are numbered from 1.
                if (cmd.StartsWith("VENDREP=0,"))
                    return "ERROR 5";
                if (_document == null)
                    Open("sale");
                long amount = Cents(cmd, "PRE=");
                if (cmd.Contains(",OMAGGIO"))
                    amount = 0;
                if (cmd.Contains(",RESO"))
                    amount = -amount;
                _due += amount;
            }
            else if (cmd.StartsWith("SCONTOVAL="))
            {
                _due -= Cents(cmd, "VAL=");
            }
            else if (cmd.StartsWith("INPNUM="))
            {
                _due += Cents(cmd, "NUM=");
            }
            else
            {
                // Pays IMP, or the rest when there is none; once paid, the document closes.
                _paid = cmd.Contains("IMP=") ? _paid + Cents(cmd, "IMP=") : Math.Max(_paid, _due);
                if (_paid >= _due)
                {
                    _receipts++;
                    _grandTotal += _document == "sale" ? _due : -_due;
                    _lastOpWasClosing = false;
                    _document = null;
                }
            }
            return OK;
        }

        /// <summary>
        /// Opens a credit note or a void of a receipt; one of another register is refused.
        /// </summary>
        private string OpenReturn(string cmd, string line)
        {
            int at = line.IndexOf("MATR='");
            if (at < 0 || line.Substring(at + 6).Split('\'')[0] != _serial)
            {
                _error = true;
                return "ERROR 4";
            }
            Open(cmd.StartsWith("NOTACRED") ? "refund" : "void");
            return OK;
        }

        private void Open(string document)
        {
            _document = document;
            _due = 0;
            _paid = 0;
        }

        private string Info(string code)
        {
            switch (code)
            {
                case "1":
                    return _serial;
                case "3":
                    return Firmware;
                case "4":
                    string[] fields = new string[14];
                    for (int i = 0; i < fields.Length; i++)
                        fields[i] = "0";
                    fields[1] = _document != null ? "1" : "0";
                    fields[5] = _grandTotal.ToString(CultureInfo.InvariantCulture);
                    fields[13] = _lastOpWasClosing ? "1" : "0";
                    return string.Join(",", fields);
                case "6":
                    return "000000" + (_document == null ? "41" : "40") + "0000";
                case "10":
                    return (_zClosings + 1).ToString("0000") + _receipts.ToString("0000");
                case "11":
                    return _receipts.ToString(CultureInfo.InvariantCulture);
                case "12":
                    return _lastClose.ToString("dd/MM/yy HH:mm", CultureInfo.InvariantCulture);
                case "1371":
                    // FiscalRegExecuted and FiscalInitExecuted, FiscalDayOpened, DrawerIsOpen.
                    int flags = 0x1 | 0x4;
                    if (_receipts > 0)
                        flags |= 0x8;
                    if (DateTime.Now < _drawerOpenUntil)
                        flags |= 0x40;
                    return "0x" + flags.ToString("X8") + ";";
                default:
                    return "ERROR 1";
            }
        }

        /// <summary>
        /// The command without its quoted texts and spaces, in capitals: "VEND REP=1,PRE=2.50,
        /// DES='X'" gives "VENDREP=1,PRE=2.50,DES=".
        /// </summary>
        private static string Command(string line)
        {
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char ch in line)
            {
                if (ch == '\'')
                    quoted = !quoted;
                else if (!quoted && ch != ' ')
                    sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        private static long Cents(string cmd, string key)
        {
            int at = cmd.IndexOf(key) + key.Length;
            int end = cmd.IndexOf(',', at);
            string number = end < 0 ? cmd.Substring(at) : cmd.Substring(at, end - at);
            return (long)(decimal.Parse(number, CultureInfo.InvariantCulture) * 100);
        }
    }
}
