using System.Reflection;
using Photon.Pun;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Join
{
    /// <summary>
    /// Puts a late joiner next to a capable player instead of at the level's spawn point.
    /// </summary>
    /// <remarks>
    /// The spawn is picked near the anchor's <c>playerTransform</c>. Every candidate
    /// checks more than ground because the anchor may be on the other side of a wall:
    /// the floor under the candidate must be the same floor, anything blocking the
    /// line to it is rejected, and so is anything standing where they would appear,
    /// a death pit below, or an extraction zone.
    /// </remarks>
    internal static class JoinSpawn
    {
        /// <summary>
        /// Highest difference allowed between the candidate's floor and the origin's height, and
        /// also the height the down-ray starts from.
        /// </summary>
        private const float MaxStep = 1.2f;
        private const float MaxDrop = 2.5f;

        /// <summary>Rings checked around the anchor besides the anchor's own spot.</summary>
        private static readonly float[] Rings = { 1.5f, 2.5f, 1.0f, 3.5f };
        /// <summary>
        /// Twelve directions 30° apart. With the alternating order below, turns run 0, -30, 30,
        /// -60, 60 … up to 180.
        /// </summary>
        private const int Directions = 12;

        /// <summary>
        /// Rewrites the join position to a safe one next to the chosen anchor.
        /// When no safe spot is found
        /// the position is left exactly as the level produced it.
        /// </summary>
        internal static void Choose(PlayerAvatar joiner, ref Vector3 position, ref Quaternion rotation)
        {
            try
            {
                if (!PhotonNetwork.IsMasterClient) return;
                // Before the level exists there is no host to stand next to.
                if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;

                // Any setting other than Host leaves the anchor null, so the search centres on the
                // level's own spawn.
                PlayerAvatar anchor = ModConfig.JoinSpawn.Value == ModConfig.SpawnLocation.Host ? Anchor(joiner) : null;

                Vector3 origin = position;
                Vector3 forward = rotation * Vector3.forward;
                bool tryOrigin = true;
                if (anchor != null)
                {
                    Transform at = anchor.playerTransform != null ? anchor.playerTransform : anchor.transform;
                    origin = at.position;
                    forward = at.forward;
                    // They would merge with the anchor if placed on its own spot.
                    tryOrigin = false;
                }

                forward.y = 0f;
                // A forward pointing straight up or down flattens to almost zero; world forward
                // stands in for it so the ring maths stays defined.
                forward = forward.sqrMagnitude < 0.001f ? Vector3.forward : forward.normalized;
                // Colliders under this transform are the joiner's own and do not
                // count as obstacles.
                Transform parent = joiner != null ? (joiner.transform.parent != null ? joiner.transform.parent : joiner.transform) : null;

                if (FindSafe(origin, forward, tryOrigin, parent, out Vector3 found))
                {
                    // Straight at the anchor, not through the candidate: a side step
                    // can face a third player instead of the one they are joining.
                    Vector3 faceTo = origin - found;
                    faceTo.y = 0f;
                    position = found;
                    // Below 0.1 m horizontal distance, LookRotation would get a near-zero vector,
                    // so the old rotation is kept.
                    rotation = faceTo.sqrMagnitude > 0.01f ? Quaternion.LookRotation(faceTo.normalized) : rotation;
                    Log.Debug($"Late joiner placed at a safe spot " +
                              $"{(anchor != null ? "next to " + anchor.name : "by the truck")} " +
                              $"({Vector3.Distance(origin, found):0.0} m away).");
                }
                else
                {
                    Log.Debug($"No safe spot near {(anchor != null ? anchor.name : "the truck spawn point")}; using the level's spawn point.");
                }
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not pick a safe spawn: " + e);
            }
        }

        /// <summary>
        /// The first safe candidate around the origin, if any.
        /// </summary>
        private static bool FindSafe(Vector3 origin, Vector3 forward, bool tryOrigin, Transform self, out Vector3 spot)
        {
            spot = origin;
            if (tryOrigin && IsSafe(origin, origin, self, out spot)) return true;

            // Rings are tried in the listed order, 1.5 m before 1.0 m, so the preferred distance
            // wins over the closest spot.
            foreach (float ring in Rings)
                for (int i = 0; i < Directions; i++)
                {
                    // Widening alternating left/right cone, best candidates first.
                    float turn = ((i + 1) / 2) * 30f * (i % 2 == 0 ? 1f : -1f);
                    Vector3 candidate = origin + (Quaternion.Euler(0f, turn, 0f) * forward) * ring;
                    if (IsSafe(origin, candidate, self, out spot)) return true;
                }
            return false;
        }

        /// <summary>
        /// True when a player can stand on this candidate: reachable from the
        /// origin, level ground at the origin's height, no death pit below, room
        /// for a character, and inside a room that is not an extraction zone.
        /// </summary>
        private static bool IsSafe(Vector3 origin, Vector3 candidate, Transform self, out Vector3 ground)
        {
            ground = candidate;
            int mask = LayerMask.GetMask("Default");
            int triggers = LayerMask.GetMask("Triggers");
            Vector3 up = Vector3.up;

            // The anchor's own spot needs no line-of-sight test.
            if (candidate != origin)
            {
                int walls = LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject");
                // The line runs 1 m above the floor, so low clutter and steps do not count as a
                // wall.
                if (Physics.Linecast(origin + up, candidate + up, walls, QueryTriggerInteraction.Ignore)) return false;
            }

            // Ground at the candidate itself: a walkable floor (not a wall) in the
            // same height band as the origin.
            if (!Physics.Raycast(candidate + up * MaxStep, Vector3.down, out RaycastHit here,
                    2.4f, mask, QueryTriggerInteraction.Ignore)) return false;
            // A normal.y of 0.75 allows slopes up to about 41°.
            if (here.normal.y < 0.75f || Mathf.Abs(here.point.y - origin.y) > MaxStep) return false;

            // Lifted 5 cm so the character does not start inside the floor.
            ground = here.point + up * 0.05f;
            // Searches from 1 m above to 1 m past the floor, so a pit trigger lying just under the
            // surface is still found.
            if (DeathPitBelow(ground + up, here.distance + 1f, triggers)) return false;

            // Ground around it: a ledge or a drop next to the spot is rejected.
            for (int i = 0; i < 6; i++)
            {
                Vector3 ring = ground + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * 0.8f + up;
                // Deliberately longer than the ray above: this is already 0.8 m
                // off the centre, so a kerb or a step must still find floor.
                if (!Physics.Raycast(ring, Vector3.down, MaxDrop + 1f, mask, QueryTriggerInteraction.Ignore))
                    return false;
                if (DeathPitBelow(ring, MaxDrop + 1f, triggers)) return false;
            }

            // Standing space, using their own capsule.
            if (!HasRoom(ground, self)) return false;

            // At least one room volume here, and none of them an extraction zone.
            bool inside = false;
            var rooms = Physics.OverlapSphere(ground + up, 0.3f,
                LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
            foreach (Collider room in rooms)
            {
                RoomVolume volume = room.GetComponentInParent<RoomVolume>();
                if (volume == null) continue;
                if (volume.Extraction) return false;
                inside = true;
            }
            return inside;
        }

        /// <summary>
        /// Whether a death pit lies below the point within the given distance.
        /// </summary>
        private static bool DeathPitBelow(Vector3 from, float distance, int triggers)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, distance,
                         triggers, QueryTriggerInteraction.Collide))
            {
                var hurt = hit.collider.GetComponentInParent<HurtCollider>();
                if (hurt != null && hurt.deathPit) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the joiner's own capsule fits there without overlapping a wall.
        /// </summary>
        private static bool HasRoom(Vector3 ground, Transform self)
        {
            float radius = 0.4f;
            float height = 1.8f;
            // The game's own hit mask, widened with the stand collider's mask when one exists.
            int mask = SemiFunc.LayerMaskGetShouldHits();
            var stand = PlayerCollisionStand.instance;
            var body = stand != null ? stand.GetComponent<CapsuleCollider>() : null;
            if (body != null)
            {
                radius = body.radius;
                height = body.height;
                mask |= stand.LayerMask;
            }
            // Slightly wider than the real body, and starting above it, so the
            // floor they would stand on is not counted as a wall.
            radius += 0.1f;
            Vector3 bottom = ground + Vector3.up * (radius + 0.1f);
            // Max keeps the top at or above the bottom, so a short body still gives a valid
            // capsule.
            Vector3 top = ground + Vector3.up * Mathf.Max(height - radius, radius + 0.1f);

            // Their own collider has not been moved there yet, so a hit that IS
            // theirs is not a wall. Trigger volumes stay out.
            Collider[] hits = Physics.OverlapCapsule(bottom, top, radius, mask, QueryTriggerInteraction.Ignore);
            foreach (Collider hit in hits)
            {
                if (self != null && hit.transform.IsChildOf(self)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The capable player to stand next to: the host first, then any other
        /// player whose avatar is currently spawned and alive.
        /// </summary>
        private static PlayerAvatar Anchor(PlayerAvatar joiner)
        {
            // The host's own avatar is preferred. The joiner is never used as its own anchor.
            if (Alive(PlayerAvatar.instance) && PlayerAvatar.instance != joiner) return PlayerAvatar.instance;

            if (GameDirector.instance == null) return null;
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                if (player != joiner && Alive(player)) return player;
            return null;
        }

        private static bool Alive(PlayerAvatar avatar)
        {
            // Missing fields read as false, so an avatar whose spawn flag cannot be read is never
            // used as an anchor.
            return avatar != null
                && Reflect.Get(SpawnedField, avatar, false)
                && !Reflect.Get(DeadSetField, avatar, false)
                && !Reflect.Get(DisabledField, avatar, false);
        }

        private static readonly FieldInfo SpawnedField = Reflect.Field(typeof(PlayerAvatar), "spawned");
        private static readonly FieldInfo DeadSetField = Reflect.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo DisabledField = Reflect.Field(typeof(PlayerAvatar), "isDisabled");
    }
}
