// Stand-in for Unity's Rigidbody and ForceMode: a body whose forces accumulate until the physics step integrates them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public partial class Rigidbody : Component
    {
        float bodyMass = 1f;
        Vector3 inertia;
        bool inertiaSet;

        // What the next physics step applies: forces (N) and torques (N m), and instant velocity changes.
        [NonSerialized] Vector3 force;
        [NonSerialized] Vector3 torque;
        [NonSerialized] Vector3 deltaV;
        [NonSerialized] Vector3 deltaAngularImpulse;
        [NonSerialized] Vector3? movePosition;
        [NonSerialized] Quaternion? moveRotation;

        public float mass
        {
            get { return bodyMass; }
            set { bodyMass = Math.Max(value, 1e-7f); }
        }

        public Vector3 velocity { get; set; }

        /// <summary>Angular velocity in radians per second (world axes).</summary>
        public Vector3 angularVelocity { get; set; }

        public float drag { get; set; }

        public float angularDrag { get; set; } = 0.05f;

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        /// <summary>Centre of mass in the body's local space.</summary>
        public Vector3 centerOfMass { get; set; }

        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        /// <summary>Principal moments of inertia (local axes); from the colliders' bounds unless set.</summary>
        public Vector3 inertiaTensor
        {
            get { return inertiaSet ? inertia : ComputedInertia(); }
            set
            {
                inertia = value;
                inertiaSet = true;
            }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: force += f; break;
                case ForceMode.Acceleration: force += f * bodyMass; break;
                case ForceMode.Impulse: deltaV += f / bodyMass; break;
                case ForceMode.VelocityChange: deltaV += f; break;
            }
        }

        /// <summary>Torque; Acceleration and VelocityChange modes ignore the inertia, as Unity's do.</summary>
        public void AddTorque(Vector3 t, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: torque += t; break;
                case ForceMode.Impulse: deltaAngularImpulse += t; break;
                case ForceMode.Acceleration: angularVelocity += t * Time.fixedDeltaTime; break;
                case ForceMode.VelocityChange: angularVelocity += t; break;
            }
        }

        /// <summary>A force at a world point: the force on the centre of mass plus the torque of its lever arm.</summary>
        public void AddForceAtPosition(Vector3 f, Vector3 worldPoint, ForceMode mode)
        {
            AddForce(f, mode);
            // The lever arm's torque; the mass-free modes push as if the body's own mass were behind them.
            Vector3 t = Vector3.Cross(worldPoint - worldCenterOfMass, f);
            switch (mode)
            {
                case ForceMode.Force: torque += t; break;
                case ForceMode.Acceleration: torque += t * bodyMass; break;
                case ForceMode.Impulse: deltaAngularImpulse += t; break;
                case ForceMode.VelocityChange: deltaAngularImpulse += t * bodyMass; break;
            }
        }

        public void MovePosition(Vector3 p) { movePosition = p; }

        public void MoveRotation(Quaternion q) { moveRotation = q; }

        /// <summary>A box of the colliders' combined local size (a unit cube when there are none).</summary>
        Vector3 ComputedInertia()
        {
            Vector3 size = Vector3.one;
            Collider[] colliders = GetComponentsInChildren<Collider>();
            if (colliders.Length > 0)
            {
                Bounds b = colliders[0].bounds;
                for (int i = 1; i < colliders.Length; i++) b.Encapsulate(colliders[i].bounds);
                size = b.size;
            }
            float x2 = size.x * size.x, y2 = size.y * size.y, z2 = size.z * size.z;
            Vector3 moments = new Vector3(y2 + z2, x2 + z2, x2 + y2) * (bodyMass / 12f);
            return Vector3.Max(moments, Vector3.one * 1e-4f * bodyMass);
        }

        /// <summary>
        /// One physics step for every body on an active object. Each body's new world pose comes from its own pose
        /// before the step; poses are written parents first, so a body under another moving body is not dragged.
        /// </summary>
        internal static void Simulate(float dt)
        {
            // Parents first; OrderBy is stable, so bodies at one depth keep their creation order.
            List<Rigidbody> bodies = Engine.Live<Rigidbody>().FindAll(rb => rb.gameObject.activeInHierarchy)
                .OrderBy(rb => Depth(rb.transform)).ToList();
            List<Pose> poses = bodies.ConvertAll(rb => rb.Integrate(dt));
            for (int i = 0; i < bodies.Count; i++)
            {
                if (poses[i].moved) bodies[i].transform.SetPositionAndRotation(poses[i].position, poses[i].rotation);
            }
        }

        sealed class Pose
        {
            internal bool moved;
            internal Vector3 position;
            internal Quaternion rotation;
        }

        static int Depth(Transform t)
        {
            int d = 0;
            for (Transform p = t.parent; p != null; p = p.parent) d++;
            return d;
        }

        /// <summary>Applies the accumulated forces to the velocities and returns the pose they carry the body to.</summary>
        Pose Integrate(float dt)
        {
            Pose pose = new Pose { position = transform.position, rotation = transform.rotation };
            if (movePosition.HasValue)
            {
                pose.position = movePosition.Value;
                pose.moved = true;
            }
            if (moveRotation.HasValue)
            {
                pose.rotation = moveRotation.Value;
                pose.moved = true;
            }
            movePosition = null;
            moveRotation = null;
            if (isKinematic)
            {
                ClearForces();
                return pose;
            }

            velocity += force / bodyMass * dt + deltaV;
            Vector3 angularImpulse = torque * dt + deltaAngularImpulse;
            if (angularImpulse != Vector3.zero)
            {
                Quaternion q = pose.rotation;
                Vector3 local = Quaternion.Inverse(q) * angularImpulse;
                Vector3 i = inertiaTensor;
                angularVelocity += q * new Vector3(local.x / i.x, local.y / i.y, local.z / i.z);
            }
            ClearForces();
            if (drag > 0f) velocity *= Math.Max(0f, 1f - drag * dt);
            if (angularDrag > 0f) angularVelocity *= Math.Max(0f, 1f - angularDrag * dt);

            Vector3 w = angularVelocity;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 0f)
            {
                // Turn about the centre of mass.
                Vector3 com = pose.position + pose.rotation * Vector3.Scale(transform.lossyScale, centerOfMass);
                Quaternion turn = Quaternion.AngleAxis(angle, w);
                pose.position = com + turn * (pose.position - com);
                pose.rotation = turn * pose.rotation;
            }
            pose.position += velocity * dt;
            pose.moved = true;
            return pose;
        }

        void ClearForces()
        {
            force = Vector3.zero;
            torque = Vector3.zero;
            deltaV = Vector3.zero;
            deltaAngularImpulse = Vector3.zero;
        }
    }
}
