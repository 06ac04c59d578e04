using UnityEngine;

namespace HmmwvMod;

/// <summary>
/// M1A2 Abrams 120 mm round in flight: APFSDS or incendiary, with a tracer. Impacts are
/// resolved by <see cref="TankTurret"/>.
/// </summary>
internal class AbramsShellVisual : MonoBehaviour
{
    private Vector3 _dir;
    private float _speed;
    private float _life;
    private Transform _ignoreRoot;
    private TankTurret _turret;
    private Player _attacker;
    private bool _incendiary;
    private bool _armed;
    private bool _dead;

    private LineRenderer _trail, _trailGlow;

    internal static AbramsShellVisual Spawn(Vector3 origin, Vector3 dir, bool incendiary, Transform ignoreRoot, TankTurret host)
    {
        // A near-zero direction falls back to forward so LookRotation gets a valid axis. Normalize
        // always runs.
        if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward; dir.Normalize();
        GunRoundAssets.Initialize();
        GameObject shell = GunRoundAssets.MakeShell(incendiary, origin, dir);
        // Used when the asset builder gives no shell.
        if (shell == null) shell = MakeFallback(incendiary);
        shell.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir, Vector3.up));
        float speed = incendiary ? M1A2Config.IncendiarySpeed : M1A2Config.ApfsdsSpeed;                // real M830A1 ~1325 m/s · M829A1 ~1455 (scaled, gameplay feel)
        float maxRange = incendiary ? M1A2Config.IncendiaryRange : M1A2Config.CannonRange;            // gunnery effective-fire envelope
        var v = shell.AddComponent<AbramsShellVisual>();
        // Life is flight time in seconds, e.g. range 1200 at speed 600 gives 2 s. Speed is floored
        // at 1 so the division cannot blow up.
        v._dir = dir; v._speed = speed; v._life = maxRange / Mathf.Max(1f, speed);
        v._ignoreRoot = ignoreRoot; v._turret = host; v._incendiary = incendiary;
        EnsureTrail(shell, dir, incendiary, out v._trail, out v._trailGlow);
        return v;
    }

    /// <summary>Promote an ambient flight shell into a scored round (same scene object, no respawn).</summary>
    internal void Arm(TankTurret turret, Player attacker)
    {
        // Position and remaining life are kept. Only Impact reads _armed.
        _turret = turret;
        _attacker = attacker;
        _armed = true;
    }

    private void Update()
    {
        // Destroy is deferred, so this stops a second detonation in the same frame.
        if (_dead) return;
        float dt = Time.deltaTime, step = _speed * dt;
        var from = transform.position;

        float r = _incendiary ? 0.18f : 0.10f;             // incendiary round is fatter; the dart is long & slim
        // The extra 0.1 m looks just past this frame's step, so a thin surface at the step's end
        // is not skipped.
        if (Physics.SphereCast(from, r, _dir, out RaycastHit hit, step + 0.1f, ~0, QueryTriggerInteraction.Ignore) && hit.collider != null)
        {
            // A hit on the firing vehicle is ignored and the round keeps moving this frame.
            if (_ignoreRoot == null || hit.collider.transform.root != _ignoreRoot)
            {
                Impact(hit.point); return;
            }
        }
        transform.position = from + _dir * step;
        _life -= dt;

        // Trail: tracer filament trailing the round (world space).
        float len = _incendiary ? 12f : 18f;
        var head = transform.position;
        var tail = head - _dir * len;
        if (_trail != null) { _trail.SetPosition(0, head); _trail.SetPosition(1, tail); }
        if (_trailGlow != null) { _trailGlow.SetPosition(0, head); _trailGlow.SetPosition(1, head - _dir * (len + 4f)); }

        // At the end of its range the round detonates in mid-air at its current position.
        if (_life <= 0f) Impact(transform.position);
    }

    private void Impact(Vector3 point)
    {
        if (_dead) return;
        _dead = true;
        // With no turret, the round vanishes without any effect.
        if (_turret != null)
        {
            // Incendiary rounds always burst, but they deal damage only when armed. Armed rounds
            // of either type then also resolve as APFSDS.
            if (_incendiary)
                _turret.DetonateIncendiary(point, _armed ? _attacker : null, _armed);
            if (_armed)
                _turret.DetonateApfsds(point, _dir, _attacker);
            else
                _turret.PlayMissileBlast(point);
        }
        Destroy(gameObject);
    }

    // ---------------------------------------------------------------- build

    // Strip any collider/rigidbody from the shell so none can snag a hull / burn zone / ground ray.
    private static void StripPhysics(GameObject go)
    {
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
            if (col != null) Destroy(col);
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            if (rb != null) Destroy(rb);
    }

    /// <summary>Keep long-rod proportions — never square the shell (do NOT normalize all axes to one scale).</summary>
    private static void FitShellScale(GameObject go, bool incendiary)
    {
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        if (renderers == null || renderers.Length == 0) return;
        Bounds b = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            if (renderers[i] != null) b.Encapsulate(renderers[i].bounds);
        float extent = b.size.magnitude; // diagonal — only for "is this zero/absurd" sanity clamps
        if (extent < 0.04f || extent > 80f) return;
        float target = incendiary ? 0.55f : 0.82f;
        if (extent > 2.4f) go.transform.localScale *= target / extent;
    }

    private static GameObject MakeFallback(bool incendiary)
    {
        var go = new GameObject(incendiary ? "m1a2_shell_incendiary" : "m1a2_shell_apfsds");
        // nose forward +Z
        var shaft = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(shaft.GetComponent<Collider>());
        shaft.transform.SetParent(go.transform, false);
        // The cylinder primitive's axis is Y, so a 90° turn about X lays it along +Z, the
        // LookRotation forward.
        shaft.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        if (incendiary)
        {
            // The cylinder primitive is 2 units tall, so a Y scale of 0.22 gives a 0.44 m body and
            // 0.38 gives a 0.76 m dart.
            shaft.transform.localScale = new Vector3(0.11f, 0.22f, 0.11f);
            Tint(shaft, new Color(0.72f, 0.32f, 0.08f));
        }
        else
        {
            shaft.transform.localScale = new Vector3(0.045f, 0.38f, 0.045f);
            Tint(shaft, new Color(0.62f, 0.64f, 0.58f));
            // sabot petals: four thin segments around the tail
            for (int p = 0; p < 4; p++)
            {
                var petal = GameObject.CreatePrimitive(PrimitiveType.Cube); Destroy(petal.GetComponent<Collider>());
                petal.transform.SetParent(go.transform, false);
                petal.transform.localRotation = Quaternion.Euler(0f, p * 90f, 0f);
                petal.transform.localPosition = new Vector3(0f, 0f, -0.28f);
                petal.transform.localScale = new Vector3(0.16f, 0.012f, 0.10f);
                Tint(petal, new Color(0.45f, 0.46f, 0.42f));
            }
        }
        return go;
    }

    private static void Tint(GameObject go, Color color) => MaterialShaderFixer.ApplySolid(go != null ? go.GetComponent<Renderer>() : null, color, "m1a2_shell");

    /// <summary>Tracer line, glow line, fire blobs and a point light on the round.</summary>
    private static void EnsureTrail(GameObject go, Vector3 dir, bool incendiary, out LineRenderer core, out LineRenderer glow)
    {
        // Palette: APFSDS = hot yellow-white tail; incendiary = heavier deep-orange tracer.
        Color tracer;
        float widthHead, widthTail, glowHead, glowTail, len;
        if (incendiary)
        {
            tracer = new Color(1.00f, 0.42f, 0.08f, 1.00f); // burning orange
            widthHead = 0.72f; widthTail = 0.14f;            // chunkier
            glowHead = 1.35f; glowTail = 0.28f;
            len = 12f;
        }
        else
        {
            tracer = new Color(1.00f, 0.96f, 0.72f, 0.95f);  // hot yellow-white tracer
            widthHead = 0.48f; widthTail = 0.10f;
            glowHead = 0.95f; glowTail = 0.18f;
            len = 18f;
        }

        // The glow line is 4 m longer than the core, which matches the len + 4 that Update sets.
        core = MakeTrailLine(go, "trail_core", dir, len, widthHead, widthTail, tracer);
        glow = MakeTrailLine(go, "trail_glow", dir, len + 4f, glowHead, glowTail,
            incendiary ? new Color(1.0f, 0.55f, 0.12f, 0.55f) : new Color(1.0f, 0.92f, 0.45f, 0.45f));

        AbramsBurnZone.AttachBlob(go.transform, Vector3.zero, incendiary ? 0.55f : 0.32f, tracer);
        if (incendiary)
            AbramsBurnZone.AttachBlob(go.transform, Vector3.back * 0.35f, 0.85f, new Color(1f, 0.28f, 0.04f, 0.9f));

        // Also attach a light so nearby geometry lights up as it flies past.
        var glowgo = new GameObject(incendiary ? "incendiary_glow" : "apfsds_glow");
        glowgo.transform.SetParent(go.transform, false);
        var l = glowgo.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = incendiary ? new Color(1f, 0.45f, 0.08f) : new Color(1f, 0.92f, 0.55f);
        l.range = incendiary ? 9f : 6.5f;
        l.intensity = incendiary ? 8f : 5.5f;
    }

    /// <summary>Untextured two-point LineRenderer with explicit cap/corner vertices and a colour
    /// fading to transparent at the tail.</summary>
    private static LineRenderer MakeTrailLine(GameObject parent, string name, Vector3 dir, float length, float startW, float endW, Color col)
    {
        var goL = new GameObject(name);
        goL.transform.SetParent(parent.transform, false);
        var lr = goL.AddComponent<LineRenderer>();
        // World space: the two points are updated each frame from the round's position.
        lr.useWorldSpace = true;
        lr.positionCount = 2;
        lr.numCapVertices = 4;
        lr.numCornerVertices = 2;
        lr.alignment = LineAlignment.View;
        lr.startWidth = startW;
        lr.endWidth = endW;
        MaterialShaderFixer.ApplyLine(lr, col, new Color(col.r, col.g, col.b, 0f));
        // The points are seeded so the first frame, before any Update, already draws a trail.
        lr.SetPosition(0, parent.transform.position);
        lr.SetPosition(1, parent.transform.position - dir * length);
        return lr;
    }
}
