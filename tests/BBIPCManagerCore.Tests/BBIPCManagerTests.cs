/*
 * Runs BBIPCManager end to end inside the test process: each test creates managers under the same
 * server id and checks delivery by client name, leaving the sender out, request and reply through
 * Send, timeouts, the client list, and what happens when the serving manager ends. Listen turns
 * the Message event into a BlockingCollection, so a test can wait for a message with a time limit
 * instead of racing its delivery.
 */
using BBIPCManagerCore;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Xunit;

namespace BBIPCManagerCore.Tests
{
    public class BBIPCManagerTests
    {
        public class Payload
        {
            public string Text { get; set; }
            public int Number { get; set; }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own Guid, and its
        /// managers never meet those of any other test.
        /// </summary>
        readonly string serverId = "Test IPC Manager " + Guid.NewGuid();

        /// <summary>
        /// Subscribing also counts as readiness; EnumClients_SeeAClientWhileItLives shows a client
        /// turning ready only after this call, so call it before posting.
        /// </summary>
        static BlockingCollection<BBIPCManagerMessageEventArgs> Listen(BBIPCManager manager)
        {
            var received = new BlockingCollection<BBIPCManagerMessageEventArgs>();
            manager.Message += (sender, e) => received.Add(e);
            return received;
        }

        [Fact]
        public void PostObject_ReachesTheNamedClient()
        {
            using (var hub = new BBIPCManager(serverId, "HUB"))
            using (var recorder = new BBIPCManager(serverId, "Recorder"))
            {
                var received = Listen(recorder);

                // The 1 is the number of clients the post reached, here the single Recorder.
                Assert.Equal(1, hub.PostObject(7, new Payload { Text = "clip.mp4", Number = 3 }, "Recorder", true));

                // TryTake waits up to 5000 ms. The args name the sender (HUB and its id), not the
                // receiver.
                Assert.True(received.TryTake(out var e, 5000));
                Assert.Equal(7, e.Type);
                Assert.Equal("HUB", e.ClientName);
                Assert.Equal(hub.GetClientId(), e.ClientId);
                var payload = e.MessageAs<Payload>();
                Assert.Equal("clip.mp4", payload.Text);
                Assert.Equal(3, payload.Number);
            }
        }

        [Fact]
        public void Post_ExcludeSelf_ReachesOnlyTheOtherClientOfTheSameName()
        {
            using (var first = new BBIPCManager(serverId, "Recorder"))
            using (var second = new BBIPCManager(serverId, "Recorder"))
            {
                var toFirst = Listen(first);
                var toSecond = Listen(second);

                // Both managers are named Recorder. With the flag true the sender is left out, so
                // the count is 1 and only first is reached.
                Assert.Equal(1, second.Post(5, "launch", "Recorder", true));

                Assert.True(toFirst.TryTake(out var e, 5000));
                Assert.Equal("launch", e.MessageAs<string>());
                // Gives a stray delivery to the sender 300 ms to show up.
                Assert.False(toSecond.TryTake(out _, 300));
            }
        }

        [Fact]
        public void Send_ReturnsTheReplyToItsMessageId()
        {
            using (var hub = new BBIPCManager(serverId, "HUB"))
            using (var editor = new BBIPCManager(serverId, "Editor"))
            {
                // Replies by client id and the incoming MessageId. Traced: editor sends type 10
                // with "license", and the hub posts type 11 with Text "license done" back to the
                // editor.
                hub.Message += (sender, e) => hub.PostObjectById(e.Type + 1, new Payload { Text = e.Message + " done" }, e.ClientId, e.MessageId);

                // Send blocks until the message answering its id comes back or 5 s pass, and
                // returns that message.
                var reply = editor.Send(10, "license", "HUB", true, TimeSpan.FromSeconds(5));

                Assert.NotNull(reply);
                Assert.Equal(11, reply.Type);
                Assert.Equal("license done", reply.MessageAs<Payload>().Text);
            }
        }

        [Fact]
        public void Send_TimesOutWhenNobodyAnswers()
        {
            using (var hub = new BBIPCManager(serverId, "HUB"))
            using (var editor = new BBIPCManager(serverId, "Editor"))
            {
                var received = Listen(hub);

                // The hub listens but never answers, so Send gives null after 300 ms. The TryTake
                // then shows that the message did arrive, so the null comes from the timeout, not
                // from a failed delivery.
                Assert.Null(editor.Send(10, null, "HUB", true, TimeSpan.FromMilliseconds(300)));
                Assert.True(received.TryTake(out _, 1000));
                // No client named Recorder exists, and even with TimeSpan.Zero, which the next
                // test uses as no time limit, Send returns null instead of waiting.
                Assert.Null(editor.Send(10, null, "Recorder", true, TimeSpan.Zero));
            }
        }

        [Fact]
        public void Send_WithoutTimeOut_EndsWhenTheTargetLeaves()
        {
            using (var hub = new BBIPCManager(serverId, "HUB"))
            {
                // Not in a using, because its own handler disposes it on the first message. Send
                // with no time limit can then only end because the target left, and it gives null.
                var editor = new BBIPCManager(serverId, "Editor");
                editor.Message += (sender, e) => editor.Dispose();

                Assert.Null(hub.Send(10, null, "Editor", true, TimeSpan.Zero));
            }
        }

        [Fact]
        public void EnumClients_SeeAClientWhileItLives()
        {
            using (var hub = new BBIPCManager(serverId, "HUB"))
            {
                var agent = new BBIPCManager(serverId, "FTSUploadAgent");
                Assert.True(hub.HasClientOfName("FTSUploadAgent"));
                // Listed as soon as it is created, but not ready until something subscribes to
                // Message.
                Assert.False(hub.EnumClients().Single(x => x.Name == "FTSUploadAgent").IsReady);
                Listen(agent);
                var client = hub.EnumClients().Single(x => x.Name == "FTSUploadAgent");
                Assert.True(client.IsReady);
                Assert.Equal(agent.GetClientId(), client.Id);
                // All managers live in this process, so the listed ProcessId is its own.
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, client.ProcessId);

                agent.Dispose();

                // Checked right after Dispose, so the hub sees the client leave at once;
                // afterwards only the hub itself is listed.
                Assert.False(hub.HasClientOfName("FTSUploadAgent"));
                Assert.Single(hub.EnumClients());
            }
        }

        [Fact]
        public void WhenTheServingManagerEnds_TheOthersKeepTalking()
        {
            // Made first and outside a using because the test ends it midway, leaving recorder and
            // editor to carry on without it.
            var hub = new BBIPCManager(serverId, "HUB");
            using (var recorder = new BBIPCManager(serverId, "Recorder"))
            using (var editor = new BBIPCManager(serverId, "Editor"))
            {
                var received = Listen(editor);

                // The wait below polls up to 50 times at 100 ms each, 5 s in all, until recorder
                // again lists two clients, itself and editor.
                hub.Dispose();
                // The one that takes the port over serves; the other joins it again a moment later.
                for (int i = 0; i < 50 && recorder.EnumClients().Length < 2; i++)
                    System.Threading.Thread.Sleep(100);

                Assert.Equal(1, recorder.PostObject(3, new Payload { Number = 1 }, "Editor"));
                Assert.True(received.TryTake(out var e, 5000));
                Assert.Equal("Recorder", e.ClientName);
                // OrderBy because the test does not rely on the order of EnumClients. The hub is
                // gone and the other two see each other.
                Assert.Equal(new[] { "Editor", "Recorder" }, editor.EnumClients().Select(x => x.Name).OrderBy(x => x));
            }
        }
    }
}
