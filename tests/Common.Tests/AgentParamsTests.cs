/*
 * Round-trips the agent's request and reply parameter types through DataContractJsonSerializer to
 * pin down their JSON shape. Write and Read are paired in every check: one serializes a value to
 * UTF-8 JSON text, the other parses that text back. The ping test expects members to appear under
 * their plain names, and nested lists of process, behavior and command objects to survive the
 * trip. The register test expects the request type to be written under field names containing
 * k__BackingField, while the reply type reads plain token and success keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Common.Agent;
using Common.Behavior;
using Common.Command;
using Common.Process;
using Xunit;

namespace Common.Tests
{
    public class AgentParamsTests
    {
        /// <summary>
        /// The serializer is built for the static type T, not for the value's runtime type. ToArray
        /// copies the whole buffer whatever the stream position is.
        /// </summary>
        private static string Write<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// The result is cast to T, so the JSON must match the shape that T's serializer expects.
        /// </summary>
        private static T Read<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        [Fact]
        public void PingParamsTravelUnderTheirPropertyNames()
        {
            AgentEvents.Proc proc = new AgentEvents.Proc { proc_id = 5, proc_name = "a.exe", proc_file_path = @"C:\a.exe", proc_hash = "h" };
            AgentPingParams ping = new AgentPingParams
            {
                version = "1.2", update_seq = 7, token = "t", ping_time = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                running_procs = new List<string[]> { new[] { "a.exe", "5" } },
                hashes = new List<ProcessObject> { new ProcessObject(proc) },
                behaviors = new List<BehaviorObject> { new BehaviorObject(proc, "n", "d", 3, false, 0) },
                logFile = "log",
            };

            string json = Write(ping);
            // Checks that the member goes out as a plain key with a bare number, not under a
            // backing-field name.
            Assert.Contains("\"update_seq\":7", json);
            AgentPingParams back = Read<AgentPingParams>(json);
            Assert.Equal("1.2", back.version);
            // The read value is converted to UTC before it is compared with the UTC original.
            Assert.Equal(ping.ping_time, back.ping_time.ToUniversalTime());
            Assert.Equal(new[] { "a.exe", "5" }, back.running_procs[0]);
            Assert.Equal("h", back.hashes[0].proc_hash);
            Assert.Equal("n", back.behaviors[0].behavior_name);

            // Here the second constructor argument becomes isBlack, which the test expects to read
            // back as true.
            AgentPingReturnParams updates = Read<AgentPingReturnParams>(Write(new AgentPingReturnParams
            {
                updates = new List<CommandObject> { new CommandObject(proc, true, false) { url = "u" } }
            }));
            Assert.Equal("u", updates.updates[0].url);
            Assert.True(updates.updates[0].isBlack);
        }

        [Fact]
        public void RegisterParamsTravelByTheirFields()
        {
            string json = Write(new AgentRegisterParams { version = "1", machinename = "pc" });
            // The register request is written with backing-field names, so only JSON with those
            // keys reads back into it; the test's own output does.
            Assert.Contains("k__BackingField", json);
            Assert.Equal("pc", Read<AgentRegisterParams>(json).machinename);

            // The reply is read from hand-written JSON with plain keys, so a reply must use the
            // names token and success.
            AgentRegisterReturnParams back = Read<AgentRegisterReturnParams>("{\"token\":\"abc\",\"success\":true}");
            Assert.Equal("abc", back.token);
            Assert.True(back.success);
        }
    }
}
