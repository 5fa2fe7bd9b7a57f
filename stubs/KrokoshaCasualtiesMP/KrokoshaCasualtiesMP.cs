// Stand-in for the KrokoshaCasualtiesMP multiplayer mod: no network, an outbox of sent messages and
// delivery of a message handed in to the registered receiver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    public delegate void MessageReceiver(uint senderClientId, ref NetDataReader reader);

    public sealed class SentMessage
    {
        /// <summary>"server", or the client id it went to.</summary>
        public string Target;
        public byte[] Data;
    }

    public static class Net
    {
        private static readonly Dictionary<ushort, MessageReceiver> ServerReceivers = new Dictionary<ushort, MessageReceiver>();
        private static readonly Dictionary<ushort, MessageReceiver> ClientReceivers = new Dictionary<ushort, MessageReceiver>();

        public static bool is_server;
        public static bool is_client_or_host;
        public static readonly Transport TRANSPORT = new Transport();
        public static readonly List<SentMessage> Outbox = new List<SentMessage>();

        public static void RegisterServerReciever(ushort id, MessageReceiver receiver) => ServerReceivers.Add(id, receiver);
        public static void RegisterClientReciever(ushort id, MessageReceiver receiver) => ClientReceivers.Add(id, receiver);

        public static NetDataWriter CreateWriter(ushort id)
        {
            var writer = new NetDataWriter();
            writer.Put(id);
            return writer;
        }

        public static void Server_SendTo(ref DeliveryMethod method, ref NetDataWriter writer, ref uint clientId) =>
            Keep(clientId.ToString(), writer);

        public static void Server_SendToClients(ref DeliveryMethod method, ref NetDataWriter writer, ref IReadOnlyList<uint> clientIds)
        {
            foreach (uint id in clientIds)
                Keep(id.ToString(), writer);
        }

        internal static void Keep(string target, NetDataWriter writer) =>
            Outbox.Add(new SentMessage { Target = target, Data = writer.CopyData() });

        /// <summary>Hands a received message to the server receiver (on a server) or the client receiver.</summary>
        public static void Deliver(byte[] data, uint senderClientId)
        {
            var reader = new NetDataReader(data);
            ushort id = reader.GetUShort();
            var receivers = is_server ? ServerReceivers : ClientReceivers;
            if (receivers.TryGetValue(id, out MessageReceiver receiver))
                receiver(senderClientId, ref reader);
        }

        public static void Reset()
        {
            ServerReceivers.Clear();
            ClientReceivers.Clear();
            Outbox.Clear();
            is_server = is_client_or_host = false;
            NetBody.NetIdToNetBody.Clear();
            ServerMain.ClientIds.Clear();
            NetPlayer.LOCAL_PLAYER = new NetPlayer();
        }
    }

    public sealed class Transport
    {
        public void Client_Send(ref DeliveryMethod method, ref NetDataWriter writer) => Net.Keep("server", writer);
    }

    public class NetBody : MonoBehaviour
    {
        public static readonly Dictionary<uint, NetBody> NetIdToNetBody = new Dictionary<uint, NetBody>();

        public uint netId;
        public Body body;
        public bool is_local;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => NetIdToNetBody[netId] = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyNPC()
        {
            NetIdToNetBody.Remove(netId);
            Destroy(gameObject);
        }
    }

    public sealed class NetPlayer
    {
        public static NetPlayer LOCAL_PLAYER = new NetPlayer();
        public static event Action<NetPlayer> OnPlayerLeft;

        public uint clientId;

        public static void RaisePlayerLeft(NetPlayer player) => OnPlayerLeft?.Invoke(player);
    }

    public static class WorldgenPatches
    {
        public static event Action OnWorldgenFinish;

        public static void RaiseWorldgenFinish() => OnWorldgenFinish?.Invoke();
    }

    public static class ServerMain
    {
        /// <summary>Every connected client id, the host's own included.</summary>
        public static readonly List<uint> ClientIds = new List<uint>();

        public static IReadOnlyList<uint> AllClientIdsExceptHost =>
            ClientIds.Where(id => id != NetPlayer.LOCAL_PLAYER.clientId).ToList();

        public static List<uint> GetListOfClientIdsExceptThisAndHost(uint clientId) =>
            ClientIds.Where(id => id != clientId && id != NetPlayer.LOCAL_PLAYER.clientId).ToList();
    }
}
