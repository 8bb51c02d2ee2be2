// Stand-in for Unity Netcode for GameObjects. One process plays every peer: RPCs are plain calls,
// ownership is a client id on the NetworkObject, and the NetworkManager's role decides IsServer.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = IsHost = true;
            LocalClientId = 0;
            return true;
        }

        /// <summary>
        /// Takes the client id from the caller, unlike Netcode's parameterless StartClient, where
        /// the server assigns the id.
        /// </summary>
        public bool StartClient(ulong clientId)
        {
            IsServer = IsHost = false;
            LocalClientId = clientId;
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> _prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => _prefabs;

        public void Add(NetworkPrefab prefab) => _prefabs.Add(prefab);
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(0, destroyWithScene);

        /// <summary>
        /// Only records the owner and ignores destroyWithScene, with no replication and no server
        /// check, unlike Netcode, where spawning is server-only.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            OwnerClientId = clientId;
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            OwnerClientId = newOwnerClientId;
            Debug.Log($"{gameObject.name}: ownership changed to client {newOwnerClientId}");
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
    }
}
