// Stand-in for the game's fights, written for this project: hostile creatures (Crab, AttackingFish) close in
// on the local player and bite; a boss leaves after its time is up and raises BossManager's despawn event when
// it goes; PlayerUI's boss bar (found by name by the plug-in) and its damage numbers are drawn with IMGUI.
using UnityEngine;

public partial class Creature
{
    public const float HostileRange = 15f, BiteRange = 1.5f, BossTime = 600f;
    public const int BiteDamage = 5;
    float _nextBite, _spawnedAt = -1f;

    void Update()
    {
        if (_spawnedAt < 0f) _spawnedAt = Time.time;
        if (IsDead || IsDestroying || Holder || AttachedRod) return;
        if (BossType != BossType.None && ReferenceEquals(BossManager.Boss, this) && Time.time - _spawnedAt > BossTime) { DestroyItem(0, 255); return; }
        var p = Player.LocalPlayer;
        if (!(this is Crab || this is AttackingFish) || !p || p.Dying.IsDead) return;
        var to = p.transform.position - transform.position;
        to.y = 0f;
        float d = to.magnitude;
        if (d > HostileRange) return;
        if (d > BiteRange * 0.8f) transform.position += to.normalized * Mathf.Min(d - BiteRange * 0.8f, (this is Crab ? 1.5f : 3f) * Time.deltaTime);
        if (d > BiteRange || Time.time < _nextBite) return;
        _nextBite = Time.time + (this is AttackingFish f ? f.Get<float>("_timeBetweenDamage") : 1.5f);
        p.Vitals.Damage(BiteDamage);
    }

    void OnDestroy()
    {
        if (!ReferenceEquals(BossManager.Boss, this)) return;
        BossManager.Boss = null;
        BossManager.RaiseDespawn();
    }
}

public partial class PlayerUI
{
    RectTransform _bossBar;

    // The boss bar: an overlay canvas at the top of the screen, shown while a boss lives.
    void Start()
    {
        var canvas = new GameObject("Boss canvas");
        canvas.transform.SetParent(transform, false);
        canvas.AddComponent<Canvas>();
        var bar = new GameObject("Boss health");
        bar.transform.SetParent(canvas.transform, false);
        _bossBar = bar.AddComponent<RectTransform>();
        _bossBar.rect = new Rect(-300f, -12f, 600f, 24f);
        _bossBar.position = new Vector3(Screen.width / 2f, Screen.height - 60f, 0f);
        _bossUI.Set("_bossHealth", _bossBar);
        _bossUI.Set("_bossCanvasLerped", canvas.AddComponent<CanvasGroup>());
    }

    void Update()
    {
        var boss = BossManager.Boss;
        BossCanvasActive = boss && !boss.IsDead;
        _bossBar.gameObject.SetActive(BossCanvasActive);
        DamageNumbers.RemoveAll(n => Time.time - n.at > 1f);
    }

    void OnGUI()
    {
        if (BossCanvasActive)
            GUI.Label(new Rect(Screen.width / 2f - 300f, 48f, 600f, 24f), $"{BossManager.Boss.GetName()} {Mathf.Max(0, BossManager.Boss.Hp)}/{BossManager.Boss.MaxHp}");
        var cam = Camera.main;
        if (!cam) return;
        foreach (var n in DamageNumbers)
        {
            var sp = cam.WorldToScreenPoint(n.pos + Vector3.up * (Time.time - n.at));
            if (sp.z > 0.1f) GUI.Label(new Rect(sp.x - 30f, Screen.height - sp.y - 12f, 60f, 24f), (n.kill ? "KILL " : "") + n.amount);
        }
    }
}
