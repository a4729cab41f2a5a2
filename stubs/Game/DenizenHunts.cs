// Stand-in for the game (its Assembly-CSharp): the Face's and the Hunter's hunt, and a melee weapon that hits denizens, plain.
using UnityEngine;

// Dormant until made active. Hunting, it closes in and bites; stalking, it keeps headDistance away. Farther than
// headDistance it speeds up by rubberbandMult.
public partial class DEN_Face
{
    public bool active, isPrimary, hunting;
    public float aggression = 1f, aggressionRandom = 0.5f, baseVelocityMult = 1f, commandSpeedMult = 1f, updateSpeedMult = 1f;
    public float headDistance = 4f, rubberbandMult = 2f;
    float _spread;

    public void SetTarget(Transform t) { target = t; }

    public void StartHunt() { hunting = true; _spread = Random.Range(0f, aggressionRandom); }

    public void StartStalk() { hunting = false; _spread = Random.Range(0f, aggressionRandom); }

    protected override void Act()
    {
        if (!active || target == null) return;
        float far = Vector3.Distance(target.position, transform.position);
        moveSpeed = (aggression + _spread) * baseVelocityMult * commandSpeedMult * updateSpeedMult * (far > headDistance ? rubberbandMult : 1f);
        if (hunting || far > headDistance) Hunt();
    }
}

// Dormant until made active; then it hunts from anywhere, lurching from startSpeed up to lurchSpeed.
public partial class DEN_Hunter
{
    public bool active;
    public float startSpeed = 1f, curSpeed, lurchSpeed = 4f, speedMult = 1f, curSpeedMult = 1f;

    protected override void Act()
    {
        if (!active || target == null) return;
        curSpeed = Mathf.MoveTowards(Mathf.Max(curSpeed, startSpeed), lurchSpeed, Time.deltaTime);
        moveSpeed = curSpeed * speedMult * curSpeedMult;
        Hunt();
    }
}

// A melee weapon: hits the nearest living denizen within reach.
public partial class HandItem_Melee : HandItem
{
    public float damage = 40f, reach = 2.5f;

    public override void Use()
    {
        if (Player == null) return;
        Vector3 at = Player.transform.position;
        Denizen hit = null;
        foreach (Denizen d in Object.FindObjectsOfType<Denizen>())
        {
            if (d.dead || Vector3.Distance(d.transform.position, at) > reach) continue;
            if (hit == null || Vector3.Distance(d.transform.position, at) < Vector3.Distance(hit.transform.position, at)) hit = d;
        }
        string what = item == null ? name : item.itemName;
        if (hit == null) { Debug.Log(what + " hits nothing."); return; }
        float before = hit.health;
        hit.Damage(damage, what);
        Debug.Log(what + " hits " + hit.name + ": health " + before + " -> " + hit.health + ".");
    }
}
