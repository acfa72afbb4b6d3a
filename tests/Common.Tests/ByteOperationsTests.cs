/*
 * Checks that ByteOperations.fromBytes decodes agent structures from raw buffers laid out at fixed
 * byte offsets. The Put helpers write UTF-16 text or integers into a zero-filled buffer at the
 * offsets each layout gives, and each test then compares every decoded field. A buffer one byte
 * shorter than the structure must be rejected with ArgumentException. TrayTests reuses the Put
 * helpers for its own layout.
 */
using System;
using System.Text;
using Common.Agent;
using Xunit;

namespace Common.Tests
{
    public class ByteOperationsTests
    {
        /// <summary>
        /// Writes text as UTF-16 at offset; the zeros after it end the string.
        /// </summary>
        internal static void Put(byte[] bytes, int offset, string text)
        {
            // No terminator is written, so this relies on new byte[] being zero-filled; text
            // longer than its field runs into the next field.
            Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, offset);
        }

        internal static void Put(byte[] bytes, int offset, long value, int size)
        {
            // Copies the low size bytes of the long in the machine's byte order. For example, -5
            // with size 4 gives the four low bytes of a sign-extended long, which read back as the
            // int -5.
            Array.Copy(BitConverter.GetBytes(value), 0, bytes, offset, size);
        }

        [Fact]
        public void ProcIsReadFromItsLayout()
        {
            // proc_id at 0, proc_file_path at 4 (1000 chars), proc_name at 2004, proc_hash at 4004 (40 chars).
            byte[] bytes = new byte[4084 + 16];
            Put(bytes, 0, 1234, 4);
            Put(bytes, 4, @"C:\Windows\evil.exe");
            Put(bytes, 2004, "evil.exe");
            // 39 characters leave one zero character in the 40-character field to end the string.
            Put(bytes, 4004, new string('a', 39));

            AgentEvents.Proc proc = ByteOperations.fromBytes<AgentEvents.Proc>(bytes);

            Assert.Equal(1234, proc.proc_id);
            Assert.Equal(@"C:\Windows\evil.exe", proc.proc_file_path);
            Assert.Equal("evil.exe", proc.proc_name);
            Assert.Equal(new string('a', 39), proc.proc_hash);
        }

        [Fact]
        public void NotificationIsReadWithItsPadding()
        {
            // alert_type at 0, then padding: proc_details at 4, score at 4088, source_id at 4092,
            // behavior_desc at 4094 (1000 chars), behavior_name at 6094 (100 chars),
            // behavior_id at 6296, timestamp at 6304; 6312 bytes in all.
            byte[] bytes = new byte[6312];
            // Only the low byte is set; the rest of the field stays zero.
            bytes[0] = 3;
            Put(bytes, 4, 77, 4);
            // 2008 is proc_details at 4 plus proc_name's offset of 2004 inside Proc.
            Put(bytes, 2008, "a.exe");
            // Score starts right where the embedded Proc ends: 4 + 4084 = 4088.
            Put(bytes, 4088, -5, 4);
            bytes[4092] = 9;
            Put(bytes, 4094, "opened the camera");
            Put(bytes, 6094, "camera");
            // behavior_name ends at 6094 + 200 = 6294, so two padding bytes come before
            // behavior_id at 6296.
            Put(bytes, 6296, 31, 4);
            // behavior_id ends at 6300, and the 8-byte timestamp starts at the next multiple of 8,
            // 6304.
            Put(bytes, 6304, 133000000000000000L, 8);

            AgentEvents.Notification notification = ByteOperations.fromBytes<AgentEvents.Notification>(bytes);

            Assert.Equal(3, notification.alert_type);
            Assert.Equal(77, notification.proc_details.proc_id);
            Assert.Equal("a.exe", notification.proc_details.proc_name);
            Assert.Equal(-5, notification.score);
            Assert.Equal(9, notification.source_id);
            Assert.Equal("opened the camera", notification.behavior_desc);
            Assert.Equal("camera", notification.behavior_name);
            Assert.Equal(31, notification.behavior_id);
            Assert.Equal(133000000000000000L, notification.timestamp);
        }

        [Fact]
        public void ShortBufferThrows()
        {
            // One byte below Proc's 4084-byte size.
            Assert.Throws<ArgumentException>(() => ByteOperations.fromBytes<AgentEvents.Proc>(new byte[4083]));
        }
    }
}
