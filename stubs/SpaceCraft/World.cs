// Stand-in for the game's world streaming and scenery types (SpaceCraft.Sector, SectorEnter,
// SectorExit, PerformancerDisableIfFarAway, PerformancersManager, GlobalCoroutineUpdater,
// GroupNetworkBase, WaterVolume): sectors load their scene a few frames after being asked, and
// self-disabling objects sit in a private static registry the mod reads.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SpaceCraft
{
    // A streamed area; its scene is named after its GameObject.
    public class Sector : MonoBehaviour
    {
        private const int LoadFrames = 10;

        // For the host: runs once the scene has loaded, to put the area's contents in place.
        public Action Loaded;

        private bool loading;
        // Each load and unload takes a new ticket, so only the latest load may finish.
        private int ticket;

        public void LoadSector()
        {
            if (loading) return;
            loading = true;
            StartCoroutine(Load(++ticket));
        }

        private IEnumerator Load(int mine)
        {
            for (int i = 0; i < LoadFrames; i++) yield return null;
            if (mine != ticket) yield break;
            loading = false;
            SceneManager.SetLoaded(gameObject.name, true);
            Loaded?.Invoke();
        }

        public void UnloadSector()
        {
            loading = false;
            ticket++;
            SceneManager.SetLoaded(gameObject.name, false);
        }
    }

    public class SectorEnter : MonoBehaviour
    {
        public Sector sector;
        public Collider collider;
    }

    public class SectorExit : MonoBehaviour
    {
        public Sector sector;
        public Collider collider;
    }

    // The game's registry of every T component, which its manager M works through.
    public class GlobalCoroutineUpdater<T, M> : MonoBehaviour where T : MonoBehaviour where M : MonoBehaviour
    {
        private static readonly List<T> _components = new List<T>();

        internal static void Add(T component)
        {
            // Components destroyed before they ever woke sent no OnDestroy; they go here.
            _components.RemoveAll(c => c == null);
            _components.Add(component);
        }

        internal static void Remove(T component) { _components.Remove(component); }
        internal static void Clear() { _components.Clear(); }
    }

    public class PerformancersManager : GlobalCoroutineUpdater<PerformancerDisableIfFarAway, PerformancersManager> { }

    // An object the game switches off while the player is farther away than the given distance.
    public class PerformancerDisableIfFarAway : MonoBehaviour
    {
        public float disableIfPlayerIsFarerThan;

        // Registered on creation, so also when added to an inactive GameObject.
        public PerformancerDisableIfFarAway() { PerformancersManager.Add(this); }

        private void OnDestroy() { PerformancersManager.Remove(this); }
    }

    public class GroupNetworkBase : MonoBehaviour { }

    public class WaterVolume : MonoBehaviour { }
}
