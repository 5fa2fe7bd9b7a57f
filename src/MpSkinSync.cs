/*
 * Shares each player's sprite set with the other players through the multiplayer library's network
 * layer. Initialize patches NetBody.Start and DestroyNPC and subscribes to the worldgen,
 * player-left and scene-unload events. When the local body starts, handlers are registered, and
 * the current set is applied locally and broadcast as a zipped package. Clients send full skins
 * and single-sprite patches to the server, which checks that the sender owns them, applies them to
 * MultiplayerRegistry and relays them to the other clients. A single static instance serves the
 * static network callbacks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// Sprite-set sync over KrokoshaCasualtiesMP's registered message ids.
    /// Hooks into <c>NetBody.Start</c> / <c>NetBody.DestroyNPC</c> to detect local
    /// body spawns and broadcast the local skin without running any UI code on
    /// remote machines.
    /// </summary>
    internal sealed class MpSkinSync : IMpSkinHooks
    {
        /// <summary>
        /// Message ids for full-skin and sprite-patch messages; every peer must send and register
        /// with the same pair for the messages to be received.
        /// </summary>
        private const ushort SkinFullMessageId  = 17240;
        private const ushort SkinPatchMessageId = 17241;

        /// <summary>
        /// Set by Initialize; the static callbacks read it and do nothing while it is null.
        /// </summary>
        private static MpSkinSync _instance;
        private readonly ManualLogSource _log;
        private SpriteService _sprites;
        /// <summary>
        /// Guards RegisterHandlers; cleared on scene unload so that the next session registers
        /// again.
        /// </summary>
        private bool _handlersRegistered;
        private readonly LivePreviewDebouncer _preview = new LivePreviewDebouncer();

        private MpSkinSync(ManualLogSource log) { _log = log; }

        internal static bool IsAvailable()
        {
            // Detects the multiplayer assembly by name among the assemblies already loaded; an
            // assembly loaded afterwards is not seen.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "KrokoshaCasualtiesMP") return true;
            return false;
        }

        internal static void Initialize(ManualLogSource log, Harmony harmony, SpriteService sprites)
        {
            try
            {
                // The instance is published to SpriteService before any patching, so it stays
                // reachable even if a patch below throws and the catch only logs.
                _instance = new MpSkinSync(log) { _sprites = sprites };
                SpriteService.Mp = _instance;

                // A method that cannot be found is skipped, and that hook stays unpatched while
                // the rest of the wiring continues.
                var startMi = AccessTools.Method(typeof(NetBody), "Start");
                if (startMi != null)
                    harmony.Patch(startMi,
                        postfix: new HarmonyMethod(typeof(MpSkinSync), nameof(NetBodyStartPostfix)));

                var destroyMi = AccessTools.Method(typeof(NetBody), "DestroyNPC");
                if (destroyMi != null)
                    harmony.Patch(destroyMi,
                        prefix: new HarmonyMethod(typeof(MpSkinSync), nameof(NetBodyDestroyPrefix)));

                WorldgenPatches.OnWorldgenFinish += _instance.OnWorldgenFinish;
                NetPlayer.OnPlayerLeft += _instance.OnPlayerLeft;
                SceneManager.sceneUnloaded += _instance.OnSceneUnloaded;

                log.LogInfo("Multiplayer skin sync wired (KrokoshaCasualtiesMP).");
            }
            catch (Exception ex)
            {
                log.LogError($"MP skin sync init failed: {ex}");
            }
        }

        // ------------------------------------------------------------------
        // IMpSkinHooks
        // ------------------------------------------------------------------

        public bool IsActive
        {
            get
            {
                // Any exception while reading the network flags counts as inactive.
                try { return Net.is_server || Net.is_client_or_host; }
                catch { return false; }
            }
        }

        public bool IsLocalBody(Body body)
        {
            if (body == null) return false;
            try
            {
                // When the local client id has an entry, that entry alone decides the result; only
                // a missing entry or an exception falls back to the camera's body.
                if (NetBody.NetIdToNetBody.TryGetValue(NetPlayer.LOCAL_PLAYER.clientId, out NetBody nb))
                    return nb != null && nb.body == body;
            }
            catch { }
            return PlayerCamera.main != null && PlayerCamera.main.body == body;
        }

        public bool IsLocalLimb(Limb limb)
        {
            if (limb == null) return false;
            // A limb is local when its nearest Body, searched from the limb's own object upward,
            // is the local body.
            return IsLocalBody(limb.GetComponentInParent<Body>());
        }

        public Body GetLocalBody()
        {
            try
            {
                // Unlike IsLocalBody, an entry whose body is null also falls through to the
                // camera's body.
                if (NetBody.NetIdToNetBody.TryGetValue(NetPlayer.LOCAL_PLAYER.clientId, out NetBody nb)
                    && nb?.body != null)
                    return nb.body;
            }
            catch { }
            return PlayerCamera.main != null ? PlayerCamera.main.body : null;
        }

        public void ApplyLocalSkin(string setName,
            IReadOnlyDictionary<string, Sprite> sprites)
        {
            if (!IsActive) return;

            Body body = GetLocalBody();
            if (body == null) return;

            uint clientId = NetPlayer.LOCAL_PLAYER.clientId;
            MultiplayerRegistry.Register(clientId, body);

            // Built only from sprites that are already loaded; a null package leaves the registry
            // with just the body registration above.
            PlayerSkinPackage pkg = PlayerSkinPackage.FromLoadedSprites(setName, sprites);
            if (pkg != null)
                MultiplayerRegistry.ApplyPackage(clientId, pkg);
        }

        public void OnLocalSetChanged(string setName)
        {
            if (!IsActive) return;
            if (string.IsNullOrEmpty(setName)) return;
            BroadcastLocalFullSkin(setName);
        }

        public void OnSpriteSaved(string setName)
        {
            // Same registered message as character switch; receiver just re-applies.
            OnLocalSetChanged(setName);
        }

        public void OnLivePreview(string setName, string spriteName, byte[] pngBytes)
        {
            if (!IsActive) return;
            if (pngBytes == null || pngBytes.Length == 0) return;
            if (string.IsNullOrEmpty(spriteName)) return;
            // Checked last, so a call rejected by the earlier guards does not open a debounce
            // window for that sprite.
            if (!_preview.ShouldSend(spriteName)) return;

            uint ownerId = NetPlayer.LOCAL_PLAYER.clientId;
            // The patch is applied to the local registry entry before it is sent, and the debounce
            // limits both steps.
            MultiplayerRegistry.ApplySpritePatch(ownerId, spriteName, pngBytes, setName);
            SendSpritePatch(ownerId, spriteName, pngBytes);
        }

        // ------------------------------------------------------------------
        // Harmony postfix / prefix
        // ------------------------------------------------------------------

        private static void NetBodyStartPostfix(NetBody __instance)
        {
            // Does nothing when no instance exists.
            _instance?.OnNetBodyStart(__instance);
        }

        private static void NetBodyDestroyPrefix(NetBody __instance)
        {
            // Errors while removing are swallowed so that they do not escape the prefix into
            // DestroyNPC.
            try { MultiplayerRegistry.Remove(__instance.netId); } catch { }
        }

        private void OnNetBodyStart(NetBody nb)
        {
            if (!IsActive || nb == null || nb.body == null) return;

            // The registry is keyed by netId here and by clientId elsewhere; the NetIdToNetBody
            // lookups by clientId treat the two as the same id.
            uint netId = nb.netId;
            MultiplayerRegistry.Register(netId, nb.body);

            if (nb.is_local)
            {
                // Handlers are registered before the broadcast, so this peer can receive skins
                // from the first local spawn onward.
                RegisterHandlers();
                _log.LogInfo($"Local body spawned (clientId={netId}, is_server={Net.is_server}).");

                ApplyLocalSkin(_sprites.CurrentCharacter, _sprites.LoadedSprites);
                BroadcastLocalFullSkin(_sprites.CurrentCharacter);
            }
            else
            {
                _log.LogInfo($"Remote body spawned (clientId={netId}).");
            }

            // On the server, every body spawn, local or remote, pushes the stored skins to that
            // id; SyncExistingSkinsToClient skips the server's own id.
            if (Net.is_server)
                SyncExistingSkinsToClient(netId);
        }

        private void OnWorldgenFinish()
        {
            if (!IsActive) return;
            RegisterHandlers();

            // Worldgen-finish typically runs after the local body has spawned;
            // ensure the local registry entry exists and broadcast our current set.
            try
            {
                // Re-runs the local spawn path: handler registration is skipped by its flag, but
                // the skin is applied and broadcast again.
                if (NetBody.NetIdToNetBody.TryGetValue(
                    NetPlayer.LOCAL_PLAYER.clientId, out NetBody nb)
                    && nb?.body != null)
                    OnNetBodyStart(nb);
            }
            catch { }

            _log.LogInfo("Multiplayer skin sync active after worldgen.");
        }

        private void OnPlayerLeft(NetPlayer plr)
        {
            if (plr != null)
                MultiplayerRegistry.Remove(plr.clientId);
        }

        private void OnSceneUnloaded(Scene scene)
        {
            // Clearing the flag lets the next session register again; if the library still holds
            // the ids, RegisterHandlers logs a warning for each one and continues.
            MultiplayerRegistry.Clear();
            _preview.Reset();
            _handlersRegistered = false;
        }

        // ------------------------------------------------------------------
        // Handler registration (idempotent)
        // ------------------------------------------------------------------

        private void RegisterHandlers()
        {
            // The flag is set before registering, so a registration that fails is not retried
            // until the next scene unload.
            if (_handlersRegistered) return;
            _handlersRegistered = true;

            // The two checks are independent, so a peer for which both flags are true gets both
            // server and client receivers.
            if (Net.is_server)
            {
                // An ArgumentException is read as the id already being registered; it is logged
                // and the next registration still runs.
                try { Net.RegisterServerReciever(SkinFullMessageId,  Srv_FullSkin);  }
                catch (ArgumentException) { _log.LogWarning($"Server receiver {SkinFullMessageId} already registered."); }
                try { Net.RegisterServerReciever(SkinPatchMessageId, Srv_Patch);     }
                catch (ArgumentException) { _log.LogWarning($"Server receiver {SkinPatchMessageId} already registered."); }
            }
            if (Net.is_client_or_host)
            {
                try { Net.RegisterClientReciever(SkinFullMessageId,  Cl_FullSkin);   }
                catch (ArgumentException) { _log.LogWarning($"Client receiver {SkinFullMessageId} already registered."); }
                try { Net.RegisterClientReciever(SkinPatchMessageId, Cl_Patch);      }
                catch (ArgumentException) { _log.LogWarning($"Client receiver {SkinPatchMessageId} already registered."); }
            }

            _log.LogInfo($"Skin network handlers registered " +
                         $"(is_server={Net.is_server}, is_client_or_host={Net.is_client_or_host}).");
        }

        // --- Server side ---

        private static void Srv_FullSkin(uint senderClientId, ref NetDataReader reader)
        {
            var self = _instance;
            if (self == null) return;
            try
            {
                // Fields are read in the order SendFullSkin writes them: owner id, has-skin flag,
                // then a length-prefixed zip only when the flag is true.
                uint ownerId  = reader.GetUInt();
                bool hasSkin  = reader.GetBool();
                byte[] zip    = hasSkin ? reader.GetBytesWithLength() : null;
                // The whole payload is read before the ownership check; a skin sent for another
                // owner is dropped without being applied or relayed.
                if (ownerId != senderClientId) return;

                if (hasSkin)
                {
                    // Received packages get an empty set name because only the zip bytes travel
                    // over the wire.
                    PlayerSkinPackage pkg = PlayerSkinPackage.FromZipBytes(string.Empty, zip);
                    if (pkg != null)
                    {
                        MultiplayerRegistry.ApplyPackage(ownerId, pkg);
                        self._log.LogInfo($"Server applied skin from client {ownerId} ({pkg.Sprites.Count} sprites).");
                    }
                }
                // Relayed to every client except the sender and the host, including messages whose
                // hasSkin is false.
                self.RelayFullSkin(ownerId, hasSkin, zip, senderClientId);
            }
            catch (Exception ex) { self._log.LogWarning($"Srv_FullSkin: {ex.Message}"); }
        }

        private static void Cl_FullSkin(uint senderClientId, ref NetDataReader reader)
        {
            var self = _instance;
            if (self == null) return;
            try
            {
                uint ownerId  = reader.GetUInt();
                bool hasSkin  = reader.GetBool();
                byte[] zip    = hasSkin ? reader.GetBytesWithLength() : null;
                // Skips messages without a skin and echoes of the local player's own skin, which
                // the local side applied before sending.
                if (!hasSkin || ownerId == NetPlayer.LOCAL_PLAYER.clientId) return;

                PlayerSkinPackage pkg = PlayerSkinPackage.FromZipBytes(string.Empty, zip);
                if (pkg != null)
                {
                    MultiplayerRegistry.ApplyPackage(ownerId, pkg);
                    self._log.LogInfo($"Remote skin for client {ownerId} ({pkg.Sprites.Count} sprites).");
                }
            }
            catch (Exception ex) { self._log.LogWarning($"Cl_FullSkin: {ex.Message}"); }
        }

        private static void Srv_Patch(uint senderClientId, ref NetDataReader reader)
        {
            var self = _instance;
            if (self == null) return;
            try
            {
                uint   ownerId = reader.GetUInt();
                string sprite  = reader.GetString();
                byte[] png     = reader.GetBytesWithLength();
                // Same ownership check as for full skins; a patch with an empty sprite name is
                // dropped as well.
                if (ownerId != senderClientId) return;
                if (string.IsNullOrEmpty(sprite)) return;

                MultiplayerRegistry.ApplySpritePatch(ownerId, sprite, png, string.Empty);
                self.RelaySpritePatch(ownerId, sprite, png, senderClientId);
            }
            catch (Exception ex) { self._log.LogWarning($"Srv_Patch: {ex.Message}"); }
        }

        private static void Cl_Patch(uint senderClientId, ref NetDataReader reader)
        {
            var self = _instance;
            if (self == null) return;
            try
            {
                uint   ownerId = reader.GetUInt();
                string sprite  = reader.GetString();
                byte[] png     = reader.GetBytesWithLength();
                // Patches for the local owner are ignored because OnLivePreview applied them
                // before sending.
                if (ownerId == NetPlayer.LOCAL_PLAYER.clientId) return;

                MultiplayerRegistry.ApplySpritePatch(ownerId, sprite, png, string.Empty);
            }
            catch (Exception ex) { self._log.LogWarning($"Cl_Patch: {ex.Message}"); }
        }

        // ------------------------------------------------------------------
        // Sending
        // ------------------------------------------------------------------

        private void BroadcastLocalFullSkin(string setName)
        {
            uint ownerId = NetPlayer.LOCAL_PLAYER.clientId;
            // Prefers the sprites already loaded in SpriteService and falls back to reading the
            // set folder; when both return null, nothing is sent.
            PlayerSkinPackage pkg =
                PlayerSkinPackage.FromLoadedSprites(setName, _sprites.LoadedSprites)
                ?? PlayerSkinPackage.FromSetFolder(setName);
            if (pkg == null) return;

            SendFullSkin(ownerId, pkg.ZipBytes);
            _log.LogInfo($"Broadcast skin {setName} ({pkg.ZipBytes.Length} bytes).");
        }

        private void SendFullSkin(uint ownerId, byte[] zip)
        {
            // Layout is owner id, true, then the length-prefixed zip, which the full-skin
            // receivers read back in that order.
            NetDataWriter w = Net.CreateWriter(SkinFullMessageId);
            w.Put(ownerId);
            w.Put(true);
            w.PutBytesWithLength(zip);

            // On the server, the message goes directly to all clients except the host; otherwise
            // it goes to the server, which checks it and relays it.
            if (Net.is_server) { SendToAll(w); return; }
            LiteNetLib.DeliveryMethod method = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.TRANSPORT.Client_Send(ref method, ref w);
        }

        private void RelayFullSkin(uint ownerId, bool hasSkin, byte[] zip, uint excludeClientId)
        {
            if (!Net.is_server) return;
            NetDataWriter w = Net.CreateWriter(SkinFullMessageId);
            w.Put(ownerId);
            w.Put(hasSkin);
            // The zip is written only when hasSkin is true, matching the receivers' conditional
            // read.
            if (hasSkin) w.PutBytesWithLength(zip);
            SendToOthers(w, excludeClientId);
        }

        private void SendSpritePatch(uint ownerId, string spriteName, byte[] png)
        {
            NetDataWriter w = Net.CreateWriter(SkinPatchMessageId);
            w.Put(ownerId);
            w.Put(spriteName);
            // Layout is owner id, sprite name, then the length-prefixed PNG, read back in that
            // order by Srv_Patch and Cl_Patch.
            w.PutBytesWithLength(png);

            if (Net.is_server) { SendToAll(w); return; }
            LiteNetLib.DeliveryMethod method = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.TRANSPORT.Client_Send(ref method, ref w);
        }

        private void RelaySpritePatch(uint ownerId, string spriteName, byte[] png, uint excludeClientId)
        {
            if (!Net.is_server) return;
            NetDataWriter w = Net.CreateWriter(SkinPatchMessageId);
            w.Put(ownerId);
            w.Put(spriteName);
            w.PutBytesWithLength(png);
            SendToOthers(w, excludeClientId);
        }

        private void SyncExistingSkinsToClient(uint targetClientId)
        {
            // Nothing is pushed to the server's own id; each other stored entry that has zip bytes
            // is sent to the target as a separate full-skin message.
            if (!Net.is_server || targetClientId == NetPlayer.LOCAL_PLAYER.clientId) return;
            foreach (PlayerSkinEntry entry in MultiplayerRegistry.All)
            {
                // The target's own entry is not sent back to it.
                if (entry.ClientId == targetClientId) continue;
                if (entry.ZipBytes == null || entry.ZipBytes.Length == 0) continue;

                NetDataWriter w = Net.CreateWriter(SkinFullMessageId);
                w.Put(entry.ClientId);
                w.Put(true);
                w.PutBytesWithLength(entry.ZipBytes);

                LiteNetLib.DeliveryMethod method = LiteNetLib.DeliveryMethod.ReliableOrdered;
                Net.Server_SendTo(ref method, ref w, ref targetClientId);
                _log.LogInfo($"Pushed existing skin of client {entry.ClientId} to new client {targetClientId}.");
            }
        }

        private static void SendToAll(NetDataWriter writer)
        {
            if (!Net.is_server) return;
            // The host is left out of the recipients, and an empty list sends nothing.
            IReadOnlyList<uint> ids = ServerMain.AllClientIdsExceptHost;
            if (ids.Count == 0) return;
            LiteNetLib.DeliveryMethod method = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Server_SendToClients(ref method, ref writer, ref ids);
        }

        private static void SendToOthers(NetDataWriter writer, uint excludeClientId)
        {
            if (!Net.is_server) return;
            // Leaves out the original sender as well as the host; the list is passed through an
            // IReadOnlyList variable because the send call takes that exact type by ref.
            List<uint> ids = ServerMain.GetListOfClientIdsExceptThisAndHost(excludeClientId);
            if (ids.Count == 0) return;
            IReadOnlyList<uint> readonlyIds = ids;
            LiteNetLib.DeliveryMethod method = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Server_SendToClients(ref method, ref writer, ref readonlyIds);
        }
    }
}
