using System;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Police;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Utils;
using UnityEngine;
using UnityEngine.AI;

namespace K9_Patrol.Source.NPCs
{
    /// <summary>
    /// Instantiates the K9 prefab out of the bundle and points it at an officer.
    /// </summary>
    internal static class K9DogFactory
    {
        /// <summary>
        /// Static, so each warning is logged once per session, however many officers are built.
        /// </summary>
        private static bool _bundleMissWarned;
        private static bool _prefabMissWarned;

        /// <summary>
        /// Creates the dog for a brand new officer. Never throws - a missing asset degrades
        /// to "no dog" instead of breaking the spawn.
        /// </summary>
        internal static K9NPC Build(PoliceOfficer officer, string dogName)
        {
            // Every failure path returns null. Callers must treat a null dog as "this officer has
            // no dog".
            if (officer == null) return null;

            try
            {
                if (Core.bundle == null)
                {
                    WarnOnce(ref _bundleMissWarned, "K9DogFactory: the asset bundle is not loaded; no dog can be built.");
                    return null;
                }

                GameObject prefab = K9Assets.LoadPrefab();
                if (prefab == null)
                {
                    WarnOnce(ref _prefabMissWarned, "K9DogFactory: the dog prefab is missing from the bundle; no dog can be built.");
                    return null;
                }

                // Beside the handler, not on top of it, and on the navmesh if there is one.
                Vector3 wanted = officer.transform.position + officer.transform.right * 0.9f;
                // The navmesh is searched within 3 units. If nothing is found, the point stays 0.9
                // to the handler's right and is raised 0.5.
                Vector3 spawn = wanted;
                if (NavMesh.SamplePosition(wanted, out var hit, 3f, NavMesh.AllAreas))
                    spawn = hit.position;
                else
                    spawn.y += 0.5f; // no navmesh nearby: lift it slightly off the ground

                GameObject go = UnityEngine.Object.Instantiate(prefab, spawn, officer.transform.rotation);
                go.name = dogName;

                K9UnitController.ApplyDogMaterialAndVisualTweaks(go);

                NavMeshAgent agent = go.GetComponent<NavMeshAgent>();
                // A prefab without an agent still gets one, so the tuning below always has a
                // target.
                if (agent == null) agent = go.AddComponent<NavMeshAgent>();
                // Tuning is read once here, from host values if any arrived, otherwise from local
                // config. This method does not refresh it later.
                agent.speed = K9DogTuning.BaseSpeed;
                agent.acceleration = K9DogTuning.Acceleration;
                agent.angularSpeed = K9DogTuning.AngularSpeed;

                Animator animator = go.GetComponentInChildren<Animator>();

                K9NPC dog = go.AddComponent<K9NPC>();
                // Initialize runs only after the visuals are applied and the agent is tuned.
                dog.Initialize(officer, agent, animator);
                return dog;
            }
            catch (Exception e)
            {
                Logger.Error($"K9DogFactory.Build failed for officer '{officer.name}': {e}");
                return null;
            }
        }

        private static void WarnOnce(ref bool flag, string message)
        {
            if (flag) return;
            flag = true;
            Logger.Error(message);
        }
    }
}
