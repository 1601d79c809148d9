/*
 * Binds the mod's BepInEx settings in three sections, with keys and descriptions in English,
 * Korean or Japanese. The language entry is bound first and picks which of the three is used. Bind
 * must run once before any entry is read. It reads the file's saved but unbound values by
 * reflection, copies a value saved under another language's key or an older name onto the new
 * entry, and drops those old names. Every localized entry is recorded so that a later language
 * change can rename it in place through private ConfigFile and ConfigEntryBase members.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace RepoLateJoin.Core
{
    /// <summary>
    /// The operator's settings. Entries are read live, so the REPOConfig menu applies changes without a restart.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>Config section with the language entry, which is bound before all others.</summary>
        private const string LanguageSection = "Language / 언어 / 言語";

        /// <summary>
        /// Bound directly rather than through the localized Bind, so its own key and section stay
        /// the same in every language.
        /// </summary>
        internal static ConfigEntry<string> Language;

        /// <summary>
        /// Section names are shared by all languages; only the keys and descriptions inside them
        /// change.
        /// </summary>
        private const string LateJoin = "LateJoin";
        private const string MorePlayer = "MorePlayer";
        private const string AntiCheat = "AntiCheat";

        // Section names of older builds, read to carry saved settings over.
        private const string OldSection = "Late Join / 중간 참여";
        /// <summary>
        /// Earlier section of the anti-cheat entries, whose keys are passed as earlier names when
        /// those entries are bound.
        /// </summary>
        private const string OldAntiTeleport = "AntiTeleport";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> JoinInLobby;
        internal static ConfigEntry<bool> JoinInShop;
        internal static ConfigEntry<bool> JoinInLevel;
        internal static ConfigEntry<SpawnLocation> JoinSpawn;
        internal static ConfigEntry<bool> ShowStatus;
        internal static ConfigEntry<bool> ShowJoinStatus;
        internal static ConfigEntry<Corner> InfoPosition;
        internal static ConfigEntry<bool> MaxPlayersEnabled;
        internal static ConfigEntry<int> MaxPlayers;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> KickTeleporters;
        internal static ConfigEntry<bool> ReturnLeaverItems;
        internal static ConfigEntry<bool> RescueCarts;

        /// <summary>Where RepoLateJoin puts a late joiner. Truck = the level's spawn point.
        /// Host = next to the host (or another living player when the host is dead). Host only.</summary>
        internal enum SpawnLocation { Truck, Host }
        internal enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

        /// <summary>
        /// The order here is the index used by L, Named.Keys and Named.Text, and these strings are
        /// the only values the Language entry accepts.
        /// </summary>
        private static readonly string[] Languages = { "English", "한국어", "日本語" };

        private static ConfigFile _file;
        private static Dictionary<ConfigDefinition, string> _saved;
        /// <summary>
        /// Index into Languages of the language the entries are currently bound under; it is 0
        /// (English) when the saved value is not in the list.
        /// </summary>
        private static int _lang;
        private static readonly List<Named> Localized = new List<Named>();
        /// <summary>
        /// The private dictionary of bound entries, keyed by definition. ApplyLanguage must re-key
        /// it when it renames an entry, and does nothing when this lookup returned null.
        /// </summary>
        private static readonly PropertyInfo EntriesProperty = typeof(ConfigFile).GetProperty(
            "Entries", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Backing fields of the read-only Definition and Description properties, written directly
        /// so an entry can be renamed without rebinding it.
        /// </summary>
        private static readonly FieldInfo DefinitionField = typeof(ConfigEntryBase).GetField(
            "<Definition>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo DescriptionField = typeof(ConfigEntryBase).GetField(
            "<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// One localized entry with its section and its key and description in every language,
        /// indexed like Languages.
        /// </summary>
        private sealed class Named { internal ConfigEntryBase Entry; internal string Section; internal string[] Keys, Text; }

        internal static void Bind(ConfigFile cfg)
        {
            // Kept for ApplyLanguage, which renames entries in this file after Bind has returned.
            _file = cfg;
            // Cleared so a second Bind does not leave the previous file's entries in the rename
            // list.
            Localized.Clear();
            // The values read from the file that no entry has bound yet. It is null if the
            // reflection lookup fails, and then nothing is carried over or dropped.
            _saved = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;

            bool saveOnSet = cfg.SaveOnConfigSet;
            // Turned off so each bind and carried-over value does not rewrite the file. The
            // finally block restores it even when a bind throws, and the single Save below writes
            // the final state.
            cfg.SaveOnConfigSet = false;
            try
            {
                Language = cfg.Bind(LanguageSection, "Language", Languages[0], new ConfigDescription(
                    "Language of these settings. Applied at once; reopen the REPOConfig mod list to see it. / 설정 언어입니다. 바로 적용되며, REPOConfig 모드 목록을 다시 열면 보입니다. / 設定の言語です。すぐに反映され、REPOConfigのMOD一覧を開き直すと表示されます。",
                    new AcceptableValueList<string>(Languages)));
                // IndexOf gives -1 for a value outside the list, and Math.Max turns that into
                // English.
                _lang = Math.Max(0, Array.IndexOf(Languages, Language.Value));

                BindLateJoin();
                BindMorePlayer();
                BindAntiCheat();
            }
            finally
            {
                cfg.SaveOnConfigSet = saveOnSet;
            }
            cfg.Save();

            // The REPOConfig mod list has to be reopened for a language switch to show.
            Language.SettingChanged += (_, __) => ApplyLanguage();
        }

        // Rebinds every localized entry in place under its key and description in the new language.
        private static void ApplyLanguage()
        {
            int next = Math.Max(0, Array.IndexOf(Languages, Language.Value));
            var entries = EntriesProperty?.GetValue(_file) as Dictionary<ConfigDefinition, ConfigEntryBase>;
            // If reflection failed, _lang is left unchanged, so the next language change tries
            // again.
            if (next == _lang || entries == null || DefinitionField == null || DescriptionField == null) return;
            _lang = next;
            foreach (Named n in Localized)
            {
                var def = new ConfigDefinition(n.Section, n.Keys[next]);
                ConfigDescription old = n.Entry.Description;
                // The entry is removed under its old definition before the fields change, because
                // the dictionary is keyed by that definition.
                entries.Remove(n.Entry.Definition);
                DefinitionField.SetValue(n.Entry, def);
                // The acceptable values and tags are kept, so for example Max Players keeps its 1
                // to 20 range in every language.
                DescriptionField.SetValue(n.Entry, new ConfigDescription(n.Text[next], old.AcceptableValues, old.Tags));
                entries[def] = n.Entry;
            }
            _file.Save(); // setting the fields by reflection does not write the file
            Log.Info("Settings language: " + Languages[next] + ".");
        }

        /// <summary>
        /// The late-join entries. A value saved under an older name is carried over by <see cref="Bind{T}"/>.
        /// </summary>
        private static void BindLateJoin()
        {
            Enabled = Bind(LateJoin, L("Enabled", "중간 참여 사용", "途中参加を有効化"), true,
                L("Allow players to join a game in progress.", "진행 중인 게임에 중간 참여를 허용합니다.", "進行中のゲームへの途中参加を許可します。"));
            JoinInLobby = Bind(LateJoin, L("Truck", "트럭에서 참여", "トラックで参加"), true,
                L("Allow joining while the team is in the truck between levels.", "레벨 사이 트럭에 있을 때 참여를 허용합니다.", "レベル間のトラックにいる間の参加を許可します。"));
            JoinInShop = Bind(LateJoin, L("Shop", "상점에서 참여", "ショップで参加"), true,
                L("Allow joining in the shop.", "상점에서 참여를 허용합니다.", "ショップでの参加を許可します。"));
            JoinInLevel = Bind(LateJoin, L("Level", "레벨에서 참여", "レベル中に参加"), true,
                L("Allow joining during a level.", "레벨 진행 중 참여를 허용합니다.", "レベル進行中の参加を許可します。"));
            JoinSpawn = Bind(LateJoin, L("JoinSpawn", "참여 위치", "参加位置"), SpawnLocation.Truck,
                L("Where a late joiner appears: Truck (the level's spawn point) or Host (next to the host, or another living player if the host is dead). The spot is checked for walls, pits, drops, items and extraction areas first. Host only, applied live.",
                    "중간 참가자가 나타날 위치: Truck(트럭 스폰 지점) 또는 Host(호스트 옆, 호스트가 죽었으면 살아 있는 다른 플레이어 옆). 벽·구덩이·낭떠러지·아이템·추출구를 먼저 확인합니다. 호스트 설정, 즉시 적용.",
                    "途中参加者の出現位置：Truck（トラックのスポーン地点）またはHost（ホストの隣。ホストが死亡中なら生存中の他のプレイヤーの隣）。壁・穴・落下・アイテム・抽出口を事前に確認します。ホスト設定、即時反映。"));
            ShowJoinStatus = Bind(LateJoin, L("ShowJoinStatus", "참가 상태 표시", "参加状況を表示"), true,
                L("Show players joining (Connecting / Loading / Joined) and leaving (Left), where InfoPosition says. [O] / [X] = with / without RepoLateJoin.", "입장 중인 플레이어(Connecting / Loading / Joined)와 나간 플레이어(Left)를 '정보 표시 위치'에 표시합니다. [O] / [X] = 모드 설치 / 미설치.", "参加中のプレイヤー（Connecting / Loading / Joined）と退出したプレイヤー（Left）を「情報の表示位置」に表示します。[O] / [X] = MOD導入 / 未導入。"));
            ShowStatus = Bind(LateJoin, L("ShowStatus", "방 정보 표시", "部屋情報を表示"), false,
                L("Show the player count, room type and Open/Closed state, and room name, where InfoPosition says.", "방 인원수, 방 종류와 Open/Closed 상태, 방 이름을 '정보 표시 위치'에 표시합니다.", "人数、部屋の種類とOpen/Closed状態、部屋名を「情報の表示位置」に表示します。"));
            InfoPosition = Bind(LateJoin, L("InfoPosition", "정보 표시 위치", "情報の表示位置"), Corner.TopLeft,
                L("Screen corner for the room info and join status: TopLeft, TopRight, BottomLeft or BottomRight. Applied live.",
                    "방 정보와 참가 상태를 표시할 화면 모서리: TopLeft(좌측 상단), TopRight(우측 상단), BottomLeft(좌측 하단), BottomRight(우측 하단). 즉시 적용.",
                    "部屋情報と参加状況を表示する画面の角：TopLeft（左上）、TopRight（右上）、BottomLeft（左下）、BottomRight（右下）。即時反映。"));
            // RoomNamePrefix is no longer a setting: drop its saved values.
            Forget(Old(LateJoin, new[] { "RoomNamePrefix", "방 이름 접두사", "部屋名の接頭辞" }));
            // The older shared section stored only the English key, so that single name is dropped
            // there.
            Forget(Old(OldSection, "RoomNamePrefix"));
            DebugLogging = Bind(LateJoin, L("DebugLogging", "디버그 로그", "デバッグログ"), false,
                L("Write every step to the log, for bug reports. Applied live.", "버그 제보용으로 모든 단계를 로그에 기록합니다. 즉시 적용.", "バグ報告用にすべての処理をログに記録します。即時反映。"));
        }

        private static void BindMorePlayer()
        {
            MaxPlayersEnabled = Bind(MorePlayer, L("Enabled", "인원 설정 사용", "人数設定を使用"), false,
                L("Let this mod set the room's max player count. Off = leave it to the game or other mods.",
                    "이 모드가 방의 최대 인원을 정합니다. 끄면 게임이나 다른 모드의 설정을 따릅니다.",
                    "このMODで部屋の最大人数を設定します。オフにするとゲームや他のMODの設定に従います。"),
                before: Old(LateJoin, new[] { "MaxPlayersEnabled", "최대 인원 설정 사용", "最大人数の設定を使用" }));
            // Values outside 1 to 20 are refused by the range. Earlier values are looked up under
            // the LateJoin section in all three languages.
            MaxPlayers = Bind(MorePlayer, L("Max Players", "최대 인원", "最大人数"), 6,
                L("The room's max player count while Enabled is on (1-20). Applied live. Host only.",
                    "'인원 설정 사용'이 켜져 있을 때 방의 최대 인원입니다(1~20). 즉시 적용, 호스트에서만 동작합니다.",
                    "「人数設定を使用」がオンのときの部屋の最大人数です（1〜20）。即時反映、ホストのみ。"),
                new AcceptableValueRange<int>(1, 20), Old(LateJoin, new[] { "MaxPlayers", "최대 인원", "最大人数" }));
        }

        private static void BindAntiCheat()
        {
            // The earlier names sit in the AntiTeleport section, one per language. Their values
            // are copied over only when this entry has no saved value of its own.
            KickTeleporters = Bind(AntiCheat, L("Kick Teleporters", "텔레포트 악용자 추방", "テレポート悪用者をキック"), true,
                L("Other players' requests to teleport objects (items, valuables, carts, monsters...) are always blocked. With this on, a player who sends one is also kicked. Host only.",
                    "다른 플레이어가 오브젝트(아이템, 전리품, 카트, 몬스터 등)를 텔레포트시키는 요청은 항상 차단됩니다. 켜면 그 요청을 보낸 플레이어를 추방까지 합니다. 호스트에서만 동작합니다.",
                    "他のプレイヤーによるオブジェクト（アイテム、貴重品、カート、モンスターなど）のテレポート要求は常に阻止されます。オンにすると、要求を送ったプレイヤーをキックもします。ホストのみ。"),
                before: Old(OldAntiTeleport, new[] { "Auto Kick", "자동 추방", "自動キック" }));
            ReturnLeaverItems = Bind(AntiCheat, L("Return Leaver Items", "나간 플레이어 아이템 회수", "退出者のアイテムを回収"), true,
                L("Items left in the inventory slots of a player who leaves (or whose game closes) would stay invisible until the level ends. With this on they are dropped in the truck. Not in the shop. Host only.",
                    "인벤토리 슬롯에 아이템을 넣은 채 플레이어가 나가면(강제 종료 포함) 그 아이템은 레벨이 끝날 때까지 보이지 않게 남습니다. 켜면 트럭에 떨어뜨립니다. 상점 제외. 호스트에서만 동작합니다.",
                    "インベントリのスロットにアイテムを入れたままプレイヤーが退出すると（強制終了を含む）、そのアイテムはレベル終了まで見えないまま残ります。オンにするとトラックに落とします。ショップを除く。ホストのみ。"),
                before: Old(OldAntiTeleport, new[] { "Item Protection", "아이템 보호", "アイテム保護" }));
            RescueCarts = Bind(AntiCheat, L("Rescue Carts", "카트 파괴 방지", "カート破壊防止"), true,
                L("A cart (pocket cart included), or a vehicle you ride (Hauler, Scout...), that would be destroyed or lost - by an extraction point, a pit or water, a fall out of the map - is sent back to the truck instead. Not in the shop, where putting one in the extraction point buys it. Host only.",
                    "추출구, 구덩이·물, 맵 밖 추락 등으로 부서지거나 잃어버릴 카트(포켓 카트 포함)와 타는 탈것(하울러, 스카웃 등)을 트럭으로 되돌립니다. 상점 제외(상점 추출구에 넣는 것이 구매). 호스트에서만 동작합니다.",
                    "抽出口、穴や水、マップ外への落下などで壊れたり失われたりするカート（ポケットカートを含む）と乗り物（ハウラー、スカウトなど）を、トラックへ戻します。ショップを除く（ショップの抽出口に入れるのが購入のため）。ホストのみ。"),
                before: Old(OldAntiTeleport, new[] { "Cart Protection", "카트 보호", "カート保護" }));
            // Removes a retired entry in every language, so its saved values are not kept.
            Forget(Old(AntiCheat, new[] { "Blocked Steam IDs", "차단할 Steam ID", "ブロックするSteam ID" }));
        }

        /// <summary>One entry's English, Korean and Japanese text, in the order of <see cref="Languages"/>.</summary>
        private static string[] L(string english, string korean, string japanese)
            => new[] { english, korean, japanese };

        /// <summary>Drop the leftover entries a user's old file may still carry.</summary>
        private static void Forget(ConfigDefinition[] names)
        {
            // Without the orphaned values there is nothing to remove.
            if (_saved is null) return;
            foreach (ConfigDefinition name in names) _saved.Remove(name);
        }

        /// <summary>Definitions for several keys of one section.</summary>
        private static ConfigDefinition[] Old(string section, params string[] keys)
        {
            // Builds one definition per key, all in the same section. With no keys it returns an
            // empty array.
            var names = new ConfigDefinition[keys.Length];
            for (int i = 0; i < keys.Length; i++) names[i] = new ConfigDefinition(section, keys[i]);
            return names;
        }

        private static ConfigEntry<T> Bind<T>(string section, string[] keys, T value, string[] text,
            AcceptableValueBase range = null, params ConfigDefinition[] before)
        {
            // The key is chosen by the language at bind time. With Korean, for example, Enabled is
            // bound as (LateJoin, 중간 참여 사용).
            var definition = new ConfigDefinition(section, keys[_lang]);
            // A value saved under the current name is picked up by BepInEx's own Bind, and it
            // takes precedence over any carried-over value.
            bool existing = _saved != null && _saved.ContainsKey(definition);
            // Names a saved value is carried over from: the key in every language, the given earlier names,
            // and the old shared section.
            var look = new List<ConfigDefinition>(Old(section, keys));
            look.AddRange(before);
            // The older shared section stored late-join entries under their English key only.
            if (section == LateJoin) look.Add(new ConfigDefinition(OldSection, keys[0]));
            // For MorePlayer, the first earlier name's key is also looked up in the older shared
            // section, e.g. (Late Join / 중간 참여, MaxPlayersEnabled).
            if (section == MorePlayer) look.Add(new ConfigDefinition(OldSection, before[0].Key));
            string found = null;
            foreach (ConfigDefinition name in look)
            {
                // The current name is skipped, so its saved value stays for Bind to read.
                if (name.Equals(definition) || _saved is null || !_saved.TryGetValue(name, out string wire)) continue;
                // The first match wins, in the order English, Korean, Japanese, then the earlier
                // names, then the older section. Every match is still removed so no old name
                // lingers.
                found ??= wire;
                _saved.Remove(name);
            }
            ConfigEntry<T> entry = _file.Bind(definition, value, new ConfigDescription(text[_lang], range));
            // Example: the file holds (LateJoin, Enabled)=false from an English session and Korean
            // is now selected. Then existing is false and found is "false", so the new Korean
            // entry starts as false.
            if (!existing && found != null) entry.SetSerializedValue(found);
            Localized.Add(new Named { Entry = entry, Section = section, Keys = keys, Text = text });
            return entry;
        }

        /// <summary>
        /// False before Bind has run, because Enabled is still null.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>"[LateJoin vX.Y]" from the plugin's version, for tagging rooms.</summary>
        internal static string RoomPrefix()
        {
            string[] parts = Plugin.Version.Split('.');
            // For example "1.4.2" gives "[LateJoin v1.4]", and a version with no dot is shown
            // whole.
            string shown = parts.Length > 1 ? parts[0] + "." + parts[1] : Plugin.Version;
            return "[LateJoin v" + shown + "]";
        }
    }
}
