// Stands in for the game (NPC brains, PuppetMaster, health, combat, headset) so BoneMenu builds and runs outside the game.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI
{
    /// <summary>
    /// Damage runs from AIBrain.DealDamage to SubBehaviourHealth.TakeDamage, which subtracts
    /// attack.damage and clamps at zero. At zero it calls PuppetMaster.Kill, which marks both the
    /// puppet and its parent brain dead. Enemy_Health keeps its own separate hit points.
    /// </summary>
    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public PuppetMaster puppetMaster;
        public BehaviourBaseNav behaviour;

        public void DealDamage(float damage)
        {
            if (behaviour != null && behaviour.health != null) behaviour.health.TakeDamage(1, new Attack { damage = damage });
        }
    }

    public class TriggerRefProxy : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin, direction, normal;
        public bool backFacing;
        public Collider collider;
        public TriggerRefProxy proxy;
        public int OrderInPool;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public bool isDead;
        public Transform targetRoot;
        public Il2CppReferenceArray<BehaviourBase> behaviours;

        public void Kill()
        {
            isDead = true;
            AIBrain brain = GetComponentInParent<AIBrain>();
            if (brain != null) brain.isDead = true;
        }
    }

    public class BehaviourBase : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
    }

    public class BehaviourBaseNav : BehaviourBase
    {
        public SubBehaviourHealth health;
        public Transform eyeTran;
    }

    public class BehaviourHead : BehaviourBase
    {
        public SubBehaviourHealth health;
    }

    public class SubBehaviourHealth
    {
        public float cur_hp = 100f;
        public BehaviourBase behaviour;

        public void TakeDamage(int m, Attack attack)
        {
            if (cur_hp <= 0f || attack == null) return;
            cur_hp -= attack.damage;
            if (cur_hp > 0f) return;
            cur_hp = 0f;
            if (behaviour != null && behaviour.puppetMaster != null) behaviour.puppetMaster.Kill();
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class Enemy_Health : MonoBehaviour
    {
        public bool alive = true, invulnerable;
        public float cur_hp = 100f;
        public Rigidbody rb_enemyBody;

        public void TAKEDAMAGE(float damage, bool crit)
        {
            if (!alive || invulnerable) return;
            cur_hp -= damage;
            if (cur_hp <= 0f)
            {
                cur_hp = 0f;
                alive = false;
            }
        }
    }
}

namespace Il2CppPuppetMasta
{
    public class Muscle
    {
    }
}

namespace Il2Cpp
{
    public static class OVRManager
    {
        public static bool isHmdPresent;
        public static float batteryLevel = -1f;
        public static int batteryStatus = -1;
    }
}
