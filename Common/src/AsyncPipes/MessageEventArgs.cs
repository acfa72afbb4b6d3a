using System;

namespace Common.AsyncPipes
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(byte[] message)
        {
            Message = message;
        }

        /// <summary>
        /// The bytes of one message, without its length.
        /// </summary>
        public byte[] Message { get; private set; }
    }
}
