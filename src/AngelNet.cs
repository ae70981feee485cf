/*
 * Carries every angel event over one Netcode named message, and every event type is packed into
 * the same fixed-layout Packet. Server code calls Broadcast, which runs the handler locally at
 * once and then sends the packet to every other connected client. Client code calls ToServer,
 * which on a host goes straight to the local handler. OnMsg decodes incoming bytes, filters them
 * by direction using the type number and passes them to Handle, the single dispatch point into
 * AngelEnemy and AngelDirector. Nothing is received until Register has installed the handler.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace AngelColgante
{
    /// <summary>Canal de red propio del mod (por named message, no necesita NetworkObjects nuevos).</summary>
    internal static class AngelNet
    {
        /// <summary>
        /// Sender and receiver must use the same name for a message to reach OnMsg.
        /// </summary>
        private const string Msg = "AngelColgante.Msg";

        /// <summary>
        /// Sent as one byte. The number also carries the direction: OnMsg treats values below 20 as
        /// server-to-client and values of 20 or more as client-to-server, so a new type must be
        /// numbered into the matching range.
        /// </summary>
        internal enum MessageType : byte
        {
            State = 1,       // server → todos: actor, estado
            Pos = 2,         // server → todos: actor, punto, altura
            ThreadAdd = 3,   // server → todos: actor, tipo de hilo, punto
            ThreadRemove = 4,// server → todos: actor, tipo de hilo
            Mark = 5,        // server → todos/objetivo: cliente, ángulo, duración
            Grab = 6,        // server → todos: actor, cliente, posición, ángulo al atrapar
            Untied = 7,      // server → todos: cliente se desató solo
            Release = 8,     // server → todos: soltado por tiempo
            Beam = 9,        // server → todos: actor, origen, dirección, radio
            ClearMark = 10,
            Unhang = 11,     // server → todos: jugador cuyo cuerpo se descuelga
            Touch = 20,      // cliente → server
            Cut = 21,
            Untie = 22,
            UnhangReq = 23,  // cliente → server: cortar la soga de ese jugador
            Escape = 24,     // cliente → server: se teletransporto estando atrapado
        }

        /// <summary>
        /// Fields a type does not use stay at their defaults but are still written, so every
        /// payload is 33 bytes: 1 type byte, two 4-byte ints, a 4-byte float, a 12-byte Vector3 and
        /// an 8-byte ulong.
        /// </summary>
        internal struct Packet
        {
            internal MessageType Type;
            internal int Index, Detail;
            internal float Scalar;
            internal Vector3 Position;
            internal ulong Id;
        }

        private static NetworkManager NM => NetworkManager.Singleton;
        internal static bool IsServer => NM != null && NM.IsServer;

        internal static void Register()
        {
            // The null-conditional covers a missing NetworkManager as well as a missing messaging
            // manager; both cases log the warning and register nothing.
            CustomMessagingManager manager = NM?.CustomMessagingManager;
            if (manager == null)
            {
                Plugin.Log.LogWarning("[AngelColgante] CustomMessagingManager no disponible");
                return;
            }
            // Register runs on every StartOfRound.Start, so any earlier handler under this name is
            // removed first. An exception from removing a handler that is not there is ignored.
            try { manager.UnregisterNamedMessageHandler(Msg); } catch { }
            manager.RegisterNamedMessageHandler(Msg, OnMsg);
        }

        /// <summary>
        /// The write order here must match the read order in OnMsg exactly. The 33 bytes fit in the
        /// 64-byte buffer, and the Temp allocation is released by the using declaration.
        /// </summary>
        private static void Send(in Packet p, ulong target, NetworkDelivery delivery)
        {
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp);
            writer.WriteValueSafe((byte)p.Type);
            writer.WriteValueSafe(p.Index);
            writer.WriteValueSafe(p.Detail);
            writer.WriteValueSafe(p.Scalar);
            writer.WriteValueSafe(p.Position);
            writer.WriteValueSafe(p.Id);
            NM.CustomMessagingManager.SendNamedMessage(Msg, target, writer, delivery);
        }

        /// <summary>Envía a todos los clientes conectados (incluido el host) y se procesa también local.</summary>
        internal static void Broadcast(Packet p, bool unreliable = false)
        {
            if (!IsServer)
            {
                return;
            }
            // The server handles its own copy directly and skips its id in the loop, so OnMsg
            // never sees a host's own broadcasts.
            Handle(NM.LocalClientId, p);
            foreach (ulong id in NM.ConnectedClientsIds)
            {
                if (id == NM.LocalClientId)
                {
                    continue;
                }
                // UnreliableSequenced drops packets that arrive after a newer one. The local copy
                // above is handled whatever this flag is.
                Send(p, id, unreliable ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.Reliable);
            }
        }

        internal static void ToServer(Packet p)
        {
            if (NM == null)
            {
                return;
            }
            // On a host the host's own client id becomes the sender, so PlayerIndexOf resolves it
            // to the host's player slot.
            if (NM.IsServer)
            {
                Handle(NM.LocalClientId, p);
            }
            else
            {
                Send(p, NetworkManager.ServerClientId, NetworkDelivery.Reliable);
            }
        }

        private static void OnMsg(ulong sender, FastBufferReader reader)
        {
            // The type byte is cast without a range check, so an unknown value passes the filters
            // below but matches no case in Handle.
            Packet p = default;
            reader.ReadValueSafe(out byte type);
            p.Type = (MessageType)type;
            reader.ReadValueSafe(out p.Index);
            reader.ReadValueSafe(out p.Detail);
            reader.ReadValueSafe(out p.Scalar);
            reader.ReadValueSafe(out p.Position);
            reader.ReadValueSafe(out p.Id);

            // Mensajes del servidor solo se aceptan si vienen del servidor.
            if ((byte)p.Type < 20 && sender != NetworkManager.ServerClientId)
            {
                return;
            }
            // Mensajes de cliente → servidor solo se procesan en el servidor.
            if ((byte)p.Type >= 20 && !IsServer)
            {
                return;
            }
            Handle(sender, p);
        }

        /// <summary>
        /// Touch, Cut, Untie and Escape first turn the sender's client id into a player slot, which
        /// is -1 when no controlled player matches, and pass it on unchanged. Exceptions are caught
        /// and logged with the message type, so a failing handler does not propagate into Broadcast
        /// before it sends to the clients.
        /// </summary>
        private static void Handle(ulong sender, Packet p)
        {
            try
            {
                switch (p.Type)
                {
                    case MessageType.State:
                        // Angel messages identify the angel by Id. If no angel matches, the
                        // null-conditional drops the message.
                        AngelEnemy.Find(p.Id)?.OnState(p.Index, p.Detail);
                        break;
                    case MessageType.Pos:
                        AngelEnemy.Find(p.Id)?.OnPos(p.Position, p.Scalar);
                        break;
                    case MessageType.ThreadAdd:
                        AngelDirector.OnThreadAdd(p.Index, p.Position, p.Scalar);
                        break;
                    case MessageType.ThreadRemove:
                        AngelDirector.OnThreadRemove(p.Index, p.Detail);
                        break;
                    case MessageType.Mark:
                        AngelDirector.OnMark(p.Index, p.Scalar, p.Position, p.Detail);
                        break;
                    case MessageType.ClearMark:
                        AngelDirector.OnClearMark(p.Index);
                        break;
                    case MessageType.Grab:
                        AngelDirector.OnGrab(p.Index, p.Id, p.Position, p.Scalar);
                        break;
                    case MessageType.Untied:
                        AngelDirector.OnUntied(p.Index, p.Detail);
                        break;
                    case MessageType.Release:
                        AngelDirector.OnRelease(p.Index, p.Detail);
                        break;
                    case MessageType.Beam:
                        AngelDirector.OnBeam(p.Position, p.Scalar);
                        break;
                    case MessageType.Touch:
                        AngelDirector.ServerOnTouch(PlayerIndexOf(sender), p.Index);
                        break;
                    case MessageType.Cut:
                        AngelDirector.ServerOnCut(PlayerIndexOf(sender), p.Index, p.Detail);
                        break;
                    case MessageType.Untie:
                        AngelDirector.ServerOnUntie(PlayerIndexOf(sender), p.Index);
                        break;
                    case MessageType.UnhangReq:
                        // The server does not act on the request itself. It re-broadcasts it as
                        // Unhang with the same player index, which runs locally through Broadcast
                        // and then on all clients; the sender is not used.
                        Broadcast(new Packet { Type = MessageType.Unhang, Index = p.Index });
                        break;
                    case MessageType.Unhang:
                        AngelDirector.OnUnhang(p.Index);
                        break;
                    case MessageType.Escape:
                        AngelDirector.ServerRelease(PlayerIndexOf(sender), safe: true);
                        break;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[AngelColgante] Error en mensaje {p.Type}: {e}");
            }
        }

        /// <summary>
        /// Returns the first slot holding a controlled player whose actualClientId matches. Returns
        /// -1 when there is no round or no slot matches.
        /// </summary>
        internal static int PlayerIndexOf(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return -1;
            }
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player != null && player.isPlayerControlled && player.actualClientId == clientId)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Out-of-range indices, including the -1 from PlayerIndexOf, give null instead of
        /// throwing; a slot in range may still hold null.
        /// </summary>
        internal static PlayerControllerB Player(int index)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || index < 0 || index >= round.allPlayerScripts.Length)
            {
                return null;
            }
            return round.allPlayerScripts[index];
        }

        /// <summary>
        /// Gives the local controller's playerClientId as an int, or -1 while no local controller
        /// is set.
        /// </summary>
        internal static int LocalIndex
        {
            get
            {
                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                return local == null ? -1 : (int)local.playerClientId;
            }
        }
    }
}
