/*
 * Brings one late-joining player's view of the level up to the host's current state by replaying,
 * to that player alone, the RPCs the game uses to change level objects. Parts lists named send
 * functions, built once and cached. Each takes the target Player and returns how many RPCs or
 * events it queued. Most scan the scene with FindObjectsOfType, read private game fields through
 * Reflect with a fallback value, and go through Rpc, which calls the object's own PhotonView.
 * DeadChildren is the one piece of level state kept between calls: RememberDestroyed fills it,
 * SendDeadChildren replays it, and Clear empties it.
 */
namespace RepoLateJoin.Join
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using ExitGames.Client.Photon;
    using Photon.Pun;
    using Photon.Realtime;
    using RepoLateJoin.Core;
    using RepoLateJoin.Lobby;
    using UnityEngine;

    /// <summary>
    /// WHAT THE LEVEL LOOKS LIKE, for the player who joined AFTER it was built. The game
    /// changes most level state through RPCs that a late joiner never saw, so each part
    /// below replays the matching RPC to him alone, built from the host's current state.
    /// </summary>
    internal static class LevelStateSync
    {
        /// <summary>The state that a mine is replayed in.</summary>
        private const int MineReplayState = 2;

        /// <summary>
        /// Resolved once, when the class is first used. Each read later passes Reflect.Get a
        /// fallback value, and the fallbacks are chosen so that a failed read usually sends nothing
        /// or a neutral state.
        /// </summary>
        private static readonly FieldInfo EnemySpawnedField = Reflect.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo DiscoveredField = Reflect.Field(typeof(ValuableObject), "discovered");
        private static readonly FieldInfo HingeBrokenField = Reflect.Field(typeof(PhysGrabHinge), "broken");
        private static readonly FieldInfo HingeDeadField = Reflect.Field(typeof(PhysGrabHinge), "dead");
        private static readonly FieldInfo CosmeticHealthField = Reflect.Field(typeof(CosmeticWorldObject), "healthAmountTarget");
        private static readonly FieldInfo DeadSetField = Reflect.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo SteamIdField = Reflect.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo HealthField = Reflect.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealthField = Reflect.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly FieldInfo StandBrokenField = Reflect.Field(typeof(UpgradeStand), "isBroken");
        private static readonly FieldInfo KeycardStateField = Reflect.Field(typeof(ShopKeycardDoor), "currentState");
        private static readonly FieldInfo ChargingField = Reflect.Field(typeof(ChargingStation), "isCharging");
        private static readonly FieldInfo ChargeSegmentField = Reflect.Field(typeof(ChargingStation), "lastSentSegment");
        private static readonly FieldInfo IsMeleeField = Reflect.Field(typeof(PhysGrabObject), "isMelee");
        private static readonly FieldInfo MineStateField = Reflect.Field(typeof(ItemMine), "state");
        private static readonly FieldInfo TvBrokenField = Reflect.Field(typeof(FlatScreenTV), "broken");
        private static readonly FieldInfo VehicleStageField = Reflect.Field(typeof(ItemVehicle), "currentDestructionStateIndex");
        private static readonly FieldInfo BalloonPlacementsField = Reflect.Field(typeof(EnemyBirthdayBoy), "balloonPlacements");

        /// <summary>Destroyed child views: view id to prefix.</summary>
        private static readonly Dictionary<int, int> DeadChildren = new Dictionary<int, int>();

        /// <summary>
        /// Components replayed by their currentState field: type name, RPC, and the
        /// state name that is not replayed (null replays every state).
        /// </summary>
        private static readonly (string Type, string Rpc, string Skip)[] StateObjects =
        {
            ("ItemValuableBox", "StateSetRPC", null),
            ("FanTrap", "SetStateRPC", null),
            ("ValuableEgg", "SetStateRPC", "Explode"),
            ("BlenderValuable", "SetStateRPC", null),
            ("CrystalBallValuable", "SetStateRPC", null),
            ("FlamethrowerValuable", "SetStateRPC", null),
            ("IceSawValuable", "SetStateRPC", null),
            ("FireExtinguisherValuable", "SetStateRPC", null),
            ("ScreamDollValuable", "SetStateRPC", null),
            ("JackhammerValuable", "SetStateRPC", null),
            ("TrafficLightValuable", "SetStateRPC", null),
            ("ValuableWizardTimeGlass", "SetStateRPC", null),
            ("ValuableArcticSnowBike", "SetStateRPC", null),
        };

        /// <summary>
        /// Cache for Parts. Clear leaves it alone because it holds functions, not level state.
        /// </summary>
        private static (string Name, Func<Player, int> Send)[] _parts;

        internal static void Clear()
        {
            // Only the destroyed-view list is reset; anything else these parts send is read fresh
            // from the scene each time they run.
            DeadChildren.Clear();
        }

        /// <summary>
        /// Remembered when a child view (not the root of its spawn) is destroyed, so the
        /// destroy can be sent to a late joiner.
        /// </summary>
        internal static void RememberDestroyed(PhotonView view)
        {
            // A view whose ViewID equals its InstantiationId is the root of its spawn and is not
            // recorded. Views with no assigned id (below 1) are ignored too.
            if (view == null || view.ViewID < 1 || view.ViewID == view.InstantiationId)
            {
                return;
            }

            // Keyed by ViewID, so a second destroy of the same view overwrites the entry instead
            // of adding a duplicate.
            DeadChildren[view.ViewID] = view.Prefix;
        }

        /// <summary>
        /// The replay parts, by name. Every part goes to the late joiner alone, so
        /// nobody else's state moves.
        /// </summary>
        internal static (string Name, Func<Player, int> Send)[] Parts
        {
            // Built on first read; later reads return the same array.
            get { return _parts ?? (_parts = BuildParts()); }
        }

        /// <summary>
        /// The order of this list is the order of the parts. The 16 fixed parts come first, then
        /// the 13 StateObjects entries, then balloons last, giving 30 parts in all.
        /// </summary>
        private static (string Name, Func<Player, int> Send)[] BuildParts()
        {
            List<(string, Func<Player, int>)> parts = new List<(string, Func<Player, int>)>
            {
                // THE PROP SWITCHES FIRST: the director's own setup RPC.
                ("prop switches", SendPropSwitches),

                // Destroyed child objects, remembered as they went.
                ("destroyed objects", SendDeadChildren),

                ("doors", SendHinges),

                // Spawned or despawned, as the host has them.
                ("enemies", SendEnemies),
                ("discovered valuables", SendDiscovered),
                ("cosmetic boxes", SendCosmeticHealth),
                ("death heads", SendDeathHeads),
                ("players", SendPlayers),
                ("haul list", SendHaulList),
                ("upgrade stands", SendStands),
                ("keycard doors", SendKeycardDoors),
                ("charging stations", SendChargingStations),
                ("melee weapons", SendMelee),
                ("mines", SendMines),
                ("TVs", SendTvs),
                ("vehicles", SendVehicles),
            };

            // THE SIMPLE REPLAYS: one state RPC per object, targeted at the late joiner
            // alone. The types are named, and resolved by name when the part runs.
            foreach ((string type, string rpc, string skip) in StateObjects)
            {
                // The type name doubles as the part name. Each lambda captures that iteration's
                // own type, rpc and skip values, because foreach makes fresh variables per pass.
                parts.Add((type, target => SendObjectStates(target, type, rpc, skip)));
            }

            // BIRTHDAY BALLOONS: the placement list, then every balloon still floating.
            parts.Add(("birthday balloons", SendBalloons));
            return parts.ToArray();
        }

        private static int SendPropSwitches(Player target)
        {
            // THE DIRECTOR'S OWN SETUP RPC, sent to the late joiner alone. Nothing to
            // send before the level has generated.
            if (ValuableDirector.instance == null)
            {
                // Counts as zero sent when there is no director yet.
                return 0;
            }

            // Returns 1 when the RPC was queued and 0 otherwise, so the part reports at most one.
            return Rpc(ValuableDirector.instance, "VolumesAndSwitchSetupRPC", target)
                ? 1
                : 0;
        }

        /// <summary>
        /// The view no longer exists on the host, so view.RPC cannot be called. Instead a raw event
        /// is built in the layout PUN uses for RPCs (code 200; keys 0 view id, 1 prefix, 2 server
        /// timestamp, 3 method name).
        /// </summary>
        private static int SendDeadChildren(Player target)
        {
            int sent = 0;
            foreach (KeyValuePair<int, int> item in DeadChildren)
            {
                Hashtable parameters = new Hashtable
                {
                    [(byte)0] = item.Key,
                    [(byte)2] = PhotonNetwork.ServerTimestamp,
                    [(byte)3] = "DestroyPhysGrabObjectRPC",
                };
                // The prefix key is left out unless it is positive. A stored Prefix of 0 or -1
                // sends only keys 0, 2 and 3.
                if (item.Value > 0)
                {
                    parameters[(byte)1] = (short)item.Value;
                }

                // Only events that RaiseInternal reports as raised are counted.
                if (PhotonCacheCleaner.RaiseInternal(200, parameters,
                    new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } }))
                {
                    sent++;
                }
            }

            return sent;
        }

        /// <summary>
        /// Only active hinges are found. A hinge both broken and dead gets two RPCs, break before
        /// destroy, and counts as 2.
        /// </summary>
        private static int SendHinges(Player target)
        {
            int sent = 0;
            foreach (PhysGrabHinge hinge in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
            {
                if (Reflect.Get(HingeBrokenField, hinge, false) &&
                    Rpc(hinge, "HingeBreakRPC", target)) { sent++; }
                if (Reflect.Get(HingeDeadField, hinge, false) &&
                    Rpc(hinge, "DestroyHingeRPC", target)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// Inactive objects are included, so an enemy whose object is switched off is still found.
        /// Every enemy found gets exactly one of SpawnRPC or DespawnRPC, chosen by its Spawned
        /// field.
        /// </summary>
        private static int SendEnemies(Player target)
        {
            int sent = 0;
            foreach (EnemyParent enemy in UnityEngine.Object.FindObjectsOfType<EnemyParent>(true))
            {
                bool spawned = Reflect.Get(EnemySpawnedField, enemy, false);
                if (Rpc(enemy, spawned ? "SpawnRPC" : "DespawnRPC", target)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// A valuable is replayed only when discovered reads true; a failed read falls back to
        /// false and sends nothing.
        /// </summary>
        private static int SendDiscovered(Player target)
        {
            int sent = 0;
            foreach (ValuableObject item in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            {
                if (Reflect.Get(DiscoveredField, item, false) &&
                    Rpc(item, "DiscoverRPC", target)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// Every cosmetic object gets one health update. If the field cannot be read, 1f is sent.
        /// </summary>
        private static int SendCosmeticHealth(Player target)
        {
            int sent = 0;
            foreach (CosmeticWorldObject cosmetic in UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>())
            {
                if (Rpc(cosmetic, "HealthUpdateRPC", target,
                    Reflect.Get(CosmeticHealthField, cosmetic, 1f))) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// A head is skipped when it has no avatar or the avatar's steam id is null or empty;
        /// SetupRPC is sent with that id.
        /// </summary>
        private static int SendDeathHeads(Player target)
        {
            int sent = 0;
            foreach (PlayerDeathHead head in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>(true))
            {
                string steamId = head.playerAvatar != null
                    ? Reflect.Get(SteamIdField, head.playerAvatar, (string)null) : null;
                if (!string.IsNullOrEmpty(steamId) && Rpc(head, "SetupRPC", target, steamId)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// The target's own avatar is skipped, since his state is his own.
        /// </summary>
        private static int SendPlayers(Player target)
        {
            int sent = 0;
            foreach (PlayerAvatar avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>(true))
            {
                if (avatar.photonView == null || avatar.photonView.Owner == target)
                {
                    continue;
                }

                // A dead avatar gets only the death RPC, with -1 as its argument, and no health
                // update.
                if (Reflect.Get(DeadSetField, avatar, false))
                {
                    if (Rpc(avatar, "PlayerDeathRPC", target, -1)) { sent++; }
                    continue;
                }

                // Living avatars get their current and max health, each falling back to 100 when
                // unread, followed by two false flags.
                if (avatar.playerHealth != null && Rpc(avatar.playerHealth, "UpdateHealthRPC", target,
                    Reflect.Get(HealthField, avatar.playerHealth, 100),
                    Reflect.Get(MaxHealthField, avatar.playerHealth, 100), false, false)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// Replays each haul entry on that object's own view. Null entries and objects without a
        /// valid view are skipped.
        /// </summary>
        private static int SendHaulList(Player target)
        {
            if (RoundDirector.instance == null)
            {
                return 0;
            }

            int sent = 0;
            foreach (GameObject item in RoundDirector.instance.dollarHaulList)
            {
                if (item != null && Rpc(item.transform, "AddToDollarHaulListRPC", target)) { sent++; }
            }

            return sent;
        }

        private static int SendStands(Player target)
        {
            int sent = 0;
            foreach (UpgradeStand stand in UnityEngine.Object.FindObjectsOfType<UpgradeStand>())
            {
                if (Reflect.Get(StandBrokenField, stand, false) &&
                    Rpc(stand, "SetBrokenRPC", target)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// Only active doors are scanned. State 0, the enum's default and also the fallback when
        /// the read fails, is not replayed; any other state is sent as its int value.
        /// </summary>
        private static int SendKeycardDoors(Player target)
        {
            int sent = 0;
            foreach (ShopKeycardDoor door in UnityEngine.Object.FindObjectsOfType<ShopKeycardDoor>())
            {
                int state = (int)Reflect.Get(KeycardStateField, door, default(ShopKeycardDoor.State));
                if (state != 0 &&
                    Rpc(door, "StateSetRPC", target, state)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// A station can produce two RPCs: its last sent segment, when it is 0 or more, and the
        /// start of charging when isCharging is true. The segment is narrowed to a byte for the
        /// RPC.
        /// </summary>
        private static int SendChargingStations(Player target)
        {
            int sent = 0;
            foreach (ChargingStation station in UnityEngine.Object.FindObjectsOfType<ChargingStation>())
            {
                int segment = Reflect.Get(ChargeSegmentField, station, -1);
                if (segment >= 0 && Rpc(station, "ChargingStationSegmentChangedRPC", target, (byte)segment))
                {
                    sent++;
                }

                if (Reflect.Get(ChargingField, station, false) &&
                    Rpc(station, "StartChargeRPC", target)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// isMelee reading false on the melee item's PhysGrabObject sends MeleeBreakRPC. The
        /// fallback is true, so an unreadable field sends nothing.
        /// </summary>
        private static int SendMelee(Player target)
        {
            int sent = 0;
            foreach (ItemMelee melee in UnityEngine.Object.FindObjectsOfType<ItemMelee>())
            {
                PhysGrabObject grab = melee.GetComponent<PhysGrabObject>();
                if (grab != null && !Reflect.Get(IsMeleeField, grab, true) &&
                    Rpc(melee, "MeleeBreakRPC", target)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// Only mines whose state, cast to int, equals MineReplayState are replayed, and they are
        /// sent that same value. A mine in state 1 or 3 sends nothing.
        /// </summary>
        private static int SendMines(Player target)
        {
            int sent = 0;
            foreach (ItemMine mine in UnityEngine.Object.FindObjectsOfType<ItemMine>())
            {
                if ((int)Reflect.Get(MineStateField, mine, default(ItemMine.States)) != MineReplayState)
                {
                    continue;
                }

                if (Rpc(mine, "StateSetRPC", target, MineReplayState)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// Every TV gets its broken flag, true or false. An unreadable field sends true.
        /// </summary>
        private static int SendTvs(Player target)
        {
            int sent = 0;
            foreach (FlatScreenTV tv in UnityEngine.Object.FindObjectsOfType<FlatScreenTV>())
            {
                if (Rpc(tv, "BrokenOrNotRPC", target, Reflect.Get(TvBrokenField, tv, true))) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// -1 is the fallback for an unreadable stage and is skipped; stage 0 and above is sent.
        /// </summary>
        private static int SendVehicles(Player target)
        {
            int sent = 0;
            foreach (ItemVehicle vehicle in UnityEngine.Object.FindObjectsOfType<ItemVehicle>())
            {
                int stage = Reflect.Get(VehicleStageField, vehicle, -1);
                if (stage >= 0 && Rpc(vehicle, "ChangeDestructionStateRPC", target, stage)) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// The type and its currentState field are looked up by name every time the part runs; when
        /// no such field is found, the part sends nothing.
        /// </summary>
        private static int SendObjectStates(Player target, string typeName, string rpc, string skip)
        {
            Type type = Reflect.TypeByName(typeName);
            FieldInfo state = Reflect.Field(type, "currentState");
            if (state == null)
            {
                return 0;
            }

            int sent = 0;
            foreach (UnityEngine.Object item in UnityEngine.Object.FindObjectsOfType(type))
            {
                // skip is compared with the enum value's name. For example, a ValuableEgg whose
                // state prints as "Explode" is skipped, while a null skip never matches a non-null
                // value.
                object value = state.GetValue(item);
                if (value == null || value.ToString() == skip)
                {
                    continue;
                }

                // Convert.ToInt32 turns the enum into its underlying number, which is what the
                // state RPC is sent with.
                if (Rpc((Component)item, rpc, target, Convert.ToInt32(value))) { sent++; }
            }

            return sent;
        }

        /// <summary>
        /// For each birthday enemy, inactive ones included, the placement list goes first, then one
        /// spawn RPC per balloon, so the placements exist on the joiner before the balloons.
        /// </summary>
        private static int SendBalloons(Player target)
        {
            int sent = 0;
            foreach (EnemyBirthdayBoy boy in UnityEngine.Object.FindObjectsOfType<EnemyBirthdayBoy>(true))
            {
                List<int> placements = Reflect.Get(BalloonPlacementsField, boy,
                    (List<int>)null);
                if (placements != null && Rpc(boy, "SyncBalloonPlacementsRPC", target,
                    placements.ToArray()))
                {
                    sent++;
                }

                // Entries whose object is gone, whose balloon is popped, or whose move transform
                // is missing are skipped.
                foreach (KeyValuePair<Vector3, GameObject> entry in boy.balloons)
                {
                    if (entry.Value == null)
                    {
                        continue;
                    }

                    BirthdayBoyBalloon balloon = entry.Value.GetComponentInChildren<BirthdayBoyBalloon>();
                    if (balloon == null || balloon.popped || balloon.moveTransform == null)
                    {
                        continue;
                    }

                    // Sent on the enemy's view with the dictionary key, the balloon's current
                    // world position, its local scale and its speed.
                    if (Rpc(boy, "SpawnBalloonRPC", target,
                        entry.Key, balloon.moveTransform.position,
                        balloon.moveTransform.localScale, balloon.randomSpeed))
                    {
                        sent++;
                    }
                }
            }

            return sent;
        }

        /// <summary>
        /// Looks for the PhotonView on the owner's own GameObject only, not its parents. A missing
        /// view, or one with ViewID below 1, counts as not sent.
        /// </summary>
        private static bool Rpc(Component owner, string method, Player target, params object[] args)
        {
            PhotonView view = owner != null ? owner.GetComponent<PhotonView>() : null;
            if (view == null || view.ViewID < 1)
            {
                return false;
            }

            try
            {
                // Only the target player receives the call, so nobody else's state moves.
                view.RPC(method, target, args);
                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged and counted as not sent, so one bad object does not stop the
                // rest of its part.
                Log.Debug("Could not replay " + method + " on view " + view.ViewID + ": " + ex);
                return false;
            }
        }
    }
}
