/*
 * Checks the mod's named-message channel by running peers on an in-process transport, where each
 * peer is a NetworkManager registered through Peer. Send pushes raw bytes from one peer to a
 * client id, and Packet builds well-formed payloads in the mod's field order. One test records
 * what a host sends to client 1 and replays it, with the same timing, into a fresh client. It then
 * checks that the client reaches the host's final state. The other tests check who may send which
 * message type, that requests act on the sender's own player, and that a truncated packet is
 * logged without stopping later ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AngelColgante.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static AngelColgante.Tests.TestRound;

namespace AngelColgante.Tests
{
    /// <summary>Network, and the rules of the mod's message channel.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Channel name the tests send on by default, so their bytes reach the mod's handler.
        /// </summary>
        private const string Msg = "AngelColgante.Msg";

        /// <summary>Another machine on the in-process transport.</summary>
        private static NetworkManager Peer(NetworkManager peer)
        {
            // Registering the manager lets the transport deliver between it and the other
            // registered managers. It returns the same manager so it can be created inline.
            InProcessTransport.Endpoints.Add(peer);
            return peer;
        }

        /// <summary>
        /// The bytes go out unchanged, so tests can send recorded or malformed content. Name and
        /// delivery can be overridden to replay exactly what was recorded.
        /// </summary>
        private static void Send(NetworkManager from, ulong to, byte[] bytes, string name = Msg, NetworkDelivery delivery = NetworkDelivery.Reliable)
        {
            using FastBufferWriter writer = new FastBufferWriter(bytes.Length, Allocator.Temp);
            writer.WriteBytesSafe(bytes);
            from.CustomMessagingManager.SendNamedMessage(name, to, writer, delivery);
        }

        /// <summary>A packet as the mod lays it out: type, index, detail, scalar, position, id.</summary>
        private static byte[] Packet(AngelNet.MessageType type, int index, int detail = 0, float scalar = 0f, Vector3 position = default)
        {
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp);
            // The payload is 1 + 4 + 4 + 4 + 12 + 8 = 33 bytes, which fits the 64-byte writer. The
            // trailing id is always zero.
            writer.WriteValueSafe((byte)type);
            writer.WriteValueSafe(index);
            writer.WriteValueSafe(detail);
            writer.WriteValueSafe(scalar);
            writer.WriteValueSafe(position);
            writer.WriteValueSafe(0UL);
            return writer.ToArray();
        }

        [Fact]
        public void AClientFedTheHostsBytesFollowsItsAngelAndDirector()
        {
            List<(float Time, string Name, byte[] Bytes, NetworkDelivery Delivery)> sent = new List<(float, string, byte[], NetworkDelivery)>();
            void Record(ulong from, ulong to, string name, byte[] bytes, NetworkDelivery delivery)
            {
                // Only traffic to client 1 is kept, because the replay later starts a client with
                // that id. The timestamps let each message be resent at its original offset.
                if (to == 1) sent.Add((Time.time, name, bytes, delivery));
            }
            InProcessTransport.Sent += Record;
            Game host = Start("players 2", "goto 1 -60 -60", "land");
            Until(() => AngelDirector.ThreadCount > 0);
            host.Play("goto 0 thread");
            Until(() => AngelDirector.GetCarry(0) != null, 60f);
            host.Play("wait 3", "teleport", "wait 2");
            // Unsubscribing before the snapshot keeps later traffic out of the recording.
            InProcessTransport.Sent -= Record;
            float end = Time.time;
            (int threads, AngelEnemy.AngelState state, Vector3 at) = (AngelDirector.ThreadCount, Angel.state, Angel.transform.position);
            // The recording must include a beam and a release, or the replay would not exercise
            // them.
            Assert.Contains(sent, m => m.Bytes[0] == (byte)AngelNet.MessageType.Beam);
            Assert.Contains(sent, m => m.Bytes[0] == (byte)AngelNet.MessageType.Release);

            Game client = Start(1UL);
            NetworkManager server = Peer(NetworkManager.StartHost(1));
            // If the first message was recorded at 12.0 s and now is 20.0 s, the shift is 8. A
            // message recorded at 13.5 s is then sent at 21.5 s.
            float shift = Time.time - sent[0].Time;
            foreach ((float time, string name, byte[] bytes, NetworkDelivery delivery) in sent)
            {
                while (Time.time < time + shift) EngineLoop.Step(Game.Step);
                Send(server, 1, bytes, name, delivery);
            }
            while (Time.time < end + shift) EngineLoop.Step(Game.Step);

            Assert.False(Angel.IsServer);
            Assert.Equal(threads, AngelDirector.ThreadCount);
            Assert.Equal(state, Angel.state);
            // The position only has to be within 1.5 units, not exact.
            Assert.True(Vector3.Distance(at, Angel.transform.position) < 1.5f);
            Assert.Null(AngelDirector.GetCarry(0));
            Assert.Empty(Named("AngelHaloJugador"));
        }

        [Fact]
        public void AClientTakesServerMessagesOnlyFromTheServerAndNoRequests()
        {
            Game client = Start(1UL);
            NetworkManager server = Peer(NetworkManager.StartHost(1));
            NetworkManager other = Peer(NetworkManager.StartClient(2));
            // The same packet is ignored from client 2 and accepted from the server, so acceptance
            // depends on the sender, not the content.
            Send(other, 1, Packet(AngelNet.MessageType.ThreadAdd, 1, 0, 75f, new Vector3(30f, 0.3f, 30f)));
            Assert.Equal(0, AngelDirector.ThreadCount);
            Send(server, 1, Packet(AngelNet.MessageType.ThreadAdd, 1, 0, 75f, new Vector3(30f, 0.3f, 30f)));
            Assert.Equal(1, AngelDirector.ThreadCount);
            // Touch is a request, so a client must not act on it even when it comes from the
            // server.
            Send(server, 1, Packet(AngelNet.MessageType.Touch, 1));
            Assert.Empty(ServerMarks());
        }

        [Fact]
        public void RequestsActForTheSendersOwnPlayer()
        {
            Game host = Start("players 3");
            NetworkManager client = Peer(NetworkManager.StartClient(1));
            AngelDirector.ServerAddThread(new Vector3(30f, 0.3f, 30f), 75f);
            // The thread index is the digits after the "AngelHilo" prefix in the object's name.
            int thread = int.Parse(Game.Threads().Single().name.Substring("AngelHilo".Length));
            Send(client, NetworkManager.ServerClientId, Packet(AngelNet.MessageType.Touch, thread));
            Assert.Equal(new[] { 1 }, ServerMarks().Keys);

            // Every player is grabbed so that an untie or escape landing on the wrong player would
            // show.
            for (int p = 0; p < 3; p++) AngelDirector.ServerGrab(p, 0, host.Players[p].transform.position, 0f);
            host.Wait(2f);
            // Only player 1, the sender, is affected, whatever the packet's index and detail say.
            // The same holds for the Escape below, where index 2 still frees player 1.
            Send(client, NetworkManager.ServerClientId, Packet(AngelNet.MessageType.Untie, 0, 2));
            Assert.Equal(new[] { false, true, false }, new[] { 0, 1, 2 }.Select(p => AngelDirector.GetCarry(p).Untied[0]));
            Send(client, NetworkManager.ServerClientId, Packet(AngelNet.MessageType.Escape, 2));
            Assert.Equal(new[] { true, false, true }, new[] { 0, 1, 2 }.Select(p => AngelDirector.GetCarry(p) != null));
        }

        [Fact]
        public void ABadPacketIsLoggedAndTheNextOneIsHandled()
        {
            Game client = Start(1UL);
            NetworkManager server = Peer(NetworkManager.StartHost(1));
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Three bytes are shorter than the 33 the reader expects, so reading overflows.
                // The finally block restores the console even if Send throws.
                Send(server, 1, new byte[] { (byte)AngelNet.MessageType.ThreadAdd, 1, 0 });
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("OverflowException", log.ToString());
            Send(server, 1, Packet(AngelNet.MessageType.ThreadAdd, 1, 0, 75f, new Vector3(30f, 0.3f, 30f)));
            // A thread being added shows the handler still works after the bad packet.
            Assert.Equal(1, AngelDirector.ThreadCount);
        }
    }
}
