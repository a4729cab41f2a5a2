using UnityEngine;

namespace BrisaVio
{
	/// <summary>
	/// When Face is active, hold the Face on this object at 3× speed,
	/// re-applied every half second.</summary>
	internal class FaceSpeedLock : MonoBehaviour
	{
		private const float Speed = 3f;

		private Component _face;
		private float _nextApply;

		/// <summary>
		/// The Face is looked up once; if this object has no DEN_Face at Awake, the lock never
		/// applies.
		/// </summary>
		private void Awake() { _face = FindFace(); }

		private void LateUpdate()
		{
			if (_face == null) return;
			if (Time.unscaledTime < _nextApply) return;
			_nextApply = Time.unscaledTime + 0.5f;
			// The binding is read after the timer, so it is checked at most twice per second.
			if (!BindingState.IsActive("evrovia_face_to_face") && !BindingState.IsActive("evrovia_trinity")) return;
			MassForms.ApplySpeed(_face, Speed);
		}

		private Component FindFace()
		{
			MonoBehaviour[] all = GetComponents<MonoBehaviour>();
			for (int i = 0; i < all.Length; i++)
				if (all[i] != null && all[i].GetType().Name == "DEN_Face") return all[i];
			return null;
		}
	}
}
