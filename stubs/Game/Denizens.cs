// Stand-in for the game (its Assembly-CSharp): denizens (the game's creatures), plain.
using System.Runtime.CompilerServices;
using UnityEngine;

// Hunts the player it can see: walks up to it and bites.
public partial class Denizen : GameEntity
{
    public float sightRange = 12f;
    public float moveSpeed = 2f;
    public float attackRange = 1.5f;
    public float attackDamage = 5f;
    public Transform target;
    float _nextAttack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable() { FindTarget(); }

    protected void FindTarget()
    {
        ENT_Player p = ENT_Player.GetPlayer();
        target = p == null ? null : p.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget()
    {
        return target != null && Vector3.Distance(target.position, transform.position) <= sightRange;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(float amount, string type) { base.Damage(amount, type); }

    public override void Kill(string reason)
    {
        base.Kill(reason);
        Destroy(gameObject);
    }

    protected override void Update()
    {
        base.Update();
        if (target == null) FindTarget();
        if (target != null) Act();
    }

    protected virtual void Act()
    {
        if (CanSeeTarget()) Hunt();
    }

    // Walks up to the target and bites.
    protected void Hunt()
    {
        Vector3 to = target.position - transform.position;
        if (to.magnitude > attackRange)
        {
            transform.position = Vector3.MoveTowards(transform.position, target.position, moveSpeed * Time.deltaTime);
            return;
        }
        if (Time.time < _nextAttack || attackDamage <= 0f) return;
        _nextAttack = Time.time + 1f;
        GameEntity prey = target.GetComponent<GameEntity>();
        if (prey == null) return;
        prey.Damage(attackDamage, name);
        if (biteBuff != null) prey.AddBuff(biteBuff.Copy());
    }
}

// Roaches: harmless, worth something when caught.
public partial class DEN_Roach : Denizen
{
    public Vector3 home;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable() { FindTarget(); attackDamage = 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { home = transform.position; }
}

public partial class DEN_GiantRoach : Denizen { }

public partial class DEN_Crawler : Denizen { }

public partial class DEN_Face : Denizen { }

public partial class DEN_Hunter : Denizen { }

// The Mass: rises from below toward the player and takes them when it reaches them.
public partial class DEN_DeathFloor : Denizen
{
    public float riseSpeed = 0.5f;

    protected override void Act()
    {
        if (target == null) return;
        Vector3 p = transform.position;
        float speed = EffectiveRiseSpeed;
        transform.position = new Vector3(p.x, Mathf.MoveTowards(p.y, target.position.y, speed * Time.deltaTime), p.z);
        ENT_Player player = target.GetComponent<ENT_Player>();
        if (player != null && Vector3.Distance(transform.position, target.position) <= attackRange) player.Kill("mass");
    }
}

public partial class DEN_Mother : Denizen
{
    protected override void Act()
    {
        // She takes a living player once.
        if (CanSeeTarget() && Vector3.Distance(target.position, transform.position) <= attackRange) { if (!target.GetComponent<GameEntity>().IsDead()) KillPlayer(); }
        else base.Act();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayer()
    {
        ENT_Player p = ENT_Player.GetPlayer();
        if (p != null) p.Kill("mother");
    }
}
