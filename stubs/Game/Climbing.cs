// Stand-in for the game (its Assembly-CSharp): walking, jumping, hanging on handholds, grip, icy and breakable holds, plain.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// An icy hold: the hanging body slides down at slipSpeed and the hand comes off after maxHoldTime.
public partial class CL_Handhold_Icy : MonoBehaviour
{
    public float maxHoldTime = 5f, slipSpeed = 1f, handShakeHoldTime = 2f, handShakeAmount = 0.05f;
}

// Breaks once held for maxHoldTime (over every grab with useTotalHoldTime; that time drains back while let go with
// drainTotalHoldTime). A broken hold cannot be held; with hideOnBreak it disappears.
public partial class CL_Handhold_Breakable : MonoBehaviour
{
    public float maxHoldTime = 4f, slipSpeed = 1f, handShakeHoldTime = 2f, handShakeAmount, holdShakeAmount, holdShakeRate;
    public bool useTotalHoldTime, drainTotalHoldTime, hideOnBreak;
    public float heldTime;
    public bool broken, held;

    void Update()
    {
        if (!held && drainTotalHoldTime) heldTime = Mathf.Max(0f, heldTime - Time.deltaTime);
    }

    // Held for one more frame; true when that breaks it.
    public bool Hold(float dt)
    {
        heldTime += dt;
        if (heldTime < maxHoldTime) return false;
        broken = true;
        if (hideOnBreak) gameObject.SetActive(false);
        return true;
    }
}

public static partial class FXManager
{
    static readonly Dictionary<CL_Handhold.ColorType, Material> HandholdMaterials = new Dictionary<CL_Handhold.ColorType, Material>();

    // One shared material per handhold colour.
    public static Material GetSharedHandholdMaterial(Material source, CL_Handhold.ColorType type)
    {
        if (!HandholdMaterials.TryGetValue(type, out Material m) || m == null)
        {
            m = source == null ? new Material((Shader)null) : new Material(source);
            m.name = "Handhold_" + type;
            m.color = type == CL_Handhold.ColorType.Yellow ? new Color(1f, 0.85f, 0.2f)
                : type == CL_Handhold.ColorType.Blue ? new Color(0.45f, 0.75f, 1f) : new Color(0.6f, 0.6f, 0.6f);
            HandholdMaterials[type] = m;
        }
        return m;
    }
}

public partial class ENT_Player
{
    public const float Reach = 4f; // from the head to a hold
    public float gripStrength = 10f, maxGripStrength = 10f;
    public CL_Handhold hang; // the hold in hand, null when not hanging
    float _hangTime, _regrabAt;

    public void DamageGripStrength(float amount, bool drop)
    {
        gripStrength = Mathf.Clamp(gripStrength - amount, 0f, maxGripStrength);
        if (drop) DropHang(0f, 0f, false, "grip", false);
    }

    // Lets go of the hold: no grab again for regrabDelay seconds; the fall starts at push m/s downwards.
    public void DropHang(float regrabDelay, float push, bool keepVelocity, string reason, bool silent)
    {
        _regrabAt = Time.time + regrabDelay;
        if (hang == null) return;
        if (!silent) Debug.Log("Player let go of " + hang.name + " (" + reason + ").");
        CL_Handhold_Breakable b = hang.GetComponent<CL_Handhold_Breakable>();
        if (b != null) b.held = false;
        hang = null;
        if (!keepVelocity) velocity = Vector3.down * push;
    }

    // Holding W walks forward, Space jumps, E grabs the highest hold within reach; off the ground gravity pulls.
    // Grip refills while standing still on the ground and drains while hanging, by the hold's strainRate.
    void Move()
    {
        float dt = Time.deltaTime;
        if (dead || dt <= 0f) return;
        if (hang != null) { Hang(dt); return; }
        if (Input.GetKeyDown(KeyCode.E) && Time.time >= _regrabAt && Grab()) return;
        if (grounded)
        {
            velocity = Input.GetKey(KeyCode.W) ? transform.forward * EffectiveSpeed : Vector3.zero;
            if (Input.GetKeyDown(KeyCode.Space)) Jump();
            if (velocity == Vector3.zero) { gripStrength = Mathf.Min(maxGripStrength, gripStrength + dt); return; }
        }
        else velocity.y -= EffectiveGravity * dt;
        transform.position += velocity * dt;
        float above = Above();
        grounded = velocity.y <= 0f && above <= 0.05f;
        if (grounded) { transform.position += Vector3.down * above; velocity.y = 0f; }
    }

    void Hang(float dt)
    {
        _hangTime += dt;
        gripStrength = Mathf.Max(0f, gripStrength - hang.strainRate * dt);
        CL_Handhold_Icy icy = hang.GetComponent<CL_Handhold_Icy>();
        CL_Handhold_Breakable b = hang.GetComponent<CL_Handhold_Breakable>();
        velocity = icy == null ? Vector3.zero : Vector3.down * icy.slipSpeed;
        transform.position += velocity * dt;
        if (b != null && b.Hold(dt)) DropHang(0.5f, 0f, false, "it broke", false);
        else if (icy != null && _hangTime >= icy.maxHoldTime) DropHang(0.5f, 0f, false, "ice", false);
        else if (gripStrength <= 0f) DropHang(1f, 0f, false, "no grip", false);
        else if (Above() <= 0f) { DropHang(0f, 0f, false, "feet on the ground", false); grounded = true; transform.position += Vector3.down * Above(); }
    }

    bool Grab()
    {
        Vector3 head = transform.position + Vector3.up;
        CL_Handhold best = null;
        foreach (CL_Handhold h in FindObjectsOfType<CL_Handhold>())
        {
            CL_Handhold_Breakable b = h.GetComponent<CL_Handhold_Breakable>();
            if ((b != null && b.broken) || Vector3.Distance(h.transform.position, head) > Reach) continue;
            if (best == null || h.transform.position.y > best.transform.position.y) best = h;
        }
        if (best == null) return false;
        hang = best;
        _hangTime = 0f;
        grounded = false;
        transform.position = best.transform.position + Vector3.down;
        CL_Handhold_Breakable breakable = best.GetComponent<CL_Handhold_Breakable>();
        if (breakable != null) { breakable.held = true; if (!breakable.useTotalHoldTime) breakable.heldTime = 0f; }
        Debug.Log("Player grabbed " + best.name + ".");
        return true;
    }

    // Height of the feet (1 m below the body's centre) over what is under them (the ray starts inside the
    // player's own collider, so misses it); infinite over nothing.
    float Above()
    {
        return Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 100f) ? hit.distance - 1f : float.PositiveInfinity;
    }
}

public static partial class GameHost
{
    // The player's grip and hold, and the current level's handholds (colour, variant, shown or hidden).
    static void DescribeClimb(StringBuilder sb)
    {
        ENT_Player p = ENT_Player.GetPlayer();
        if (p != null) sb.AppendLine("grip " + F(p.gripStrength) + "/" + F(p.maxGripStrength) + "  "
            + (p.hang != null ? "hanging on " + p.hang.name : p.IsGrounded() ? "on the ground" : "in the air"));
        M_Level level = WorldLoader.instance == null ? null : WorldLoader.instance.GetCurrentLevel();
        if (level == null) return;
        List<string> holds = new List<string>();
        foreach (CL_Handhold h in level.GetComponentsInChildren<CL_Handhold>(true))
        {
            Material m = h.handholdRenderer == null ? null : h.handholdRenderer.sharedMaterial;
            CL_Handhold_Breakable b = h.GetComponent<CL_Handhold_Breakable>();
            holds.Add(h.name + " " + h.handholdColorType + (m == null ? "" : " (" + F(m.color.r) + ", " + F(m.color.g) + ", " + F(m.color.b) + ")")
                + (h.GetComponent<CL_Handhold_Icy>() != null ? " icy" : "") + (b == null ? "" : b.broken ? " broken" : " breakable " + F(b.heldTime) + "/" + F(b.maxHoldTime) + "s")
                + (h.gameObject.activeInHierarchy && (h.handholdRenderer == null || h.handholdRenderer.enabled) ? "" : " hidden"));
        }
        sb.AppendLine("handholds: " + (holds.Count == 0 ? "none" : string.Join(", ", holds)));
    }
}
