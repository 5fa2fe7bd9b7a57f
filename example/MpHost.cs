// The host's part for the multiplayer mod's stand-in: roles, the local and remote players' NetBodies
// and the messages sent and received. Only touched with --mp, so single-player runs never load the mod.
using System;
using System.IO;
using System.Linq;
using System.Text;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using UnityEngine;

namespace PlayerCustomizer.Example
{
    internal static class MpHost
    {
        /// <summary>
        /// Any role other than "server" makes a client. The local player's id is registered as a
        /// client id like a joined player's.
        /// </summary>
        internal static void Start(string role, uint clientId)
        {
            Net.Reset();
            Net.is_server = role == "server";
            Net.is_client_or_host = true;
            NetPlayer.LOCAL_PLAYER = new NetPlayer { clientId = clientId };
            ServerMain.ClientIds.Add(clientId);
        }

        internal static void Stop() => Net.Reset();

        internal static void AddNetBody(Body body, uint clientId, bool local)
        {
            var netBody = body.gameObject.AddComponent<NetBody>();
            netBody.netId = clientId;
            netBody.body = body;
            netBody.is_local = local;
        }

        internal static Body FindBody(uint clientId) =>
            NetBody.NetIdToNetBody.TryGetValue(clientId, out NetBody nb) && nb != null ? nb.body : null;

        internal static string Run(GameHost host, string[] a)
        {
            // Every mp subcommand needs a role from the command line.
            if (host.MpRole == null)
                return "mp: start with --mp server|client <clientId>\n";
            switch (a.Length > 1 ? a[1] : "")
            {
                case "join":
                    uint joined = uint.Parse(a[2]);
                    ServerMain.ClientIds.Add(joined);
                    // A remote player gets a fresh body named "Player" plus its id, marked not
                    // local. One frame then runs so the new body's components update before the
                    // next command.
                    AddNetBody(host.BuildBody("Player" + joined), joined, false);
                    host.Frames(1);
                    return $"joined {joined}\n";
                case "leave":
                    uint left = uint.Parse(a[2]);
                    ServerMain.ClientIds.Remove(left);
                    // Only the id is filled in on the NetPlayer that is passed on. The departed
                    // player's body is not removed here.
                    NetPlayer.RaisePlayerLeft(new NetPlayer { clientId = left });
                    return $"left {left}\n";
                case "worldgen":
                    WorldgenPatches.RaiseWorldgenFinish();
                    return "worldgen finished\n";
                case "sent":
                    return string.Concat(Net.Outbox.Select(Describe));
                case "save":
                    Directory.CreateDirectory(a[2]);
                    var sb = new StringBuilder();
                    for (int i = 0; i < Net.Outbox.Count; i++)
                    {
                        // Files are numbered by outbox position, e.g. "000-to-5.bin". Clearing the
                        // outbox afterwards makes the next save restart at 000 and "sent" list
                        // only newer messages.
                        string file = Path.Combine(a[2], $"{i:000}-to-{Net.Outbox[i].Target}.bin");
                        File.WriteAllBytes(file, Net.Outbox[i].Data);
                        sb.Append(file).Append('\n');
                    }
                    Net.Outbox.Clear();
                    return sb.ToString();
                case "deliver":
                    // Takes a file and the sender's client id, then runs one frame so the received
                    // message can be handled.
                    Net.Deliver(File.ReadAllBytes(a[2]), uint.Parse(a[3]));
                    host.Frames(1);
                    return "";
                default:
                    return "mp: join ID | leave ID | worldgen | sent | save DIR | deliver FILE FROM\n";
            }
        }

        /// <summary>Target, message id, owner id and size of one sent message.</summary>
        private static string Describe(SentMessage m)
        {
            var reader = new NetDataReader(m.Data);
            // Reads a ushort id and then a uint owner from the start of the message.
            ushort id = reader.GetUShort();
            uint owner = reader.GetUInt();
            return $"to {m.Target}: message {id} owner {owner} {m.Data.Length} bytes\n";
        }
    }
}
