// Stand-in for the measuring unit on the serial line, not its firmware. It answers the commands
// that McSEIS_AT_UPDATE sends (LOADHEX, NEO, the Intel HEX records, WRITEHEX), so that an update
// can be run end to end over a virtual null-modem pair without the unit.
//
// dotnet run --project stubs/AtDevice -- PORT [FILE]
// PORT: COM11, or /dev/pts/N. FILE: where WRITEHEX writes the kept records (written.hex).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace AtDevice
{
    class Program
    {
        private static SerialPort serialport = new SerialPort();

        // Records kept in load mode, and "ALL" or "ON" while in it (null when not).
        private static List<string> records = new List<string>();
        private static string loadmode = null;

        private static string outfile = "written.hex";

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: AtDevice PORT [FILE]");
                return 2;
            }
            if (args.Length > 1)
            {
                outfile = args[1];
            }

            // The same settings as MainWindow.SerialOpen.
            serialport.BaudRate = 3686400;
            serialport.PortName = args[0];
            serialport.Handshake = Handshake.None;
            serialport.Open();
            Console.WriteLine("Listening on " + args[0] + ", writing to " + outfile);

            StringBuilder line = new StringBuilder();
            while (true)
            {
                char c = (char)serialport.ReadByte();
                if (c == '\r' || c == '\n')
                {
                    Answer(line.ToString());
                    line.Clear();
                }
                else
                {
                    line.Append(c);
                }
            }
        }

        private static void Answer(string str)
        {
            if (str == "")
            {
                return;
            }
            Console.WriteLine("<< " + str);

            if (str == "LOADHEX OFF")
            {
                loadmode = null;
                Reply("LOADHEX OK");
            }
            else if (str == "NEO OFF")
            {
                Reply("Recording : Neo Off");
            }
            else if (str == "LOADHEX ALL" || str == "LOADHEX ON")
            {
                // ALL takes the boot area too.
                loadmode = str.Substring("LOADHEX ".Length);
                records.Clear();
                Reply("LOADHEX OK");
            }
            else if (loadmode != null && str.StartsWith(":"))
            {
                if (IsRecord(str))
                {
                    records.Add(str);
                    Reply("OK [" + records.Count + "]");
                }
                else
                {
                    Reply("NG bad record: " + str);
                }
            }
            else if (loadmode != null && str == "WRITEHEX")
            {
                File.WriteAllLines(outfile, records);
                Reply("WRITEHEX " + records.Count + " records (LOADHEX " + loadmode + ")");
                records.Clear();
                loadmode = null;

                // The unit restarts after writing.
                Reply("For help, type HELP");
            }
            else if (str == "NEO ON")
            {
                Reply("Neo Recording On");
            }
            else
            {
                Reply(str + " : not executable");
            }
        }

        // An Intel HEX record: ':' then pairs of hex digits, its byte count matching its length
        // (count, 2 address bytes, type, data, checksum), and its bytes summing to 0 mod 256.
        private static bool IsRecord(string str)
        {
            byte[] dat;
            try
            {
                dat = Convert.FromHexString(str.Substring(1));
            }
            catch (FormatException)
            {
                return false;
            }
            return dat.Length >= 5 && dat[0] == dat.Length - 5 && dat.Sum(b => b) % 256 == 0;
        }

        private static void Reply(string str)
        {
            Console.WriteLine(">> " + str);
            serialport.Write(str + "\r\n");
        }
    }
}
