// Stands in for the game (Marrow player rig, hands, grips, inventory) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>
    /// Rig parts are plain components that GameHost wires together. Controller Down and Up flags
    /// change only when Latch runs, which compares each button with its value at the previous
    /// Latch. Hand.AttachObject pulls a grip's host out of any slot, snaps the grip point to the
    /// palm and stores the offset that Follow reapplies each frame. AttachObject, DetachObject and
    /// InsertInSlot keep the shared InteractableHost.attachedHands list in step, and IsAttached
    /// prunes destroyed or detached hands from it. InsertInSlot takes a holsterable host from all
    /// hands, makes its body kinematic and pins it to the receiver until DropWeapon.
    /// </summary>
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public ControllerRig ControllerRig;
        public RemapRig remapHeptaRig;
        public Inventory inventory;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public AvatarCrateReference AvatarCrate;

        public void SwapAvatarCrate(Barcode barcode, bool useCache = false, Action<bool> callback = null)
        {
            AvatarCrate crate = null;
            bool ok = barcode != null && AssetWarehouse.Instance != null && AssetWarehouse.Instance.TryGetCrate(barcode, out crate);
            if (ok)
            {
                StandIn.GameHost.PutOnAvatar(this, crate);
            }
            callback?.Invoke(ok);
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head, m_chest, m_pelvis, m_shoulderLf, m_shoulderRt, m_handLf, m_handRt;
        public Hand leftHand, rightHand;
        public Il2CppReferenceArray<Rigidbody> selfRbs;
        public bool ragdolled;

        public Vector3 wholeBodyVelocity
        {
            get
            {
                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (Rigidbody rb in selfRbs)
                {
                    if (rb == null) continue;
                    sum += rb.velocity;
                    n++;
                }
                return n > 0 ? sum / n : Vector3.zero;
            }
        }

        public void RagdollRig() { ragdolled = true; }
        public void UnRagdollRig() { ragdolled = false; }
    }

    public class BaseController : MonoBehaviour
    {
        public bool aButton, bButton, thumbstickButton;
        public Vector2 thumbstickAxis;
        public float trigger, gripForce;
        private bool _a, _b, _s, _aDown, _aUp, _bDown, _bUp, _sDown, _sUp;

        public void Latch()
        {
            Edge(aButton, ref _a, out _aDown, out _aUp);
            Edge(bButton, ref _b, out _bDown, out _bUp);
            Edge(thumbstickButton, ref _s, out _sDown, out _sUp);
        }

        private static void Edge(bool now, ref bool last, out bool down, out bool up)
        {
            down = now && !last;
            up = !now && last;
            last = now;
        }

        public bool GetAButton() { return aButton; }
        public bool GetAButtonDown() { return _aDown; }
        public bool GetAButtonUp() { return _aUp; }
        public bool GetBButton() { return bButton; }
        public bool GetBButtonDown() { return _bDown; }
        public bool GetBButtonUp() { return _bUp; }
        public bool GetThumbStick() { return thumbstickButton; }
        public bool GetThumbStickDown() { return _sDown; }
        public bool GetThumbStickUp() { return _sUp; }
        public Vector2 GetThumbStickAxis() { return thumbstickAxis; }
        public float GetGripForce() { return gripForce; }
    }

    public class ControllerRig : MonoBehaviour
    {
        public BaseController leftController, rightController;
    }

    public class RemapRig : MonoBehaviour
    {
        public float maxVelocity = 2f;
    }

    public class Hand : MonoBehaviour
    {
        public Transform palmPositionTransform;
        public BaseController Controller;
        public Rigidbody rb;
        public GameObject m_CurrentAttachedGO;
        public HandReciever AttachedReceiver;
        public bool bodyJointsIgnored;
        internal Vector3 heldPos;
        internal Quaternion heldRot;

        public bool HasAttachedObject() { return m_CurrentAttachedGO != null; }
        public float GetIndexTriggerAxis() { return Controller != null ? Controller.trigger : 0f; }

        public void AttachObject(Grip grip)
        {
            DetachObject();
            InteractableHost host = grip.GetComponentInParent<InteractableHost>();
            Transform item = host != null ? host.transform : grip.transform;
            WeaponSlot ws = item.GetComponentInChildren<WeaponSlot>(true);
            if (ws != null && ws.slotReceiver != null) ws.slotReceiver.DropWeapon();
            Transform palm = palmPositionTransform != null ? palmPositionTransform : transform;
            item.rotation = palm.rotation;
            item.position += palm.position - grip.transform.position;
            heldPos = palm.InverseTransformPoint(item.position);
            heldRot = Quaternion.Inverse(palm.rotation) * item.rotation;
            m_CurrentAttachedGO = grip.gameObject;
            AttachedReceiver = grip;
            bodyJointsIgnored = true;
            if (host != null) host.attachedHands.Add(this);
        }

        internal void Follow()
        {
            if (m_CurrentAttachedGO == null) return;
            InteractableHost host = m_CurrentAttachedGO.GetComponentInParent<InteractableHost>();
            Transform item = host != null ? host.transform : m_CurrentAttachedGO.transform;
            Transform palm = palmPositionTransform != null ? palmPositionTransform : transform;
            item.SetPositionAndRotation(palm.TransformPoint(heldPos), palm.rotation * heldRot);
        }

        public void DetachObject()
        {
            InteractableHost host = AttachedReceiver != null ? AttachedReceiver.GetComponentInParent<InteractableHost>() : null;
            if (host != null) host.attachedHands.Remove(this);
            m_CurrentAttachedGO = null;
            AttachedReceiver = null;
        }

        public void DetachIgnoreBodyJoints() { bodyJointsIgnored = false; }
    }

    public class HandReciever : MonoBehaviour
    {
    }

    public class Grip : HandReciever
    {
        public Il2CppReferenceArray<Collider> gripColliders, additionalGripColliders;

        public void Snatch(Hand hand, bool isInstant = false)
        {
            if (hand != null) hand.AttachObject(this);
        }
    }

    public class InteractableHost : MonoBehaviour
    {
        public readonly List<Hand> attachedHands = new List<Hand>();

        public bool IsAttached
        {
            get
            {
                attachedHands.RemoveAll(h => h == null || h.AttachedReceiver == null);
                return attachedHands.Count > 0;
            }
        }

        public Hand GetHand(int index)
        {
            return IsAttached && index >= 0 && index < attachedHands.Count ? attachedHands[index] : null;
        }
    }

    public class Gun : MonoBehaviour
    {
        public enum FireMode
        {
            MANUAL,
            SEMIAUTOMATIC,
            AUTOMATIC
        }

        public FireMode fireMode = FireMode.SEMIAUTOMATIC;
        public InteractableHost host;
        public int shotsFired;

        public void Fire() { shotsFired++; }
    }

    public class Inventory : MonoBehaviour
    {
        public Il2CppReferenceArray<SlotContainer> bodySlots;
    }

    public class SlotContainer : MonoBehaviour
    {
        public InventorySlotReceiver inventorySlotReceiver, _inventorySlot;
    }

    public class WeaponSlot : MonoBehaviour
    {
        public InteractableHost interactableHost;
        public InventorySlotReceiver slotReceiver;
    }

    public class InventorySlotReceiver : MonoBehaviour
    {
        public WeaponSlot _slottedWeapon;

        public InteractableHost GetHost() { return _slottedWeapon != null ? _slottedWeapon.interactableHost : null; }

        public bool InsertInSlot(InteractableHost host)
        {
            WeaponSlot ws = host != null ? host.GetComponentInChildren<WeaponSlot>(true) : null;
            if (ws == null || GetHost() != null || ws.slotReceiver != null) return false;
            foreach (Hand h in host.attachedHands.ToArray())
            {
                if (h != null) h.DetachObject();
            }
            ws.interactableHost = host;
            ws.slotReceiver = this;
            _slottedWeapon = ws;
            Rigidbody rb = host.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            Follow();
            return true;
        }

        public void DropWeapon()
        {
            if (_slottedWeapon == null) return;
            _slottedWeapon.slotReceiver = null;
            Rigidbody rb = _slottedWeapon.GetComponentInParent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            _slottedWeapon = null;
        }

        internal void Follow()
        {
            InteractableHost host = GetHost();
            if (host != null) host.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart
        {
            HEAD,
            CHEST
        }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float height = 1.76f;
        public float _strengthUpper = 1f, _strengthLower = 1f, _strengthGrip = 1f;
        public Animator animator;
    }
}
