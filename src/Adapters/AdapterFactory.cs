/*
 * Attaches a controller-side adapter component to a modded enemy, choosing it by the enemy's
 * runtime type full name. Three tables keyed by the same exact type-name strings supply the
 * adapter creator, the attribute builder and the display name, and the public lookups let callers
 * query each one ahead of time. CreateAdapter prefers a dedicated creator and otherwise falls back
 * to the generic adapter for any type outside EnemyAI's assembly. It then picks a spawn pose and
 * binds the new adapter. A type added to one table needs entries in the other two, or those
 * lookups will miss it.
 */
using System;
using System.Collections.Generic;
using ControlCompanyModdedMonsters.Core;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public static class AdapterFactory
    {
        /// <summary>
        /// Receives the GameObject that will host the adapter, which is the controller's GameObject
        /// and not the enemy's, and returns the component it added.
        /// </summary>
        private delegate ModdedEnemyAdapter AdapterCreator(GameObject controllerGo);

        /// <summary>
        /// The ordinal comparer means keys must match Type.FullName exactly, including case and
        /// namespace.
        /// </summary>
        private static readonly Dictionary<string, AdapterCreator> CreatorsByTypeName =
            new Dictionary<string, AdapterCreator>(StringComparer.Ordinal)
            {
                ["ImmortalSnail.SnailAI"] = go => go.AddComponent<SnailAdapter>(),
                ["DontTouchMe.DTMEntityAI"] = go => go.AddComponent<DontTouchMeAdapter>(),
                ["SlendermanMod.SlendermanEnemyAI"] = go => go.AddComponent<SlendermanAdapter>(),
                ["Kittenji.HerobrineMod.HerobrineAI"] = go => go.AddComponent<HerobrineAdapter>(),
                ["ShyGuy.AI.ShyGuyAI"] = go => go.AddComponent<ShyGuyAdapter>(),
                ["TheThing.Scripts.ThingEnemyAI"] = go => go.AddComponent<TheThingAdapter>(),
                ["OiiaCat.OiiaCatAI"] = go => go.AddComponent<OiiaCatAdapter>(),
                ["Surfaced.BruceAI"] = go => go.AddComponent<BruceAdapter>(),
                ["Surfaced.BellCrabAI"] = go => go.AddComponent<BellCrabAdapter>(),
                ["Surfaced.HorseAI"] = go => go.AddComponent<HorseAdapter>(),
                ["Surfaced.MantisshrimpAI"] = go => go.AddComponent<MantisshrimpAdapter>(),
                ["Surfaced.NemoAI"] = go => go.AddComponent<NemoAdapter>(),
                ["Surfaced.UrchinAI"] = go => go.AddComponent<UrchinAdapter>(),
                ["Scary.ScaryAI"] = go => go.AddComponent<ScaryAdapter>()
            };

        public static bool IsModdedEnemyAI(Type enemyType)
        {
            // Any type outside the assembly that defines EnemyAI counts as modded, including types
            // that have a dedicated adapter. Null gives false.
            return enemyType != null && enemyType.Assembly != typeof(EnemyAI).Assembly;
        }

        public static bool HasCustomAdapter(Type enemyType)
        {
            // A null FullName becomes the empty string, which no key matches, so the result is
            // false.
            return enemyType != null && CreatorsByTypeName.ContainsKey(enemyType.FullName ?? string.Empty);
        }

        public static bool TryGetDisplayName(Type enemyType, out string name)
        {
            // This table is declared further down, but static initializers all finish before any
            // static method of the class runs, so the lookup always sees it filled.
            if (enemyType != null &&
                DisplayNamesByTypeName.TryGetValue(enemyType.FullName ?? string.Empty, out name))
            {
                return true;
            }

            name = null;
            return false;
        }

        /// <summary>Build adapter-specific attribute payload.</summary>
        public static bool TryBuildAttributes(Type enemyType, out object attrs)
        {
            // The builder runs on every call; nothing is cached here.
            if (enemyType != null &&
                AttributeBuildersByTypeName.TryGetValue(enemyType.FullName ?? string.Empty, out Func<object> builder))
            {
                attrs = builder();
                return true;
            }

            attrs = null;
            return false;
        }

        /// <summary>
        /// Each entry is an adapter's static BuildAttributes, converted as a method group to
        /// Func&lt;object&gt;.
        /// </summary>
        private static readonly Dictionary<string, Func<object>> AttributeBuildersByTypeName =
            new Dictionary<string, Func<object>>(StringComparer.Ordinal)
            {
                ["ImmortalSnail.SnailAI"] = SnailAdapter.BuildAttributes,
                ["DontTouchMe.DTMEntityAI"] = DontTouchMeAdapter.BuildAttributes,
                ["SlendermanMod.SlendermanEnemyAI"] = SlendermanAdapter.BuildAttributes,
                ["Kittenji.HerobrineMod.HerobrineAI"] = HerobrineAdapter.BuildAttributes,
                ["ShyGuy.AI.ShyGuyAI"] = ShyGuyAdapter.BuildAttributes,
                ["TheThing.Scripts.ThingEnemyAI"] = TheThingAdapter.BuildAttributes,
                ["OiiaCat.OiiaCatAI"] = OiiaCatAdapter.BuildAttributes,
                ["Surfaced.BruceAI"] = BruceAdapter.BuildAttributes,
                ["Surfaced.BellCrabAI"] = BellCrabAdapter.BuildAttributes,
                ["Surfaced.HorseAI"] = HorseAdapter.BuildAttributes,
                ["Surfaced.MantisshrimpAI"] = MantisshrimpAdapter.BuildAttributes,
                ["Surfaced.NemoAI"] = NemoAdapter.BuildAttributes,
                ["Surfaced.UrchinAI"] = UrchinAdapter.BuildAttributes,
                ["Scary.ScaryAI"] = ScaryAdapter.BuildAttributes
            };

        /// <summary>
        /// These are the names shown for each type; the keys mirror the other two tables.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayNamesByTypeName =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ImmortalSnail.SnailAI"] = "Immortal Snail",
                ["DontTouchMe.DTMEntityAI"] = "Don't Touch Me",
                ["SlendermanMod.SlendermanEnemyAI"] = "Faceless Stalker",
                ["Kittenji.HerobrineMod.HerobrineAI"] = "Herobrine",
                ["ShyGuy.AI.ShyGuyAI"] = "Shy Guy (SCP-096)",
                ["TheThing.Scripts.ThingEnemyAI"] = "The Thing",
                ["OiiaCat.OiiaCatAI"] = "OIIA Cat",
                ["Surfaced.BruceAI"] = "Bruce (Shark)",
                ["Surfaced.BellCrabAI"] = "Bell Crab",
                ["Surfaced.HorseAI"] = "Sea Horse",
                ["Surfaced.MantisshrimpAI"] = "Mantis Shrimp",
                ["Surfaced.NemoAI"] = "Nemo (Clownfish)",
                ["Surfaced.UrchinAI"] = "Sea Urchin",
                ["Scary.ScaryAI"] = "Scary"
            };

        public static ModdedEnemyAdapter CreateAdapter(EnemyAI enemyAI, object controller, GameObject enemyGameObject)
        {
            // With a null enemy or controller, no component is added and the result is null.
            if (enemyAI == null || controller == null)
            {
                return null;
            }

            // The controller has to be a Unity Component, because the adapter is added to its
            // GameObject.
            Component host = controller as Component;
            if (host == null)
            {
                return null;
            }

            // This uses the runtime type, so a subclass with a different full name misses its
            // parent's entry. It then gets the generic adapter if it is defined outside the base
            // assembly.
            Type type = enemyAI.GetType();
            string typeName = type.FullName ?? string.Empty;

            ModdedEnemyAdapter adapter = null;

            // A dedicated creator wins over the fallback. A base-assembly enemy with no entry gets
            // no adapter, and null is returned.
            if (CreatorsByTypeName.TryGetValue(typeName, out AdapterCreator creator))
            {
                adapter = creator(host.gameObject);
            }
            else if (IsModdedEnemyAI(type))
            {
                adapter = host.gameObject.AddComponent<GenericModdedEnemyAdapter>();
            }

            if (adapter == null)
            {
                return null;
            }

            // Position and rotation share one precedence: the tracker's last requested pose while
            // a tracked spawn is in progress, then the given enemy GameObject's transform, then
            // the EnemyAI's own transform.
            Vector3 spawnPos =
                ControlledEnemyTracker.IsSpawningFromControlCompany
                    ? ControlledEnemyTracker.LastRequestedSpawnPosition
                    : enemyGameObject != null
                        ? enemyGameObject.transform.position
                        : enemyAI.transform.position;

            Quaternion spawnRot =
                ControlledEnemyTracker.IsSpawningFromControlCompany
                    ? ControlledEnemyTracker.LastRequestedSpawnRotation
                    : enemyGameObject != null
                        ? enemyGameObject.transform.rotation
                        : enemyAI.transform.rotation;

            // Binding comes after AddComponent, so the adapter's references and spawn pose are
            // unset until this call.
            adapter.Bind(enemyAI, controller, enemyGameObject, spawnPos, spawnRot);
            return adapter;
        }
    }
}
