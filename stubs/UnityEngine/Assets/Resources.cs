// Stand-in for Unity's Resources: loads the assets under the Resources folder by path, and finds every loaded object of a kind.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Reads the folder Resources beside the running program (see <see cref="ResourceStore"/> for
    /// how files become assets). Art asked for by a path that has no file (a texture, sprite,
    /// sound) comes back as a blank placeholder from <see cref="Placeholders"/> (see SoundFiles and the rendering stand-in's AssetMakers); a
    /// .mixer file is read by <see cref="Audio.AudioMixer"/>.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// How to make a blank T for a path that has no file (textures, sprites and sounds are
        /// here; another engine part may add its kinds). Kinds not here come back null, as in Unity.
        /// </summary>
        internal static readonly Dictionary<Type, Func<string, Object>> Placeholders = new Dictionary<Type, Func<string, Object>>();

        /// <summary>
        /// How to make a T from a file that is not text or JSON (given its full path; null when it
        /// cannot), as a Texture2D from a .png. Tried in the order added; a load of Object takes the
        /// first that fits.
        /// </summary>
        internal static readonly Dictionary<Type, Func<string, Object>> FileMakers = new Dictionary<Type, Func<string, Object>>();

        static Resources()
        {
            SoundFiles.Register();
            FileMakers.TryAdd(typeof(Audio.AudioMixer), Audio.AudioMixer.Read);
        }

        public static T Load<T>(string path) where T : Object
        {
            return ResourceStore.Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            return ResourceStore.Load(path, systemTypeInstance);
        }

        /// <summary>Every asset of the kind in the folder and the folders under it (or the file itself), in path order.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<Object> found = ResourceStore.LoadAll(path, typeof(T));
            var all = new T[found.Count];
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = (T)found[i];
            }
            return all;
        }

        /// <summary>Loads early in the next frame (or at once if its asset is asked for before then).</summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            return new ResourceRequest(path, typeof(T));
        }

        /// <summary>Every object of the kind that exists, assets and inactive ones too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<Object> found = Object.AllLoaded(typeof(T));
            var all = new T[found.Count];
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = (T)found[i];
            }
            return all;
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.AllLoaded(type ?? typeof(Object)).ToArray();
        }

        /// <summary>Lets go of a loaded asset; the next load of its path reads the file again.</summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is GameObject || assetToUnload is Component)
            {
                Debug.LogError("UnloadAsset may only be used on individual assets and can not be used on GameObject's / Components.");
                return;
            }
            if (assetToUnload is not null)
            {
                ResourceStore.Unload(assetToUnload);
            }
        }
    }

    /// <summary>A load from Resources that finishes early in the next frame.</summary>
    public class ResourceRequest : AsyncOperation
    {
        private readonly object _lock = new object();
        private readonly string _path;
        private readonly Type _type;
        private Object _asset;
        private bool _loaded;

        /// <summary>The loads not yet finished. A boot drops the queued work of the frame, so it finishes these at once.</summary>
        private static readonly HashSet<ResourceRequest> Pending = new HashSet<ResourceRequest>();

        static ResourceRequest()
        {
            EngineHost.Resetting += () =>
            {
                ResourceRequest[] left;
                lock (Pending)
                {
                    left = new ResourceRequest[Pending.Count];
                    Pending.CopyTo(left);
                }
                foreach (ResourceRequest request in left)
                {
                    request.Complete();
                }
            };
        }

        internal ResourceRequest(string path, Type type)
        {
            _path = path;
            _type = type;
            lock (Pending)
            {
                Pending.Add(this);
            }
            EngineHost.RunOnMainThread(Complete);
        }

        /// <summary>The loaded asset; asking before the load is done loads it at once, as Unity does.</summary>
        public Object asset
        {
            get
            {
                Complete();
                return _asset;
            }
        }

        private void Complete()
        {
            lock (_lock)
            {
                if (_loaded)
                {
                    return;
                }
                _loaded = true;
                _asset = ResourceStore.Load(_path, _type);
            }
            lock (Pending)
            {
                Pending.Remove(this);
            }
            Finish();
        }
    }
}
