/*
 * Two separate menu features are here. InviteButton.TryAdd finds the escape page's quit button by
 * its label, clones it under the same parent, relabels it and points its click at the Steam invite
 * overlay. A coroutine on the page then waits a frame, copies the quit button's rect and moves the
 * clone one slot below the lowest button. StatusOverlay.Draw runs on IMGUI repaint events: it
 * builds text lines from the join phases and the current room, then draws each line twice, a dark
 * shadow offset by one unit under the coloured text. Its styles are made on the first draw, and
 * its line list is reused on every call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using RepoLateJoin.Core;
using RepoLateJoin.Lobby;
using RepoLateJoin.Menu;

namespace RepoLateJoin.Menu
{
    // INVITE: a copy of the game's own QUIT GAME button with its own wording and
    // action.
    internal static class InviteButton
    {
        /// <summary>
        /// This name also marks an existing clone. TryAdd returns early when the parent already has
        /// a child by this name, so repeated calls add at most one button per parent.
        /// </summary>
        private const string CloneName = "RepoLateJoin_InviteButton";
        private static readonly FieldInfo OriginalPositionField =
            Reflect.Field(typeof(MenuButton), "originalButtonPosition");

        internal static void TryAdd(MenuPageEsc page)
        {
            if (!PunGate.Ready || !ModConfig.On || page == null) return;

            if (!PhotonNetwork.InRoom || !LobbyGate.SceneAllowsJoin())
            {
                Log.Debug("Skipping the invite button: this scene does not accept joins.");
                return;
            }

            try
            {
                var quit = FindQuitButton(page);
                if (quit == null)
                {
                    Log.Debug("Could not find the quit button to anchor the invite button to.");
                    return;
                }

                var parent = quit.transform.parent;
                if (parent == null || parent.Find(CloneName) != null) return;

                // Instantiating with the quit button's parent keeps the copy inside the same
                // layout, with all of the quit button's components and children.
                var clone = Object.Instantiate(quit.gameObject, parent);
                clone.name = CloneName;

                var popUp = clone.GetComponent<MenuButtonPopUp>();
                if (popUp != null) Object.Destroy(popUp);

                // The text must change before the layout is read, or the new
                // button inherits the old button's size.
                Relabel(clone, "INVITE");

                var button = clone.GetComponent<Button>();
                if (button != null)
                {
                    // Set explicitly because the copy starts in whatever state the quit button was
                    // in when it was cloned.
                    button.enabled = true;
                    button.interactable = true;
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(OpenInviteOverlay);
                }

                // Relative to its sibling, so that it keeps following the layout
                // the game applies to this page.
                clone.transform.SetSiblingIndex(quit.transform.GetSiblingIndex());

                // The coroutine is run by the page, so Unity stops it if the page is destroyed.
                // PlaceNextFrame also null-checks both objects after its wait.
                page.StartCoroutine(PlaceNextFrame(clone, quit.gameObject));
                Log.Debug("Added an INVITE button to the escape menu.");
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not add the invite button: " + e);
            }
        }

        // Replaces the copied button's action.
        private static void OpenInviteOverlay()
        {
            // The null-conditional skips the call when there is no SteamManager instance. An
            // exception is logged here rather than passed up to the click handler.
            try { SteamManager.instance?.OpenSteamOverlayToInvite(); }
            catch (System.Exception e) { Log.Debug("Could not open the Steam invite overlay: " + e); }
        }

        private static IEnumerator PlaceNextFrame(GameObject clone, GameObject anchor)
        {
            // One frame later, once the page's layout has been applied.
            yield return null;
            if (clone == null || anchor == null) yield break;

            var source = clone.GetComponent<RectTransform>();
            var quit = anchor.GetComponent<RectTransform>();
            if (source == null || quit == null) yield break;

            // The same anchors, pivot, size and scale as the quit button.
            source.anchorMin = quit.anchorMin;
            source.anchorMax = quit.anchorMax;
            source.pivot = quit.pivot;
            source.sizeDelta = quit.sizeDelta;
            source.localScale = quit.localScale;

            // One slot below the lowest button on the page.
            source.localPosition = FreeSlotBelow(clone, quit);
            Relabel(clone, "INVITE");

            // The clone was measured while it was still a QUIT GAME button, so
            // its collider is sized for that.
            var menuButton = clone.GetComponent<MenuButton>();
            if (menuButton != null)
            {
                // The stored rest position was copied from the quit button. It is set to the new
                // slot before ResizeToText so the button settles where the clone now sits.
                Reflect.Set(OriginalPositionField, menuButton, (Vector2)source.localPosition);
                try { menuButton.ResizeToText(); }
                catch (System.Exception e) { Log.Debug("Invite button resize failed: " + e); }
            }
        }

        // The slot one step below the lowest active button, the step being the
        // smallest gap between two buttons.
        private static Vector3 FreeSlotBelow(GameObject clone, RectTransform anchor)
        {
            // Example: active buttons at y 60, 20 and -20 sort to -20, 20, 60. Both gaps are 40,
            // so the step is 40 and the new slot is at y -60, with the quit button's x and z.
            var ys = new System.Collections.Generic.List<float>();

            foreach (Transform child in anchor.parent)
            {
                // The clone and hidden buttons are skipped, so neither can count as the lowest or
                // shape the step. The quit button itself is counted when it is active.
                if (child.gameObject == clone || !child.gameObject.activeSelf) continue;
                if (child.GetComponent<MenuButton>() == null) continue;
                ys.Add(child.localPosition.y);
            }

            ys.Sort();

            float step = float.MaxValue;
            for (int i = 1; i < ys.Count; i++)
            {
                float gap = ys[i] - ys[i - 1];
                // Gaps of 1 or less are ignored so that buttons at the same height cannot make the
                // step zero.
                if (gap > 1f && gap < step) step = gap;
            }
            // With fewer than two distinct heights there is no gap to measure, so a fixed 32 units
            // is used.
            if (step == float.MaxValue) step = 32f;

            // With no active buttons at all, the slot is measured from the quit button's own
            // height.
            float lowest = ys.Count > 0 ? ys[0] : anchor.localPosition.y;
            return new Vector3(anchor.localPosition.x, lowest - step, anchor.localPosition.z);
        }

        private static void Relabel(GameObject buttonObject, string label)
        {
            if (buttonObject == null) return;

            var menuButton = buttonObject.GetComponent<MenuButton>();
            if (menuButton != null) menuButton.buttonTextString = label;

            // The text can sit on a child. The mesh has to change as well as the
            // string, or the size is worked out from the old text.
            foreach (var text in buttonObject.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
            {
                if (text == null) continue;

                text.SetText(label);
                text.ForceMeshUpdate();
            }
        }

        private static MenuButton FindQuitButton(MenuPageEsc page)
        {
            // Inactive buttons are included, so the quit button is still found while it is hidden.
            var buttons = page.GetComponentsInChildren<MenuButton>(true);
            MenuButton fallback = null;

            foreach (var button in buttons)
            {
                if (button == null) continue;

                // Labels are uppercased and stripped of spaces, so "Quit Game" matches. An exact
                // QUITGAME returns at once. Otherwise the first label containing QUIT is used, and
                // null is returned when none does.
                var label = (button.buttonTextString ?? string.Empty).ToUpperInvariant().Replace(" ", string.Empty);
                if (label == "QUITGAME") return button;
                if (fallback == null && label.Contains("QUIT")) fallback = button;
            }

            return fallback;
        }
    }

    // The join state and room facts, drawn in a corner of the screen.
    internal static class StatusOverlay
    {
        /// <summary>
        /// Created inside Draw, where GUI.skin is available, and kept for later frames.
        /// </summary>
        private static GUIStyle _style;
        private static GUIStyle _shadow;

        private static readonly Color Green = new Color(0.65f, 0.95f, 0.65f);
        private static readonly Color Red = new Color(1f, 0.66f, 0.66f);
        private static readonly Color Yellow = new Color(1f, 0.91f, 0.63f);
        /// <summary>
        /// Removes the colour tags from the shadow copy of a line, so the whole shadow stays in its
        /// own dark colour.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ColorTags =
            new System.Text.RegularExpressions.Regex(@"</?color[^>]*>");
        // Reused every frame.
        private static readonly List<string> Lines = new List<string>();

        private static Color PhaseColor(Join.JoinStatus.Phase phase)
        {
            switch (phase)
            {
                case Join.JoinStatus.Phase.Left: return Red;
                case Join.JoinStatus.Phase.Joined: return Green;
                default: return Yellow;
            }
        }

        private static string Paint(string text, Color color)
        {
            // ToHtmlStringRGB gives six hex digits, so the tag carries no alpha.
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        internal static void Draw()
        {
            bool showConnection = ModConfig.ShowStatus != null && ModConfig.ShowStatus.Value;
            bool showJoins = ModConfig.ShowJoinStatus != null && ModConfig.ShowJoinStatus.Value && ModConfig.On;
            if (!showConnection && !showJoins) return;

            // OnGUI also runs for layout and input events. Drawing only on Repaint builds and
            // draws the lines once per frame.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!PunGate.PhotonInitialised || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true };
                _style.normal.textColor = Color.white;
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            }

            var corner = ModConfig.InfoPosition != null
                ? ModConfig.InfoPosition.Value
                : ModConfig.Corner.TopLeft;
            bool right = corner == ModConfig.Corner.TopRight || corner == ModConfig.Corner.BottomRight;
            bool bottom = corner == ModConfig.Corner.BottomLeft || corner == ModConfig.Corner.BottomRight;

            Lines.Clear();

            if (showJoins)
            {
                foreach (var (name, phase) in Join.JoinStatus.Current())
                {
                    Lines.Add(name + ": " + Paint(phase.ToString(), PhaseColor(phase)));
                }
            }

            if (showConnection)
            {
                var room = PhotonNetwork.CurrentRoom;
                // A room reads open only when it is flagged open and not full. MaxPlayers 0 means
                // no limit: 3 players with MaxPlayers 0 is open, while 4 of 4 is closed.
                bool open = room.IsOpen && (room.MaxPlayers == 0 || room.PlayerCount < room.MaxPlayers);
                bool privateLobby = LobbyGate.IsPrivateLobby();
                // Whether the room is private, found through matchmaking, or public.
                string roomType = privateLobby ? "Private"
                    : LobbyGate.IsMatchmaking() ? "Matchmaking" : "Public";

                // Below the join lines when the box sits at the bottom, above
                // them otherwise.
                int at = bottom ? Lines.Count : 0;
                // All three inserts go to the same index, so they end up in reverse order:
                // Players, then Room, then Name.
                Lines.Insert(at, "Name: " + (privateLobby ? "Private Game" : RoomName(room)));
                Lines.Insert(at, "Room: " + roomType + " - " + (open ? Paint("Open", Green) : Paint("Closed", Red)));
                // With no limit, the count is shown on both sides, for example 3/3.
                Lines.Insert(at, "Players: " + room.PlayerCount + "/" + (room.MaxPlayers > 0 ? room.MaxPlayers : room.PlayerCount));
            }

            const float lineHeight = 22f;
            const float margin = 12f;
            const float edge = 10f;             // gap from the top or bottom of the window
            const float width = 700f;
            // Both styles share the alignment so that each shadow sits under its own text.
            _style.alignment = _shadow.alignment = right ? TextAnchor.UpperRight : TextAnchor.UpperLeft;

            float x = right ? Screen.width - margin - width : margin;
            // At the bottom, the block is raised by its full height plus 4 units. Example: a
            // window 720 high with 5 lines starts at 720 - 10 - 4 - 110 = 596.
            float y = bottom ? Screen.height - edge - 4f - Lines.Count * lineHeight : edge;

            foreach (var line in Lines)
            {
                // The shadow is drawn first, one unit right and down, so the coloured text is
                // painted over it.
                GUI.Label(new Rect(x + 1, y + 1, width, 26f), ColorTags.Replace(line, ""), _shadow);
                GUI.Label(new Rect(x, y, width, 26f), line, _style);
                y += lineHeight;
            }
        }

        private static string RoomName(Room room)
        {
            try
            {
                // The name published under the mod's key is preferred. An empty value, a
                // non-string value or any exception falls back to Photon's room name.
                if (room.CustomProperties.TryGetValue(Lobby.RoomName.Key, out var value))
                {
                    var text = value as string;
                    if (!string.IsNullOrEmpty(text)) return text;
                }
            }
            catch (System.Exception) { }

            return room.Name;
        }
    }
}
