/*
 * Moves a rocket in a straight line each frame and sphere-casts ahead for hits, skipping colliders
 * under one root transform. Launch sets the flight and pose. Arm, if called, makes detonation call
 * DetonateStinger with the attacker; otherwise it calls PlayStingerBlast. A hit or an expired
 * lifetime detonates once, then destroys the object.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace HmmwvMod
{
    internal class LavAdRocketVisual : MonoBehaviour
    {
        private Vector3 _dir;
        private float _speed;
        private float _life;
        private Transform _ignoreRoot;
        private LineRenderer _trail;
        private bool _armed;
        private bool _dead;
        private LavAdTurret _turret;
        private Player _attacker;

        /// <summary>
        /// Normalizing dir makes each step exactly speed times frame time.
        /// </summary>
        internal void Launch(Vector3 origin, Vector3 dir, float speed, float life,
            Transform ignoreRoot, LavAdTurret host)
        {
            _dir = dir.normalized;
            _speed = speed;
            _life = life;
            _ignoreRoot = ignoreRoot;
            _turret = host;
            _trail = GetComponentInChildren<LineRenderer>();
            transform.SetPositionAndRotation(origin, Quaternion.LookRotation(_dir, Vector3.up));
        }

        /// <summary>
        /// Arm may replace the host turret that Launch set.
        /// </summary>
        internal void Arm(LavAdTurret turret, Player attacker)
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
            Vector3 prev = transform.position;
            RaycastHit hit;
            // The cast reaches 0.08 past this frame's step so hits are caught before the rocket
            // moves through them. For example, speed 100 and dt 0.02 give a cast length of 2.08.
            // All layers are tested and triggers are ignored.
            if (Physics.SphereCast(prev, 0.16f, _dir, out hit, step + 0.08f,
                    ~0, QueryTriggerInteraction.Ignore))
            {
                // A hit on the ignored root does not stop the rocket, which keeps moving this
                // frame.
                if (hit.collider != null &&
                    (_ignoreRoot == null || hit.collider.transform.root != _ignoreRoot))
                {
                    Detonate(hit.point);
                    return;
                }
            }
            transform.SetPositionAndRotation(prev + _dir * step,
                Quaternion.LookRotation(_dir, Vector3.up));
            _life -= dt;
            // the line trail follows the rocket only when no MissileFlightFx is attached
            if (_trail != null && GetComponent<MissileFlightFx>() == null)
            {
                _trail.SetPosition(0, transform.position);
                _trail.SetPosition(1, transform.position - _dir * 2.4f);
            }
            // When the lifetime runs out, the rocket detonates in midair.
            if (_life <= 0f) Detonate(transform.position);
        }

        private void Detonate(Vector3 point)
        {
            // Guards against detonating twice before Destroy takes effect.
            if (_dead) return;
            _dead = true;
            transform.position = point;
            if (_turret != null)
            {
                if (_armed) _turret.DetonateStinger(point, _attacker);
                else _turret.PlayStingerBlast(point);
            }
            Destroy(gameObject);
        }
    }
}
