// Stand-in for the security agent service that the tray program (SentinelUI) listens to. It is
// a plain console program, not the service: it serves the pipe com_ui_notifications in the framing
// of Common.AsyncPipes (a 4-byte little-endian length, then the bytes) and sends one notification,
// built from the structs of NotificationMessages.cs, for each line typed on its standard input.
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using SentinelUI;

namespace SentinelAgent
{
    public static class Program
    {
        private const string PIPE_NAME = "com_ui_notifications";

        private const string USAGE = @"commands, one a line:
  threat <path> <hash> <description>    a threat found (id 1)
  history <path> <hash> <description>   a threat from the history (id 5)
  state <code>                          the tray state, in hex (0x501) or decimal (id 2)
  device <name> <interface>             a blocked device installation (id 6)
  reset                                 reset the threat history (id 4)
  reload                                reload the tray program (id 3)
the last argument of a command takes the rest of the line.";

        public static int Main(string[] args)
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.Out))
            {
                Console.Error.WriteLine("waiting for the tray program on the pipe " + PIPE_NAME);
                pipe.WaitForConnection();
                Console.Error.WriteLine("connected");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    byte[] message = Parse(line);
                    if (message == null)
                    {
                        Console.Error.WriteLine("cannot read: " + line);
                        Console.Error.WriteLine(USAGE);
                        continue;
                    }
                    Send(pipe, message);
                }
            }
            return 0;
        }

        /// <summary>
        /// Sends one message; when the tray program has gone, waits for it to connect again and
        /// sends the message then.
        /// </summary>
        private static void Send(NamedPipeServerStream pipe, byte[] message)
        {
            byte[] frame = new byte[4 + message.Length];
            for (int i = 0; i < 4; i++)
                frame[i] = (byte)(message.Length >> (8 * i));
            Array.Copy(message, 0, frame, 4, message.Length);
            try
            {
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
            }
            catch (IOException)
            {
                Console.Error.WriteLine("the tray program has gone; waiting for it to connect again");
                pipe.Disconnect();
                pipe.WaitForConnection();
                Console.Error.WriteLine("connected");
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
            }
            Console.Error.WriteLine("sent {0} bytes", message.Length);
        }

        /// <summary>
        /// The notification a line asks for, or null when the line cannot be read.
        /// </summary>
        private static byte[] Parse(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "threat":
                case "history":
                    string[] threat = Arguments(rest, 3);
                    if (threat == null)
                        return null;
                    ThreatUINotification notification = new ThreatUINotification
                    {
                        MessageId = words[0] == "threat" ? ThreatUINotification.MESSAGE_ID : ThreatHistoryUINotification.MESSAGE_ID,
                        Path = threat[0],
                        DosPath = threat[0],
                        Hash = threat[1],
                        Description = threat[2],
                        TimeStamp = (ulong)DateTime.Now.ToFileTime(),
                    };
                    return ToBytes(notification);
                case "state":
                    uint code;
                    bool read = rest.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? UInt32.TryParse(rest.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                        : UInt32.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out code);
                    if (!read)
                        return null;
                    return ToBytes(new TrayStateChangeUINotification { MessageId = TrayStateChangeUINotification.MESSAGE_ID, Code = (TrayState)code });
                case "device":
                    string[] device = Arguments(rest, 2);
                    if (device == null)
                        return null;
                    return ToBytes(new DeviceControlUINotification { MessageId = DeviceControlUINotification.MESSAGE_ID, deviceName = device[0], deviceInterface = device[1] });
                case "reset":
                    return rest.Length == 0 ? ToBytes(new ResetHistoryNotification { MessageId = ResetHistoryNotification.MESSAGE_ID }) : null;
                case "reload":
                    return rest.Length == 0 ? ToBytes(new ReloadUINotification { MessageId = ReloadUINotification.MESSAGE_ID }) : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Splits text into count arguments at spaces, the last taking the rest; null when fewer.
        /// </summary>
        private static string[] Arguments(string text, int count)
        {
            string[] arguments = text.Split(new[] { ' ' }, count, StringSplitOptions.RemoveEmptyEntries);
            return arguments.Length == count ? arguments : null;
        }

        private static byte[] ToBytes<T>(T value) where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }
    }
}
