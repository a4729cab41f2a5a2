using System.Collections.Generic;
using UnityEngine;
using System;

namespace BrisaVio
{
	/// <summary>
	/// Face/Hunter: keep form(s) at 3× speed, pause them in safe areas, resume elsewhere.
	/// </summary>
	internal class FaceSpawner : MonoBehaviour
	{
		/// <summary>
		/// The last FaceSpawner created; other code reaches the live component through this.
		/// </summary>
		internal static FaceSpawner Instance;

		private bool _active;
		private bool _paused;
		private float _nextCheck;
		private readonly List<Component> _forms = new List<Component>();
		private readonly System.Collections.Generic.HashSet<int> _logged = new System.Collections.Generic.HashSet<int>();

		private void Awake() { Instance = this; }

		internal void Begin(ENT_Player player)
		{
			// Either binding turns on the safe-room pause.
			_active = BindingState.IsActive("evrovia_face_to_face") || BindingState.IsActive("evrovia_trinity");
			_paused = false;
			_nextCheck = 0f;
			_forms.Clear();
			_logged.Clear();
			if (_active)
				WKLog.Info("Face/Hunter: safe-room pause enabled.");
		}

		internal void End()
		{
			_active = false;
			_paused = false;
			_forms.Clear();
			// Do not force-enable forms when the run ends; their pause state is per instance.
		}

		private void Update()
		{
			// Checks run every 5 s of unscaled time, so they continue when the time scale is 0 or
			// slowed.
			if (!_active || Time.unscaledTime < _nextCheck) return;
			_nextCheck = Time.unscaledTime + 5f;
			try
			{
				RefreshForms();
				if (_forms.Count == 0) return;

				bool safe = MassForms.InSafeArea();

				// Keep every form at 3×, and paused while the pause holds, so a form that appears
				// in the safe area is paused too.
				for (int i = 0; i < _forms.Count; i++)
				{
					MassForms.ApplySpeed(_forms[i], 3f);
					if (_paused && safe) MassForms.SetPaused(_forms[i], true);
				}

				// Speed is reapplied on every check; the pause is logged, and lifted, only when the
				// safe state flips.
				if (safe == _paused) return;

				_paused = safe;
				for (int i = 0; i < _forms.Count; i++)
					MassForms.SetPaused(_forms[i], _paused);

				WKLog.Info("Face/Hunter: " + (_paused ? "paused" : "resumed") + " " + _forms.Count +
					" form(s) (safeArea=" + safe + ", level=" + MassForms.CurrentLevelName() + ").");
			}
			catch (Exception e)
			{
				WKLog.Warn("Face/Hunter pause failed: " + e.Message);
			}
		}

		private void RefreshForms()
		{
			_forms.Clear();
			if (MassForms.LastFace != null)
			{
				_forms.Add(MassForms.LastFace);
				LogAdopt(MassForms.LastFace);
			}
			if (MassForms.LastHunter != null)
			{
				_forms.Add(MassForms.LastHunter);
				LogAdopt(MassForms.LastHunter);
			}
			// Cached last Face and Hunter take precedence; the scene scan runs only when neither
			// is set.
			if (_forms.Count > 0) return;

			List<Component> faces = MassForms.InstancesOf("DEN_Face");
			for (int i = 0; i < faces.Count; i++)
				if (faces[i] != null && !_forms.Contains(faces[i])) { _forms.Add(faces[i]); LogAdopt(faces[i]); }
			List<Component> hunters = MassForms.InstancesOf("DEN_Hunter");
			for (int i = 0; i < hunters.Count; i++)
				if (hunters[i] != null && !_forms.Contains(hunters[i])) { _forms.Add(hunters[i]); LogAdopt(hunters[i]); }
		}

		private void LogAdopt(Component form)
		{
			int id = form.GetInstanceID();
			// HashSet.Add returns false for an id already seen, so each instance is logged once
			// until Begin clears the set.
			if (!_logged.Add(id)) return;
			WKLog.Info("Face/Hunter: tracking " + form.GetType().Name + " for safe-room pausing.");
		}
	}
}
