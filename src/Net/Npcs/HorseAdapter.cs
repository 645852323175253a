/*
 * Carries horses across the network through the adapter interface the replication layer calls. On
 * the host, Capture refreshes a tracked horse's pose into the per-update entity state, and
 * WriteSpawn packs its look, wander and record into the spawn blob. On other computers, Spawn
 * builds or adopts the horse from that blob and state, files it with HorseNet, and hands it to
 * network control. Apply then moves it to each interpolated sample, and Despawn unfiles it before
 * destroying it or handing a scene horse back.
 */
using System;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Npcs
{
    public sealed class HorseAdapter : IEntityAdapter
    {
        public static readonly HorseAdapter Instance = new HorseAdapter();

        public EntityKind Kind => EntityKind.Horse;

        /// <summary>
        /// The fresh pose is stored on the track as well, so the host's own SeatFrame reads the
        /// same rider and leader it sends. An untracked or destroyed horse leaves the state as it
        /// was.
        /// </summary>
        public void Capture(GameObject go, ref EntityState s)
        {
            HorseTrack track = HorseNet.TrackOf(go);
            if (track == null || track.Horse == null)
            {
                return;
            }
            track.Pose = HorseNet.Pose(track.Horse, track.Id);
            HorseStates.Write(in track.Pose, ref s);
        }

        public void WriteSpawn(GameObject go, BitWriter blob)
        {
            HorseTrack track = HorseNet.TrackOf(go);
            if (track == null || track.Horse == null)
            {
                return;
            }
            string look = JsonUtility.ToJson(track.Horse.look);
            new HorseSpawn
            {
                // A look longer than HorseSpawn.MostLook (4096) is sent empty, and the receiving
                // computer then keeps the prefab's look.
                LookJson = look.Length <= HorseSpawn.MostLook ? look : "",
                Facing = track.Horse.Heading * Mathf.Rad2Deg,
                Wander = track.Horse.wander,
                Record = track.Record,
            }.Write(blob);
        }

        public GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s)
        {
            // A blob with fewer than 8 bits left gives a default spawn: empty look, zero wander
            // and record 0.
            HorseSpawn spawn = blob.BitsLeft >= 8 ? HorseSpawn.Read(ref blob) : new HorseSpawn();
            HorsePose pose = HorseStates.Read(in s);

            GameObject go = null;
            bool adopted = false;
            if (binding.Kind == BindingKind.Scene)
            {
                // A horse dealt in as the game starts is already in the scene,
                // the same way a crate is
                go = SceneEntities.Adopt(new WorldKey(binding.Key), NetId.None);
                adopted = go != null;
            }
            else if (binding.Kind == BindingKind.Body)
            {
                GameObject prefab = PrefabTable.Get(binding.Index);
                if (prefab != null)
                {
                    go = UnityEngine.Object.Instantiate(prefab, new Vector3(pose.Position.x, pose.Position.y, 0f), Quaternion.identity);
                }
            }

            Animals.Horse horse = go != null ? go.GetComponent<Animals.Horse>() : null;
            if (horse == null)
            {
                // Only an object this method instantiated is destroyed; an adopted one still
                // belongs to the scene.
                if (go != null && !adopted) UnityEngine.Object.Destroy(go);
                return null;
            }
            if (!string.IsNullOrEmpty(spawn.LookJson))
            {
                try
                {
                    JsonUtility.FromJsonOverwrite(spawn.LookJson, horse.look);
                    horse.NetRestyle();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[net] a horse's look does not read ({ex.Message}) - it comes as its prefab is");
                }
            }
            horse.wander = spawn.Wander;
            // Puts the horse under network control, which Apply requires before it moves it.
            horse.NetDrive(true);
            horse.NetPlace(pose.Position, pose.Heading);
            HorseNet.Copied(horse, adopted, in pose);
            // Copied makes the track, so the record can only be set once it exists.
            HorseTrack copiedTrack = HorseNet.TrackOf(go);
            if (copiedTrack != null)
            {
                copiedTrack.Record = spawn.Record;
            }
            return go;
        }

        public void ApplyBlob(GameObject go, ref BitReader blob) { }

        public void Apply(GameObject go, in InterpSample s)
        {
            HorseTrack track = HorseNet.TrackOf(go);
            // A horse not under network control is not moved by samples.
            if (track == null || track.Horse == null || !track.Horse.NetDriven)
            {
                return;
            }
            // Heading, gait, flags and holders come from the sample's discrete state, but position
            // and velocity come from the interpolated sample.
            HorsePose pose = HorseStates.Read(in s.Discrete);
            pose.Position = s.Pos;
            pose.Velocity = s.Vel;
            track.Pose = pose;
            track.Horse.NetPlace(s.Pos, pose.Heading);
            HorseNet.Lie(track, in pose);
        }

        public void Despawn(GameObject go, byte reason)
        {
            // The track is read first, because Uncopied forgets it.
            HorseTrack track = HorseNet.TrackOf(go);
            HorseNet.Uncopied(go);
            if (go == null)
            {
                return;
            }
            // Only a scene horse, with reason 1 in its low seven bits, is offered back to
            // SceneEntities; if HoldAgain accepts it, it is not destroyed.
            if (track != null && track.Scene && (reason & 127) == 1 && SceneEntities.HoldAgain(SceneEntities.KeyOf(go), go))
            {
                return;
            }
            UnityEngine.Object.Destroy(go);
        }
    }
}
