/*
 * Runs one pending scripted death: Schedule sets a due time at least 0.1 s ahead, and Update fires
 * it once through the scripted kill path.
 */
using UnityEngine;

namespace BrisaVio
{
	internal class FragileDeathScheduler : MonoBehaviour
	{
		internal static FragileDeathScheduler Instance;

		private float _at = -1f;
		private void Awake() { Instance = this; }

		internal static void Schedule(float delay)
		{
			if (Instance == null) return;
			// A later call replaces the pending time.
			Instance._at = Time.unscaledTime + Mathf.Max(0.1f, delay);
			WKLog.Info("Fragile: scripted death scheduled in " + delay.ToString("0.00") + "s.");
		}

		private void Update()
		{
			// A death pending when its run ends is dropped.
			if (!RunContext.InRun) _at = -1f;
			if (_at < 0f || Time.unscaledTime < _at) return;
			_at = -1f;
			FragileScriptedDeathPatch.Kill("level");
		}
	}
}
