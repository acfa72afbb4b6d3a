/*
 * Drives NamedPipeStreamClient against a real named pipe server to check its framing and
 * reconnection. Each frame is a 4-byte length followed by the payload, and the client must raise
 * MessageReceived once per frame, report a vanished server through OnDisconnect, and then connect
 * to a new server with the same name. The received collection and the disconnect counter are
 * shared between the client's callback and the test thread, which is why they are a
 * BlockingCollection and an Interlocked counter.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Common.AsyncPipes;
using Xunit;

namespace Common.Tests
{
    public class PipeTests
    {
        private static void Send(NamedPipeServerStream server, byte[] message)
        {
            // The length prefix is written in the machine's byte order and is followed by the
            // payload; Flush pushes both out before the next frame.
            server.Write(BitConverter.GetBytes(message.Length), 0, 4);
            server.Write(message, 0, message.Length);
            server.Flush();
        }

        [Fact]
        public void EachMessageIsRaisedOnceAndAGoneServerIsReportedAndHeardAgain()
        {
            // A fresh name keeps runs from meeting each other's pipes.
            string name = "pipe-test-" + Guid.NewGuid().ToString("N");
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            int disconnects = 0;
            // Holds the client after the second message until the first server is gone, so that
            // it cannot connect to that server while it closes.
            ManualResetEventSlim serverGone = new ManualResetEventSlim();
            NamedPipeStreamClient client = new NamedPipeStreamClient(name, PipeDirection.In);
            client.MessageReceived += (sender, args) =>
            {
                received.Add(args.Message);
                // The count first reaches 2 on the second message, so only that call blocks.
                if (received.Count == 2)
                    serverGone.Wait();
            };
            client.OnDisconnect += () => Interlocked.Increment(ref disconnects);

            using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.Out))
            {
                client.Start();
                server.WaitForConnection();
                // The payload itself starts with 1,0,0,0, so a client that misread payload bytes
                // as a new length prefix would fail here.
                Send(server, new byte[] { 1, 0, 0, 0, 9 });
                // 70000 bytes exceeds 65535 and must still arrive as one message; the cast wraps,
                // so i = 256 gives 0.
                Send(server, Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
            }
            // No disconnect may be counted yet, because the handler is still blocked while the
            // first server closes.
            Assert.Equal(0, disconnects);
            // Releases the handler, so the client can now notice that the first server is gone.
            serverGone.Set();

            byte[] first, second;
            Assert.True(received.TryTake(out first, 5000));
            Assert.Equal(new byte[] { 1, 0, 0, 0, 9 }, first);
            Assert.True(received.TryTake(out second, 5000));
            Assert.Equal(Enumerable.Range(0, 70000).Select(i => (byte)i), second);

            using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.Out))
            {
                server.WaitForConnection();
                // By the time the second server accepts, the client must have reported exactly one
                // disconnect, the one from the first server.
                Assert.Equal(1, disconnects);
                Send(server, new byte[] { 3, 0, 0, 0 });
                Assert.True(received.TryTake(out first, 5000));
                Assert.Equal(new byte[] { 3, 0, 0, 0 }, first);
            }
        }
    }
}
