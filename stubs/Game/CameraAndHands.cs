// Stand-in for the game (its Assembly-CSharp): the camera's shake, the blink eye, settings, positioned sounds, crouching and hands that lock, plain.
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// On the player's camera: a shake jolts it and settles by itself (3 per second).
public partial class CL_CameraControl : MonoBehaviour
{
    public float shake;
    public int shakes;
    public float shakeStart = -1f, shakeEnd = -1f; // game time of the last shake's first and latest jolt

    public void ShakeCamera(float amount)
    {
        if (shake <= 0f) { shakes++; shakeStart = Time.time; }
        shake = Mathf.Max(shake, amount);
        shakeEnd = Time.time;
    }

    void LateUpdate() { shake = Mathf.MoveTowards(shake, 0f, 3f * Time.deltaTime); }
}

// A lamp that lights while lampActive.
public partial class CL_Lamp : MonoBehaviour
{
    public bool lampActive;
}

// The blink eye: shows a target (particles and a lamp) where a blink would land.
public partial class HandItem_BlinkEye : HandItem
{
    public ParticleSystem blinkTargetEffect;
    public CL_Lamp blinkTargetLamp;
    public float blinkDistance = 12f;
    public LayerMask blinkMask = -1;
}

public static partial class SettingsManager
{
    public class Settings { public bool crtEffect = true; }

    public static Settings settings = new Settings();
}

public partial class UT_AudioClipHandler
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySound(string sound, Vector3 position) { AudioManager.Record(sound, 1f); }
}

public partial class ENT_Player
{
    public CharacterController cCon;
    public bool crouched;
    public bool grappling;

    public void SetCrouched(bool crouch) { crouched = crouch; }

    public void ClearGrapple() { grappling = false; }
}

public partial class Hand
{
    public bool moveLocked;

    public void SetCanInteract(bool can) { canInteract = can; }

    // What the hand shows when that is not the held item's own icon.
    internal string Look()
    {
        Sprite s = handSprite == null ? null : handSprite.sprite;
        string own = currentItem == null || currentItem.prefabName == null ? null : "spr_" + currentItem.prefabName.Replace("Item_", "").ToLowerInvariant();
        return s == null || own == null || s.name == own ? "" : " (looks like " + s.name + ")";
    }
}

public static partial class CL_AssetManager
{
    static partial void AddMilkFloppiesAndBlinkEye()
    {
        AddItem("Item_Milk", "Milk", "Food", Food("Milk", 10f));
        AddItem("Item_Floppy_T1", "Floppy Disk", "Floppy", Hand<HandItem>("Floppy_T1"));
        AddItem("Item_Floppy_T2", "Floppy Disk", "Floppy", Hand<HandItem>("Floppy_T2"));
        HandItem_BlinkEye eye = Hand<HandItem_BlinkEye>("BlinkEye");
        eye.blinkTargetEffect = Child(eye.gameObject, "BlinkTarget_Particles", Vector3.zero).AddComponent<ParticleSystem>();
        eye.blinkTargetLamp = Child(eye.gameObject, "BlinkTarget_Lamp", Vector3.zero).AddComponent<CL_Lamp>();
        AddItem("Item_BlinkEye", "Blink Eye", "Tool", eye);
    }
}

public static partial class GameHost
{
    // A thing in the world whose renderers are all off is unseen; one wearing another's model looks like it.
    static string Look(MonoBehaviour m)
    {
        Renderer[] rs = m.GetComponentsInChildren<Renderer>(true);
        if (rs.Length > 0 && System.Array.TrueForAll(rs, r => !r.enabled)) return " (unseen)";
        MeshFilter mf = m.GetComponent<MeshFilter>();
        return mf == null || mf.sharedMesh == null || mf.sharedMesh.name == m.name.Replace("(Clone)", "") ? "" : " (looks like " + mf.sharedMesh.name + ")";
    }

    // The main camera: its shakes, and how sharp the last frame reached the screen.
    static void DescribeView(StringBuilder sb)
    {
        Camera cam = Camera.main;
        CL_CameraControl control = cam == null ? null : cam.GetComponent<CL_CameraControl>();
        if (control != null && control.shakes > 0) sb.AppendLine("camera: shake " + F(control.shake) + "  shakes " + control.shakes
            + "  last from " + F(control.shakeStart) + "s to " + F(control.shakeEnd) + "s");
        if (cam != null && cam.renderedSharpWidth > 0 && cam.renderedSharpWidth < Screen.width) sb.AppendLine("view: blurred, "
            + cam.renderedSharpWidth + " of " + Screen.width + " px sharp");
    }
}
