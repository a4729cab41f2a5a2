/*
 * Begin stores the player and a spin time 3 s of unscaled time ahead. Update waits for that time
 * and for the game to be unpaused, then turns the wheel once. The result is one of four equally
 * likely slots: 0 grants a random vanilla item, 1 and 2 apply ±15% addSpeed for 120 s, and 3
 * spawns a random small denizen near the player. End, if called before the spin, cancels it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaVio
{
    // Wheel of Fortunate: 3 s into the run the wheel turns once and lands on one twist, each as
    // likely: a gift (a random catalogue item), a blessing (faster for 120 s), a curse (slower
    // for 120 s) or a visitor (a small denizen near the player).
    internal class WheelEffect : MonoBehaviour
    {
        private const string Id = "evrovia_wheel_of_fortunate";
        internal static WheelEffect Instance;

        private ENT_Player _player;
        private float _spinAt;

        private void Awake()
        {
            Instance = this;
        }

        internal void Begin(ENT_Player player)
        {
            _player = player;
            _spinAt = Time.unscaledTime + 3f;
        }

        internal void End()
        {
            _player = null;
        }

        private void Update()
        {
            if (_player == null || Time.unscaledTime < _spinAt || PauseState.IsPaused) return;
            ENT_Player player = _player;
            // The player is cleared before the binding check and the try, so an inactive binding
            // or an exception still uses up the one spin.
            _player = null;
            if (!BindingState.IsActive(Id)) return;
            try
            {
                // The upper bound of the integer Range is exclusive, giving 0 to 3, each with a
                // chance of one in four.
                int slot = UnityEngine.Random.Range(0, 4);
                string outcome;
                if (slot == 0)
                {
                    IList items = VanillaAssets.Items();
                    GameObject item = items == null || items.Count == 0 ? null
                        : VanillaAssets.AsGameObject(items[UnityEngine.Random.Range(0, items.Count)]);
                    // The item is granted by its prefab name in lower case as the keyword; an
                    // empty item list or a failed grant is reported as "nothing to give".
                    bool given = item != null && ItemGrantService.GrantByKeyword(player, item.name.ToLowerInvariant(), 1);
                    outcome = "a gift (" + (given ? item.name : "nothing to give") + ")";
                }
                else if (slot == 3)
                {
                    List<GameObject> small = DenizenCatalog.Get(DenizenCatalog.Small);
                    // An empty small pool spawns nothing and is reported as "none came".
                    GameObject spawned = small.Count == 0 ? null
                        : SpawnVolume.SpawnFree(small[UnityEngine.Random.Range(0, small.Count)], player, "Wheel", false);
                    outcome = "a visitor (" + (spawned == null ? "none came" : spawned.name) + ")";
                }
                else
                {
                    bool blessing = slot == 1;
                    BuffService.Apply(player, Id, new[] { "addSpeed" }, new[] { blessing ? 0.15f : -0.15f }, 120f);
                    outcome = blessing ? "a blessing (faster for 120 s)" : "a curse (slower for 120 s)";
                }
                SpecAudit.LogEffect(Id);
                WKLog.Info("Wheel of Fortunate: the wheel lands on " + outcome + ".");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Wheel of Fortunate failed: " + ex.Message);
            }
        }
    }
}
