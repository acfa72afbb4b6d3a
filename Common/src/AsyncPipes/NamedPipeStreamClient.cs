using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Common.AsyncPipes
{
    /// <summary>
    /// Listens to a local named pipe on a background thread. Each message on the pipe is its
    /// length (4 bytes, little-endian) and then its bytes.
    /// </summary>
    public class NamedPipeStreamClient
    {
        private readonly string pipeName;
        private readonly PipeDirection direction;

        /// <summary>
        /// Raised on the pipe thread once for each message.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>
        /// Raised on the pipe thread once each time the server goes away; the client then connects
        /// again.
        /// </summary>
        public event Action OnDisconnect;

        public NamedPipeStreamClient(string pipeName, PipeDirection direction)
        {
            this.pipeName = pipeName;
            this.direction = direction;
        }

        /// <summary>
        /// Returns at once; connecting, waiting while no server is there, and reading happen on a
        /// background thread.
        /// </summary>
        public void Start()
        {
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Name = "pipe " + pipeName;
            thread.Start();
        }

        private void Listen()
        {
            while (true)
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, direction))
                {
                    pipe.Connect();
                    try
                    {
                        byte[] message;
                        while ((message = ReadMessage(pipe)) != null)
                        {
                            EventHandler<MessageEventArgs> handler = MessageReceived;
                            if (handler != null)
                                handler(this, new MessageEventArgs(message));
                        }
                    }
                    catch (IOException) { }
                }
                Action disconnected = OnDisconnect;
                if (disconnected != null)
                    disconnected();
            }
        }

        /// <summary>
        /// Gives null when the pipe ends before a whole message.
        /// </summary>
        private static byte[] ReadMessage(Stream pipe)
        {
            byte[] length = ReadExactly(pipe, 4);
            if (length == null)
                return null;
            return ReadExactly(pipe, length[0] | length[1] << 8 | length[2] << 16 | length[3] << 24);
        }

        private static byte[] ReadExactly(Stream pipe, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = pipe.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }
    }
}
