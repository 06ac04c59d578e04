using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// The M3A3's BGM-71 TOW in flight, the <see cref="TankTurret"/>'s counterpart of <see cref="LavAdRocketVisual"/>.
    /// Wire-guided, it rides the launcher's sight line (<see cref="TankTurret.TowGuideDir"/>): TOW-2A on the line,
    /// hitting what it meets; TOW-2B Tow2BLoft metres above it, bursting over what the line meets beneath it.
    /// Trail and flames are the stinger prefab's <see cref="MissileFlightFx"/>; impacts are resolved by the turret.
    /// </summary>
    internal class TankRocketVisual : MonoBehaviour
    {
        // How far ahead on the sight line the missile steers for, in seconds of its flight.
        private const float LeadSeconds = 0.5f;
        /// <summary>
        /// Sphere radius of the per-frame sweep.
        /// </summary>
        private const float HitRadius = 0.16f;

        private Vector3 _dir;
        private float _speed;
        private float _life;
        private float _age;
        private Transform _ignoreRoot;
        private TankTurret _turret;
        private Player _attacker;
        private Vector3 _sightLocal;
        private bool _topAttack;
        private bool _guided;
        private bool _armed;
        private bool _dead;

        internal bool IsDead => _dead;

        /// <param name="speed">metres a second (the turret's 46 = M3A3Config.MissileSpeed)</param>
        /// <param name="life">seconds of flight (range / speed)</param>
        /// <param name="topAttack">TOW-2B: flies over the target and bursts above it</param>
        /// <param name="guided">wire-guided by the owner's sight after TowGuideDelay (the M3A3's TOW); else it flies
        /// straight like the LAV-AD's Stinger</param>
        internal void Launch(Vector3 origin, Vector3 dir, float speed, float life, Transform ignoreRoot,
            TankTurret owner, bool topAttack, bool guided)
        {
            _dir = dir.normalized;
            _speed = speed;
            _life = life;
            _ignoreRoot = ignoreRoot;
            _turret = owner;
            _topAttack = topAttack;
            _guided = guided;
            // The sight line starts at the launcher, which moves with the vehicle.
            _sightLocal = owner.transform.InverseTransformPoint(origin);
            transform.SetPositionAndRotation(origin, Quaternion.LookRotation(_dir, Vector3.up));
        }

        /// <summary>Promote a visual TOW into a scored one (same scene object).</summary>
        internal void Arm(TankTurret turret, Player attacker)
        {
            _turret = turret;
            _attacker = attacker;
            _armed = true;
        }

        private void Update()
        {
            if (_dead) return;
            float dt = Time.deltaTime;
            float step = _speed * dt;
            Vector3 from = transform.position;
            _age += dt;
            RaycastHit hit;
            // Until TowGuideDelay has passed, the missile flies straight along the launch
            // direction.
            if (_guided && _turret != null && _age >= M3A3Config.TowGuideDelay)
            {
                Vector3 sight = _turret.TowGuideDir();
                Vector3 start = _turret.transform.TransformPoint(_sightLocal);
                // This is the current position projected onto the sight line.
                Vector3 abreast = start + sight * Vector3.Dot(from - start, sight);
                // With speed 46 and LeadSeconds 0.5, the missile steers for the point 23 m ahead
                // of abreast.
                Vector3 aim = abreast + sight * (_speed * LeadSeconds);
                if (_topAttack)
                {
                    aim += Vector3.up * M3A3Config.Tow2BLoft;
                    // The 2B's sensor looks down on the sight line: it bursts over what the line meets.
                    if (Meets(abreast, sight, step, out hit))
                    {
                        Detonate(hit.point);
                        return;
                    }
                }
                // The blend fraction 1 − e^(−rate·dt) is frame-rate independent. With rate 4 and
                // dt 0.02 it turns about 7.7% toward the aim.
                _dir = Vector3.Lerp(_dir, (aim - from).normalized, 1f - Mathf.Exp(-M3A3Config.TowSteerRate * dt)).normalized;
            }
            // The sweep runs before the move, so nothing within this frame's step is passed
            // through.
            if (Meets(from, _dir, step, out hit))
            {
                Detonate(hit.point);
                return;
            }
            transform.SetPositionAndRotation(from + _dir * step, Quaternion.LookRotation(_dir, Vector3.up));
            _life -= dt;
            // At the end of its life the missile bursts where it is.
            if (_life <= 0f) Detonate(transform.position);
        }

        /// <summary>The first thing along this frame's step that is not the own vehicle.</summary>
        private bool Meets(Vector3 from, Vector3 dir, float step, out RaycastHit hit)
        {
            // The cast reaches 0.08 m past the step and covers all layers while ignoring triggers.
            // A hit on the own vehicle's root counts as no hit.
            return Physics.SphereCast(from, HitRadius, dir, out hit, step + 0.08f, ~0, QueryTriggerInteraction.Ignore)
                   && hit.collider != null
                   && (_ignoreRoot == null || hit.collider.transform.root != _ignoreRoot);
        }

        private void Detonate(Vector3 point)
        {
            // Guards against a second detonation within the same frame.
            if (_dead) return;
            _dead = true;
            transform.position = point;
            Plugin.Log.LogInfo((_topAttack ? "TOW-2B" : "TOW-2A") + " ended at " + point + (_armed ? "" : " (visual)"));
            if (_turret != null)
            {
                // Only an armed missile applies scored damage. A visual one plays just the blast.
                if (_armed) _turret.DetonateMissile(point, _attacker, _topAttack);
                else _turret.PlayMissileBlast(point);
                _turret.NotifyTowEnded(this);
            }
            Destroy(gameObject);
        }
    }
}
