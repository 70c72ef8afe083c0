// Stand-in for Unity's Netcode for GameObjects (NetworkSceneManager), written here from the game's callers; not the maker's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    /// <summary>Server-driven scene loads: loads through SceneManager, spawns the scene's NetworkObjects, raises the load events.</summary>
    public class NetworkSceneManager
    {
        public delegate void OnLoadCompleteDelegateHandler(ulong clientId, string sceneName, LoadSceneMode loadSceneMode);
        public delegate void OnEventCompletedDelegateHandler(string sceneName, LoadSceneMode loadSceneMode, List<ulong> clientsCompleted, List<ulong> clientsTimedOut);
        public delegate void OnSynchronizeCompleteDelegateHandler(ulong clientId);

        public event OnLoadCompleteDelegateHandler OnLoadComplete;
        public event OnEventCompletedDelegateHandler OnLoadEventCompleted;
        public event OnSynchronizeCompleteDelegateHandler OnSynchronizeComplete;

        readonly NetworkManager manager;
        string loading;

        internal NetworkSceneManager(NetworkManager manager) => this.manager = manager;

        public void LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!manager.IsServer) return;   // NGO: a server-only action
            if (loadSceneMode == LoadSceneMode.Single)
            {
                // Objects spawned to outlive the scene (players among them) are kept; the rest go with it.
                foreach (var o in new List<NetworkObject>(manager.SpawnManager.SpawnedObjects.Values))
                {
                    if (!o) continue;
                    if (o.DestroyWithScene) o.Despawn(true);
                    else if (o.transform.parent == null) Object.DontDestroyOnLoad(o.gameObject);
                }
            }
            if (loading == null) UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
            loading = sceneName;
            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName, loadSceneMode);
        }

        void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != loading) return;
            CancelLoad();
            if (!manager.IsListening) return;
            // The kept objects move into the new scene, as NGO moves them back out of DontDestroyOnLoad.
            foreach (var o in manager.SpawnManager.SpawnedObjects.Values)
                if (o && !o.DestroyWithScene && o.transform.parent == null) o.gameObject.sceneHandle = scene.handle;
            manager.SpawnManager.SpawnSceneObjects();
            // Every client is in this process, so each has loaded when the server has.
            var ids = new List<ulong>(manager.ConnectedClientsIds);
            foreach (var id in ids) OnLoadComplete?.Invoke(id, scene.name, mode);
            OnLoadEventCompleted?.Invoke(scene.name, mode, ids, new List<ulong>());
        }

        internal void CancelLoad()
        {
            if (loading != null) UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
            loading = null;
        }

        internal void RaiseSynchronizeComplete(ulong clientId) => OnSynchronizeComplete?.Invoke(clientId);
    }
}
