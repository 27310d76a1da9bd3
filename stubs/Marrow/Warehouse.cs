// Stands in for the game (Marrow warehouse, crates, pool spawning) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    /// <summary>
    /// Crates live in one dictionary keyed by barcode ID, so a later pallet with the same ID
    /// replaces the earlier crate. TryGetCrate gives false when the crate is missing or of another
    /// type. AssetSpawner.Spawn builds nothing unless Register was first called for that barcode.
    /// It then creates the object synchronously, with a box collider sized from the crate, a grip,
    /// a host, and a weapon slot or gun as the crate flags say, and calls the callback at once.
    /// </summary>
    public class Barcode
    {
        public string ID;

        public Barcode(string id) { ID = id; }

        public override string ToString() { return ID; }
    }

    public class Pallet
    {
        public string Title;
        public readonly List<Crate> Crates = new List<Crate>();
    }

    public class Crate : Il2CppObjectBase
    {
        public Barcode Barcode;
        public string Title;
        public bool Redacted;
        public Pallet Pallet;
    }

    public class AvatarCrate : Crate
    {
        public float height = 1.76f, strength = 1f;
    }

    public class SpawnableCrate : Crate
    {
        public MarrowMesh PreviewMesh;
        public Vector3 size = new Vector3(0.1f, 0.1f, 0.3f);
        public bool gun, holsterable;
    }

    public class MarrowAssetT<T>
    {
        public T Asset { get; set; }
    }

    public class MarrowMesh : MarrowAssetT<Mesh>
    {
    }

    public class AvatarCrateReference
    {
        public Barcode Barcode;

        public AvatarCrateReference(Barcode barcode) { Barcode = barcode; }
    }

    public class SpawnableCrateReference
    {
        public Barcode Barcode;

        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }

        public SpawnableCrate Crate
        {
            get
            {
                SpawnableCrate crate = null;
                AssetWarehouse.Instance?.TryGetCrate(Barcode, out crate);
                return crate;
            }
        }
    }

    public class AssetWarehouse
    {
        public static AssetWarehouse Instance;
        private readonly Dictionary<string, Crate> _crates = new Dictionary<string, Crate>();

        public void AddPallet(Pallet pallet)
        {
            foreach (Crate c in pallet.Crates)
            {
                c.Pallet = pallet;
                _crates[c.Barcode.ID] = c;
            }
        }

        public int CrateCount() { return _crates.Count; }
        public bool HasCrate(Barcode barcode) { return barcode != null && barcode.ID != null && _crates.ContainsKey(barcode.ID); }

        public Il2CppSystem.Collections.Generic.List<Crate> GetCrates()
        {
            var list = new Il2CppSystem.Collections.Generic.List<Crate>();
            foreach (Crate c in _crates.Values) list.Add(c);
            return list;
        }

        public bool TryGetCrate<T>(Barcode barcode, out T crate) where T : Crate
        {
            crate = HasCrate(barcode) ? _crates[barcode.ID] as T : null;
            return crate != null;
        }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public SpawnableCrateReference crateRef;
    }

    public enum AttackType
    {
        None,
        Piercing,
        Blunt,
        Bullet
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
    }

    public static class AssetSpawner
    {
        private static readonly HashSet<string> _pools = new HashSet<string>();

        public static void Register(Spawnable spawnable)
        {
            if (spawnable != null && spawnable.crateRef != null && spawnable.crateRef.Crate != null) _pools.Add(spawnable.crateRef.Barcode.ID);
        }

        public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation, Vector3? scale = null, Transform parent = null,
            bool ignorePolicy = false, int? groupID = null, Action<GameObject> spawnCallback = null)
        {
            SpawnableCrate crate = spawnable != null && spawnable.crateRef != null ? spawnable.crateRef.Crate : null;
            if (crate == null || !_pools.Contains(crate.Barcode.ID)) return;
            string id = crate.Barcode.ID;
            var go = new GameObject(string.IsNullOrEmpty(crate.Title) ? id.Substring(id.LastIndexOf('.') + 1) : crate.Title);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(position, rotation);
            if (scale.HasValue) go.transform.localScale = scale.Value;
            go.AddComponent<Poolee>().SpawnableCrate = crate;
            go.AddComponent<MarrowEntity>();
            go.AddComponent<Rigidbody>();
            var box = go.AddComponent<BoxCollider>();
            box.size = crate.size;
            var grip = go.AddComponent<Grip>();
            grip.gripColliders = new Il2CppReferenceArray<Collider>(new Collider[] { box });
            var host = go.AddComponent<InteractableHost>();
            if (crate.holsterable) go.AddComponent<WeaponSlot>().interactableHost = host;
            if (crate.gun) go.AddComponent<Gun>().host = host;
            spawnCallback?.Invoke(go);
        }

        public static void Despawn(Poolee poolee)
        {
            if (poolee == null) return;
            WeaponSlot ws = poolee.GetComponentInChildren<WeaponSlot>(true);
            if (ws != null && ws.slotReceiver != null) ws.slotReceiver.DropWeapon();
            UnityEngine.Object.Destroy(poolee.gameObject);
        }
    }
}
