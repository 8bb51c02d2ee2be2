// Shared by the monster mods' stand-ins: builds an enemy prefab the way the mods' asset bundles
// hold them (AI, NetworkObject, agent, animator, audio, collision trigger) and registers it with
// the NetworkManager.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MonsterMods
{
    public static class EnemyPrefab
    {
        private static GameObject _holder;

        public static EnemyType Make<T>(string name, bool outside, float speed, Action<T> setup = null) where T : EnemyAI
        {
            if (_holder == null)
            {
                _holder = new GameObject("Mod prefabs");
                _holder.SetActive(false);
            }

            var prefab = new GameObject(name);
            prefab.transform.SetParent(_holder.transform);
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<NavMeshAgent>().speed = speed;
            T ai = prefab.AddComponent<T>();
            ai.creatureAnimator = prefab.AddComponent<Animator>();
            ai.creatureVoice = prefab.AddComponent<AudioSource>();
            ai.creatureSFX = prefab.AddComponent<AudioSource>();
            prefab.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            ai.enemyType.name = ai.enemyType.enemyName = name;
            ai.enemyType.enemyPrefab = prefab;
            ai.enemyType.isOutsideEnemy = outside;
            setup?.Invoke(ai);
            NetworkManager.Singleton.AddNetworkPrefab(prefab);
            return ai.enemyType;
        }

        public static AudioClip Clip(string name) => new AudioClip { name = name };

        public static PlayerControllerB Player(int playerId) => StartOfRound.Instance.allPlayerScripts[playerId];

        /// <summary>The nearest living, controlled player within the range, or null.</summary>
        public static PlayerControllerB Nearest(Vector3 position, float range)
        {
            PlayerControllerB nearest = null;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                float distance = Vector3.Distance(position, player.transform.position);
                if (player.isPlayerControlled && !player.isPlayerDead && distance <= range)
                {
                    nearest = player;
                    range = distance;
                }
            }

            return nearest;
        }
    }
}
