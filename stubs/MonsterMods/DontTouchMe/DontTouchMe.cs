// Stand-in for the Don't Touch Me mod: a red button in disguise. Touching it kills the toucher (and
// removes the entity when DestroyEntityAfterTouch is set); an attack kills everyone near it when it
// ends, after which the entity resets somewhere else.
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace DontTouchMe
{
    /// <summary>
    /// Registers a disguised enemy type at load and reads one config flag that decides whether a
    /// touch destroys the entity. Each frame, while it is not attacking, any controlled, living
    /// player within 1 unit touches it and is killed. Once a 1.5-second attack ends, players within
    /// 4 units are killed and the entity moves 20 to 40 units along both horizontal axes.
    /// </summary>
    [BepInPlugin("Kittenji.DontTouchMe", "Don't Touch Me", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static bool DestroyEntityAfterTouch;

        private void Awake()
        {
            DestroyEntityAfterTouch = Config.Bind("General", "DestroyEntityAfterTouch", true, "Remove the entity once somebody touched it.").Value;
            Assets.EnemyType = EnemyPrefab.Make<DTMEntityAI>("Don't Touch Me", false, 0f, ai =>
            {
                ai.Disguise = new GameObject("Disguise");
                ai.Disguise.transform.SetParent(ai.transform);
                foreach (string prop in new[] { "Cone", "Barrel", "Box" })
                {
                    new GameObject(prop).transform.SetParent(ai.Disguise.transform);
                }
            });
        }
    }

    public static class Assets
    {
        public static EnemyType EnemyType;
    }

    public class DTMEntityAI : EnemyAI
    {
        public bool IsAttacking;
        public GameObject Disguise;
        private float _attackEndsAt;

        public void SpawnClientRpc(Vector3 position, float yRot, int disguise)
        {
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yRot, 0f));
            for (int i = 0; i < Disguise.transform.childCount; i++)
            {
                Disguise.transform.GetChild(i).gameObject.SetActive(i == disguise);
            }

            Debug.Log($"Don't Touch Me shows up at {position} as {(disguise >= 0 ? Disguise.transform.GetChild(disguise).name : "the red button")}");
        }

        public void StartAttack(bool outside)
        {
            IsAttacking = true;
            _attackEndsAt = Time.time + 1.5f;
            creatureAnimator.Play(outside ? "AttackOutside" : "Attack");
        }

        public void ResetInteraction(bool changeLocation)
        {
            IsAttacking = false;
            if (changeLocation)
            {
                transform.position += new Vector3(Random.Range(20f, 40f), 0f, Random.Range(20f, 40f));
                Debug.Log($"Don't Touch Me moved to {transform.position}");
            }
        }

        public void OnTouched(PlayerControllerB player)
        {
            player.KillPlayer(Vector3.up * 5f);
            if (Plugin.DestroyEntityAfterTouch)
            {
                Destroy(gameObject);
            }
        }

        public override void Update()
        {
            base.Update();
            bool attackEnded = IsAttacking && Time.time >= _attackEndsAt;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                float distance = Vector3.Distance(player.transform.position, transform.position);
                if (!player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }

                if (attackEnded && distance <= 4f)
                {
                    player.KillPlayer(Vector3.up * 10f);
                }
                else if (!IsAttacking && distance <= 1f)
                {
                    OnTouched(player);
                    if (this == null)
                    {
                        return;
                    }
                }
            }

            if (attackEnded)
            {
                ResetInteraction(true);
            }
        }
    }
}
