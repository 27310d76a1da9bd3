// Stands in for the game (the level it loads: floor, player rig, warehouse, NPC) so BoneMenu builds and runs outside the game.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppSLZ.Marrow.StandIn
{
    /// <summary>
    /// Builds a test level in code. LoadLevel loads the named scene, clears the bone map, and fills
    /// AssetWarehouse.Instance with three pallets of crates only if none exists yet; it then adds a
    /// floor, a wall, a rig at the origin and an NPC at z = 5 turned to face it. SpawnRig records
    /// the rig's humanoid bones in _bones before it calls PutOnAvatar, which binds them to the
    /// avatar's Animator. PutOnAvatar also scales pelvis, chest and head heights by crate height /
    /// 1.76, so 2.4 m gives about 1.36 and puts the head near 2.32. BeginFrame latches controller
    /// button edges and moves held and slotted items to their hands and slots.
    /// </summary>
    public static class GameHost
    {
        public const string DefaultAvatar = "SLZ.BONELAB.Content.Avatar.Strong";
        public const string ConfettiBlaster = "SLZ.BONELAB.Core.Spawnable.ConfettiBlaster";
        public const string Sword = "SLZ.BONELAB.Content.Spawnable.Longsword";
        public const string Pistol = "SLZ.BONELAB.Content.Spawnable.PistolM1911";

        public static RigManager Rig { get; private set; }
        public static AIBrain Npc { get; private set; }
        public static AssetWarehouse Warehouse => AssetWarehouse.Instance;
        public static BaseController LeftController => Rig.ControllerRig.leftController;
        public static BaseController RightController => Rig.ControllerRig.rightController;
        public static Hand LeftHand => Rig.physicsRig.leftHand;
        public static Hand RightHand => Rig.physicsRig.rightHand;

        public static void LoadLevel(string name = "StandIn Level")
        {
            SceneManager.LoadScene(name);
            _bones.Clear();
            if (AssetWarehouse.Instance == null) BuildWarehouse();
            Box("Floor", null, new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            Box("Wall", null, new Vector3(0f, 5f, 15f), new Vector3(30f, 10f, 1f));
            Rig = SpawnRig(Vector3.zero, 0f);
            Npc = SpawnNpc(new Vector3(0f, 0f, 5f), 180f);
        }

        public static void BeginFrame()
        {
            foreach (BaseController c in Object.FindObjectsOfType<BaseController>()) c.Latch();
            foreach (Hand h in Object.FindObjectsOfType<Hand>()) h.Follow();
            foreach (InventorySlotReceiver s in Object.FindObjectsOfType<InventorySlotReceiver>()) s.Follow();
        }

        public static void MoveHand(bool left, Vector3 palmPosition)
        {
            Hand hand = left ? LeftHand : RightHand;
            hand.transform.position += palmPosition - hand.palmPositionTransform.position;
        }

        private static void BuildWarehouse()
        {
            var wh = new AssetWarehouse();
            wh.AddPallet(Pallet("BONELAB Core",
                Avatar("SLZ.BONELAB.Core.Avatar.PolyBlank", "Poly Blank", 1.76f, 1f, false),
                Spawnable(ConfettiBlaster, "Confetti Blaster", new Vector3(0.08f, 0.2f, 0.35f), true, true, false)));
            wh.AddPallet(Pallet("BONELAB Content",
                Avatar(DefaultAvatar, "Strong", 1.76f, 1.5f, false),
                Avatar("SLZ.BONELAB.Content.Avatar.Short", "Short", 1.2f, 0.8f, false),
                Avatar("SLZ.BONELAB.Content.Avatar.Tall", "Tall", 2.4f, 1.2f, false),
                Avatar("SLZ.BONELAB.Content.Avatar.Anomaly", "Anomaly", 1.9f, 2f, true),
                Spawnable(Pistol, "M1911", new Vector3(0.04f, 0.14f, 0.2f), true, true, false),
                Spawnable(Sword, "Longsword", new Vector3(0.06f, 0.06f, 1.1f), false, true, false),
                Spawnable("SLZ.BONELAB.Content.Spawnable.Watermelon", "Watermelon", new Vector3(0.25f, 0.25f, 0.35f), false, false, false),
                Spawnable("SLZ.BONELAB.Content.Spawnable.PropBarrel", "Barrel", new Vector3(0.6f, 0.9f, 0.6f), false, false, false),
                Spawnable("SLZ.BONELAB.Content.Spawnable.NullBody", "Null Body", new Vector3(0.5f, 1.8f, 0.4f), false, false, true)));
            wh.AddPallet(Pallet("Prop Pack",
                Avatar("Modder.PropPack.Avatar.Robot", "", 1.76f, 1f, false),
                Spawnable("Modder.PropPack.Spawnable.Crowbar", "", new Vector3(0.04f, 0.04f, 0.6f), false, true, false),
                Spawnable("Modder.PropPack.Spawnable.TrafficCone", "Traffic Cone", new Vector3(0.3f, 0.5f, 0.3f), false, false, false)));
            AssetWarehouse.Instance = wh;
        }

        private static Pallet Pallet(string title, params Crate[] crates)
        {
            var p = new Pallet { Title = title };
            p.Crates.AddRange(crates);
            return p;
        }

        private static AvatarCrate Avatar(string barcode, string title, float height, float strength, bool redacted)
        {
            return new AvatarCrate { Barcode = new Barcode(barcode), Title = title, height = height, strength = strength, Redacted = redacted };
        }

        private static SpawnableCrate Spawnable(string barcode, string title, Vector3 size, bool gun, bool holsterable, bool redacted)
        {
            return new SpawnableCrate
            {
                Barcode = new Barcode(barcode), Title = title, size = size, gun = gun, holsterable = holsterable, Redacted = redacted,
                PreviewMesh = new MarrowMesh { Asset = BoxMesh(size) }
            };
        }

        private static Mesh BoxMesh(Vector3 size)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3(((i & 1) - 0.5f) * size.x, (((i >> 1) & 1) - 0.5f) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
            var mesh = new Mesh { name = "Preview", vertices = v };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static GameObject Box(string name, Transform parent, Vector3 localPos, Vector3 size)
        {
            var go = Part(name, parent, localPos);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        private static GameObject Part(string name, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        private static Rigidbody Body(string name, Transform parent, Vector3 localPos, Vector3 size, List<Rigidbody> rbs)
        {
            var rb = Box(name, parent, localPos, size).AddComponent<Rigidbody>();
            rbs.Add(rb);
            return rb;
        }

        public static RigManager SpawnRig(Vector3 position, float yaw)
        {
            var rig = new GameObject("[RigManager (Blank)]").AddComponent<RigManager>();
            Transform root = rig.transform;
            root.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            var rbs = new List<Rigidbody>();
            var phys = Part("PhysicsRig", root, Vector3.zero).AddComponent<PhysicsRig>();
            Transform pr = phys.transform;
            phys.m_pelvis = Body("Pelvis", pr, new Vector3(0f, 0.95f, 0f), new Vector3(0.32f, 0.2f, 0.2f), rbs).transform;
            phys.m_chest = Body("Chest", pr, new Vector3(0f, 1.4f, 0f), new Vector3(0.36f, 0.3f, 0.22f), rbs).transform;
            phys.m_head = Body("Head", pr, new Vector3(0f, 1.7f, 0f), new Vector3(0.2f, 0.24f, 0.22f), rbs).transform;
            Part("Head Camera", phys.m_head, Vector3.zero).AddComponent<Camera>().tag = "MainCamera";
            phys.m_shoulderLf = Part("ShoulderLf", phys.m_chest, new Vector3(-0.2f, 0.08f, 0f)).transform;
            phys.m_shoulderRt = Part("ShoulderRt", phys.m_chest, new Vector3(0.2f, 0.08f, 0f)).transform;

            var cr = Part("ControllerRig", root, Vector3.zero).AddComponent<ControllerRig>();
            cr.leftController = Part("LeftController", cr.transform, Vector3.zero).AddComponent<BaseController>();
            cr.rightController = Part("RightController", cr.transform, Vector3.zero).AddComponent<BaseController>();
            rig.ControllerRig = cr;
            rig.remapHeptaRig = Part("RemapRig", root, Vector3.zero).AddComponent<RemapRig>();

            var bones = new Dictionary<HumanBodyBones, Transform>();
            phys.leftHand = BuildHand(true, pr, cr.leftController, rbs, bones);
            phys.rightHand = BuildHand(false, pr, cr.rightController, rbs, bones);
            phys.m_handLf = phys.leftHand.transform;
            phys.m_handRt = phys.rightHand.transform;
            phys.selfRbs = new Il2CppReferenceArray<Rigidbody>(rbs.ToArray());
            rig.physicsRig = phys;

            bones[HumanBodyBones.Head] = Part("HeadBone", phys.m_head, Vector3.zero).transform;
            Transform upL = Part("LeftUpperLeg", phys.m_pelvis, new Vector3(-0.1f, -0.05f, 0f)).transform;
            Transform upR = Part("RightUpperLeg", phys.m_pelvis, new Vector3(0.1f, -0.05f, 0f)).transform;
            bones[HumanBodyBones.LeftUpperLeg] = upL;
            bones[HumanBodyBones.RightUpperLeg] = upR;
            bones[HumanBodyBones.LeftLowerLeg] = Part("LeftLowerLeg", upL, new Vector3(0f, -0.45f, 0f)).transform;
            bones[HumanBodyBones.RightLowerLeg] = Part("RightLowerLeg", upR, new Vector3(0f, -0.45f, 0f)).transform;
            _bones[rig] = bones;

            var inv = Part("Inventory", root, Vector3.zero).AddComponent<Inventory>();
            inv.bodySlots = new Il2CppReferenceArray<SlotContainer>(new[]
            {
                Slot("SideLf", phys.m_pelvis, new Vector3(-0.22f, 0f, 0f)),
                Slot("SideRt", phys.m_pelvis, new Vector3(0.22f, 0f, 0f)),
                Slot("BackLf", phys.m_chest, new Vector3(-0.15f, 0f, -0.16f)),
                Slot("BackRt", phys.m_chest, new Vector3(0.15f, 0f, -0.16f))
            });
            rig.inventory = inv;
            PutOnAvatar(rig, AssetWarehouse.Instance.TryGetCrate(new Barcode(DefaultAvatar), out AvatarCrate crate) ? crate : null);
            return rig;
        }

        private static readonly Dictionary<RigManager, Dictionary<HumanBodyBones, Transform>> _bones = new Dictionary<RigManager, Dictionary<HumanBodyBones, Transform>>();

        private static Hand BuildHand(bool left, Transform parent, BaseController controller, List<Rigidbody> rbs, Dictionary<HumanBodyBones, Transform> bones)
        {
            float s = left ? 1f : -1f;
            Rigidbody rb = Body(left ? "Hand (left)" : "Hand (right)", parent, new Vector3(-0.25f * s, 1.15f, 0.35f), new Vector3(0.08f, 0.03f, 0.1f), rbs);
            var hand = rb.gameObject.AddComponent<Hand>();
            hand.rb = rb;
            hand.Controller = controller;
            hand.palmPositionTransform = Part("PalmCenter", hand.transform, new Vector3(0f, -0.02f, 0.03f)).transform;
            string side = left ? "Left" : "Right";
            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            for (int i = 0; i < 5; i++)
            {
                Vector3 at = i == 0 ? new Vector3(0.05f * s, 0f, 0.06f) : new Vector3((0.05f - 0.02f * i) * s, 0f, 0.09f);
                Transform mid = Part(side + fingers[i] + "Intermediate", hand.transform, at).transform;
                bones[(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones), side + fingers[i] + "Intermediate")] = mid;
                bones[(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones), side + fingers[i] + "Distal")] =
                    Part(side + fingers[i] + "Distal", mid, new Vector3(0f, 0f, 0.03f)).transform;
            }
            return hand;
        }

        private static SlotContainer Slot(string name, Transform parent, Vector3 localPos)
        {
            var container = Part(name, parent, localPos).AddComponent<SlotContainer>();
            var receiver = Part("InventorySlotReceiver", container.transform, Vector3.zero).AddComponent<InventorySlotReceiver>();
            container.inventorySlotReceiver = receiver;
            container._inventorySlot = receiver;
            return container;
        }

        public static void PutOnAvatar(RigManager rig, AvatarCrate crate)
        {
            if (rig.avatar != null) Object.Destroy(rig.avatar.gameObject);
            float height = crate != null ? crate.height : 1.76f;
            float strength = crate != null ? crate.strength : 1f;
            var avatar = Part(crate != null && !string.IsNullOrEmpty(crate.Title) ? crate.Title : "Avatar", rig.transform, Vector3.zero).AddComponent<Il2CppSLZ.VRMK.Avatar>();
            avatar.height = height;
            avatar._strengthUpper = strength;
            avatar._strengthLower = strength;
            avatar._strengthGrip = strength;
            avatar.animator = avatar.gameObject.AddComponent<Animator>();
            if (_bones.TryGetValue(rig, out var bones))
            {
                foreach (var pair in bones) avatar.animator.SetBoneTransform(pair.Key, pair.Value);
            }
            rig.avatar = avatar;
            rig.AvatarCrate = crate != null ? new AvatarCrateReference(crate.Barcode) : null;
            PhysicsRig phys = rig.physicsRig;
            float k = height / 1.76f;
            phys.m_pelvis.localPosition = new Vector3(0f, 0.95f * k, 0f);
            phys.m_chest.localPosition = new Vector3(0f, 1.4f * k, 0f);
            phys.m_head.localPosition = new Vector3(0f, 1.7f * k, 0f);
        }

        public static AIBrain SpawnNpc(Vector3 position, float yaw)
        {
            var root = new GameObject("NPC Ford");
            root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            root.AddComponent<MarrowEntity>();
            var brain = root.AddComponent<AIBrain>();
            var puppet = Part("PuppetMaster", root.transform, Vector3.zero).AddComponent<PuppetMaster>();
            puppet.targetRoot = root.transform;
            var nav = Part("Behaviour", root.transform, Vector3.zero).AddComponent<BehaviourBaseNav>();
            nav.puppetMaster = puppet;
            nav.health = new SubBehaviourHealth { behaviour = nav };
            nav.eyeTran = Part("Eyes", root.transform, new Vector3(0f, 1.6f, 0.1f)).transform;
            puppet.behaviours = new Il2CppReferenceArray<BehaviourBase>(new BehaviourBase[] { nav });
            Box("Body", puppet.transform, new Vector3(0f, 0.9f, 0f), new Vector3(0.4f, 1.8f, 0.3f)).AddComponent<Rigidbody>();
            brain.puppetMaster = puppet;
            brain.behaviour = nav;
            return brain;
        }
    }
}
