/*
 * Sends the run's stat dictionaries, haul total and cart total to one player, and only when the
 * local client is host. SendTo adds up three senders, each returning 1 when its RPC went out and 0
 * when it was skipped or threw, so its result runs from 0 to 3. The stat dictionaries are read by
 * reflection and split into blocks for the PunManager view. When that view or the dictionaries are
 * unavailable, the game's own full dictionary sync runs instead, with stripping switched off only
 * for that call.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RepoLateJoin.Join
{
    // Resends the run's statistics and totals to a late joiner. Each resend is idempotent
    // (it assigns the value the host already holds).
    internal static class StatsSync
    {
        /// <summary>
        /// Private game fields read by reflection: the haul total, every stat dictionary by name,
        /// and each dictionary's strip value.
        /// </summary>
        private static readonly FieldInfo TotalHaulField = Reflect.Field(typeof(RoundDirector), "totalHaul");
        private static readonly FieldInfo DictionariesField = Reflect.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        private static readonly FieldInfo StripValuesField = Reflect.Field(typeof(StatsManager), "stripTheseDictionaries");

        internal static int SendTo(Player target)
        {
            if (!PunGate.Ready) return 0;
            if (target == null || !PhotonNetwork.IsMasterClient) return 0;

            // Example: stats and haul sent but no ShopManager in the scene gives 1 + 1 + 0 = 2.
            int sent = 0
                + ResyncStatDictionaries(target)
                + SendHaulTotal(target)
                + SendShoppingCost(target);

            if (sent > 0) Log.Debug("Re-sent run statistics and totals for late joiners.");
            return sent;
        }

        // Sends every stat dictionary to the one player, four dictionaries per RPC. Falls back
        // to the game's full sync when the host's view or dictionaries are not available.
        internal static int ResyncStatDictionaries(Player target)
        {
            // This method is internal and can be called on its own, so it checks the target
            // itself; without PunManager or StatsManager it returns 0, because the fallback needs
            // PunManager.
            if (PunManager.instance == null || StatsManager.instance == null || target == null) return 0;

            PhotonView view = PunManager.instance.GetComponent<PhotonView>();
            SortedDictionary<string, Dictionary<string, int>> dictionaries =
                Reflect.Get<SortedDictionary<string, Dictionary<string, int>>>(DictionariesField, StatsManager.instance);
            // A view with no id or unreadable dictionaries falls back to the full sync rather than
            // giving up.
            if (view == null || view.ViewID == 0 || dictionaries == null) return ResyncEveryone();

            try
            {
                // When the strip table is null, no entry is stripped.
                Dictionary<string, int> stripValues = Reflect.Get<Dictionary<string, int>>(StripValuesField, StatsManager.instance);
                List<Hashtable> blocks = new List<Hashtable>();
                Hashtable current = new Hashtable();

                // SortedDictionary yields dictionaries in key order, so the same data always
                // splits into the same blocks.
                foreach (KeyValuePair<string, Dictionary<string, int>> dictionary in dictionaries)
                {
                    // Entries equal to the dictionary's strip value are left out of the snapshot.
                    int strip = 0;
                    bool hasStrip = stripValues != null && stripValues.TryGetValue(dictionary.Key, out strip);
                    Hashtable deltas = new Hashtable();
                    foreach (KeyValuePair<string, int> entry in dictionary.Value)
                    {
                        if (hasStrip && entry.Value == strip) continue;
                        deltas[entry.Key] = entry.Value;
                    }

                    // A dictionary whose entries are all stripped is still sent, as an empty table
                    // under its name.
                    current[dictionary.Key] = deltas;
                    // Example: 10 dictionaries give blocks of 4, 4 and 2, so three RPCs.
                    if (current.Count == 4) { blocks.Add(current); current = new Hashtable(); }
                }
                // Adds the last partial block; with an exact multiple of four, current is empty
                // here and nothing is added.
                if (current.Count > 0) blocks.Add(current);

                for (int i = 0; i < blocks.Count; i++)
                {
                    // The flag is true only on the final block, marking the end of the sequence.
                    view.RPC("ReceiveSyncData", target, blocks[i], i == blocks.Count - 1);
                }
                Log.Debug("Sent the run statistics (" + blocks.Count + " part(s)) to " + JoinQueue.Name(target) + ".");
                // Counts as one unit in SendTo's total, however many blocks were sent.
                return 1;
            }
            catch (System.Exception e)
            {
                // A throw partway through leaves earlier blocks already delivered while still
                // returning 0.
                Log.Debug("Could not send the run statistics: " + e);
                return 0;
            }
        }

        /// <summary>
        /// Uses PunManager.instance without a null check; its only caller has already checked it at
        /// the top.
        /// </summary>
        private static int ResyncEveryone()
        {
            // The previous setting is saved so the finally block restores it even when the sync
            // throws.
            bool before = PunManager.instance.syncStripPlayers;
            try
            {
                // Stripping is turned off just for this one sync and restored afterwards.
                PunManager.instance.syncStripPlayers = false;
                PunManager.instance.SyncAllDictionaries();
                Log.Debug("Re-ran the full stat dictionary sync for the new player.");
                return 1;
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not re-run the stat dictionary sync: " + e);
                return 0;
            }
            finally { PunManager.instance.syncStripPlayers = before; }
        }

        private static int SendHaulTotal(Player target)
        {
            if (PunManager.instance == null || RoundDirector.instance == null) return 0;
            PhotonView view = PunManager.instance.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) return 0;

            // Read before the try block, straight from RoundDirector's private field.
            int haul = Reflect.Get<int>(TotalHaulField, RoundDirector.instance);
            try
            {
                view.RPC("SyncHaul", target, haul);
                Log.Debug("Sent the current haul total (" + haul + ") to the new player.");
                return 1;
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not send the haul total: " + e);
                return 0;
            }
        }

        private static int SendShoppingCost(Player target)
        {
            if (PunManager.instance == null || ShopManager.instance == null) return 0;
            PhotonView view = PunManager.instance.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) return 0;

            try
            {
                // The cart total is read from ShopManager when sending and again for the log line.
                view.RPC("UpdateShoppingCostRPC", target, ShopManager.instance.totalCost);
                Log.Debug("Sent the current cart total (" + ShopManager.instance.totalCost + ").");
                return 1;
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not send the cart total: " + e);
                return 0;
            }
        }
    }
}
