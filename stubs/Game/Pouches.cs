// Stand-in for the game (its Assembly-CSharp): the inventory's pouch visuals, plain.
using UnityEngine;

public partial class Inventory
{
    // Each pouch shows as a small object on the player's belt; visuals of pouches gone are removed.
    public void UpdatePouches(bool animate)
    {
        for (int i = 0; i < pouches.Count; i++)
        {
            Pouch p = pouches[i];
            if (p.pouchVisual == null)
            {
                p.pouchVisual = new GameObject("Pouch").transform;
                p.pouchVisual.SetParent(transform, false);
            }
            p.pouchVisual.localPosition = new Vector3(i % 2 == 0 ? -0.25f : 0.25f, -0.4f, 0.1f * (i / 2));
        }
        foreach (Transform child in transform.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "Pouch" && !pouches.Exists(p => p.pouchVisual == child)) Destroy(child.gameObject);
        }
    }
}
