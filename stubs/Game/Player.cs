// Stand-in for the game (its Assembly-CSharp): entities, buffs, perks and the player, plain.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// A named set of numeric modifiers (keys such as addSpeed, addJump, addGravity, damageResist), timed or lasting.
[Serializable]
public partial class BuffContainer
{
    [Serializable]
    public class Buff { public string id; public float amount; }

    public string id;
    public List<Buff> buffs = new List<Buff>();
    public float lifetime = -1f; // seconds left; below zero lasts until removed

    public BuffContainer() { }
    public BuffContainer(string id, string[] keys, float[] values, float lifetime)
    {
        this.id = id;
        this.lifetime = lifetime;
        for (int i = 0; keys != null && i < keys.Length; i++)
        {
            buffs.Add(new Buff { id = keys[i], amount = values != null && i < values.Length ? values[i] : 0f });
        }
    }
}

public partial class Perk : ScriptableObject
{
    public string id;
    public string title;
}

public partial class GameEntity : MonoBehaviour
{
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public List<BuffContainer> buffs = new List<BuffContainer>();

    // Sum of one buff key over every active container.
    public float GetBuff(string key)
    {
        float sum = 0f;
        foreach (BuffContainer c in buffs)
        {
            foreach (BuffContainer.Buff b in c.buffs)
            {
                if (b.id == key) sum += b.amount;
            }
        }
        return sum;
    }

    // A container replaces one with the same id.
    public void AddBuff(BuffContainer container)
    {
        if (container == null) return;
        RemoveBuff(container.id);
        buffs.Add(container);
    }

    public bool RemoveBuff(string id) { return buffs.RemoveAll(c => c.id == id) > 0; }

    // Damage is scaled by the damageResist buff (1 = immune, negative = extra damage).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Damage(float amount, string type)
    {
        if (dead || amount <= 0f) return;
        health -= amount * Mathf.Max(0f, 1f - GetBuff("damageResist"));
        if (health <= 0f) Kill(type);
    }

    public virtual void Kill(string reason)
    {
        if (dead) return;
        health = 0f;
        dead = true;
    }

    public bool IsDead() { return dead; }

    protected virtual void Update()
    {
        for (int i = buffs.Count - 1; i >= 0; i--)
        {
            if (buffs[i].lifetime < 0f) continue;
            buffs[i].lifetime -= Time.deltaTime;
            if (buffs[i].lifetime <= 0f) buffs.RemoveAt(i);
        }
    }

    public string DescribeBuffs()
    {
        StringBuilder sb = new StringBuilder();
        foreach (BuffContainer c in buffs)
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(c.id).Append('[');
            for (int i = 0; i < c.buffs.Count; i++)
            {
                sb.Append(i > 0 ? " " : "").Append(c.buffs[i].id).Append(c.buffs[i].amount >= 0f ? "+" : "").Append(c.buffs[i].amount.ToString("0.###"));
            }
            sb.Append(c.lifetime < 0f ? "]" : " " + c.lifetime.ToString("0.0") + "s]");
        }
        return sb.Length == 0 ? "none" : sb.ToString();
    }
}

// One of the player's two hands: shows a sprite and holds the item in it.
public partial class Hand : MonoBehaviour
{
    public int id;
    public SpriteRenderer handSprite;
    public Item currentItem;
    public HandItem handItem;
    public bool canInteract = true;
    float _anim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSprite(Sprite sprite)
    {
        if (handSprite != null) handSprite.sprite = sprite;
    }

    public void Disable() { canInteract = false; }

    // The hand bobs with time while the player moves.
    internal void Animate(float speed)
    {
        _anim += Time.deltaTime * (1f + speed);
        transform.localPosition = new Vector3(id == 0 ? -0.3f : 0.3f, -0.2f + 0.02f * Mathf.Sin(_anim * 6f), 0.4f);
    }
}

public partial class ENT_Player : GameEntity
{
    static ENT_Player _player;

    public float speed = 6f;
    public float sprintSpeed = 10f;
    public float jumpHeight = 1.2f;
    public float gravity = 20f;
    public Hand[] hands = new Hand[0];
    public Transform camTransform;
    public Vector3 velocity;
    public bool grounded = true;
    public List<Perk> perks = new List<Perk>();
    public Vector3 spawnPosition;

    public static ENT_Player GetPlayer() { return _player; }

    public static Inventory GetInventory() { return _player == null ? null : _player.GetComponent<Inventory>(); }

    void Awake()
    {
        _player = this;
        hands = GetComponentsInChildren<Hand>(true);
        Camera cam = GetComponentInChildren<Camera>(true);
        camTransform = cam == null ? null : cam.transform;
        cCon = GetComponent<CharacterController>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        health = maxHealth;
        dead = false;
        spawnPosition = transform.position;
    }

    protected override void Update()
    {
        base.Update();
        ApplyTimeBuff();
        Move();
        HandAnimation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandAnimation()
    {
        for (int i = 0; i < hands.Length; i++)
        {
            if (hands[i] != null) hands[i].Animate(velocity.magnitude);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (ReferenceEquals(_player, this)) _player = null;
    }

    // Dying ends the run: the player object goes a second later.
    public override void Kill(string reason)
    {
        if (dead) return;
        base.Kill(reason);
        Debug.Log("Player died (" + reason + ").");
        Destroy(gameObject, 1f);
    }

    public Vector3 GetVelocity() { return velocity; }

    public bool IsGrounded() { return grounded; }

    // The flag asks for a fresh ground check; the stand-in's ground state is always fresh.
    public bool IsGrounded(bool recheck) { return grounded; }

    public void Teleport(Vector3 position) { transform.position = position; velocity = Vector3.zero; }

    public void AddPerk(Perk perk)
    {
        if (perk != null) perks.Add(perk);
    }

    public void RemovePerk(string id, bool all)
    {
        for (int i = perks.Count - 1; i >= 0; i--)
        {
            if (perks[i] == null || perks[i].id != id) continue;
            perks.RemoveAt(i);
            if (!all) return;
        }
    }

    // Movement values after the run's buffs.
    public float EffectiveSpeed { get { return speed * (1f + GetBuff("addSpeed") + (grounded ? GetBuff("addGroundedSpeed") : 0f)); } }
    public float EffectiveJump { get { return jumpHeight * (1f + GetBuff("addJump")); } }
    public float EffectiveGravity { get { return gravity * (1f + GetBuff("addGravity")); } }
}
