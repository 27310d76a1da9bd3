/*
 * Builds a small physical tablet that rides on the player's back and opens the owner's menu while
 * a hand holds it. Tick runs each frame: it rebuilds the tablet when it is missing or the rig
 * changes, rescales it, keeps it pinned while docked, and turns grip presses into grabs and grip
 * releases into docking or dropping. LateTick then moves a held tablet onto the palm after the
 * hands have moved. The tablet is in one of three states: docked on the back, held in a hand, or
 * dropped as a loose rigidbody. DestroyTablet clears all state so the next Tick starts over from a
 * docked tablet.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace BoneMenu
{
	public class TabletMenu
	{
		/// <summary>
		/// Set by every constructor, so IsHoldingHand only reports on the most recently constructed
		/// instance.
		/// </summary>
		private static TabletMenu _active;
		private readonly MenuSet _owner;
		private GameObject _root;
		private Rigidbody _body;
		private BoxCollider _collider;
		private Material _bodyMaterial;
		private Material _screenMaterial;
		private Material _accentMaterial;
		/// <summary>
		/// Rig the tablet was built for; Tick rebuilds whenever a different rig is passed in.
		/// </summary>
		private RigManager _tabletRig;
		private Hand _heldHand;
		/// <summary>
		/// Decides which grip value keeps the hold alive and which hand index goes to OpenTablet (0
		/// left, 1 right).
		/// </summary>
		private bool _heldLeft;
		/// <summary>
		/// True only while worn on the back; it is false both while held and while lying loose
		/// after a drop.
		/// </summary>
		private bool _docked;
		/// <summary>
		/// Last frame's grip states, so a grab fires only on a fresh squeeze and not on a grip
		/// already held before reaching.
		/// </summary>
		private bool _leftGripWasDown;
		private bool _rightGripWasDown;
		/// <summary>
		/// Sentinel meaning no theme colour has been applied yet; BuildTablet sets it and
		/// DestroyTablet restores it.
		/// </summary>
		private int _shownThemeVersion = int.MinValue;

		public TabletMenu(MenuSet owner)
		{
			_owner = owner;
			_active = this;
		}

		public static bool IsHoldingHand(Hand hand)
		{
			return _active != null && hand != null && _active._heldHand == hand;
		}

		public void OnSceneChanged()
		{
			DestroyTablet();
		}

		public void Tick(RigManager rig, float dt)
		{
			// Any disabled setting or missing rig part tears the tablet down rather than leaving
			// it hanging in the scene.
			if (!Prefs.MenuEnabled
				|| !Prefs.TabletEnabled
				|| rig == null
				|| rig.physicsRig == null
				|| rig.physicsRig.m_head == null)
			{
				DestroyTablet();
				return;
			}

			PhysicsRig phys = rig.physicsRig;
			if (_root == null || _tabletRig != rig)
			{
				DestroyTablet();
				BuildTablet(rig);
				if (_root == null)
				{
					return;
				}
			}

			// The 0.01 floor keeps a zero or negative body scale from collapsing or mirroring the
			// tablet.
			float scale = Mathf.Max(0.01f, BodyScale.Factor);
			_root.transform.localScale = Vector3.one * scale;
			if (_docked)
			{
				DockToBack(phys);
			}

			// A loose tablet that falls below y = -20, for example through the floor, returns to
			// the back.
			if (!_docked && _heldHand == null && _root.transform.position.y < -20f)
			{
				Dock(phys);
			}

			UpdateTheme();

			Hand left = phys.leftHand;
			Hand right = phys.rightHand;
			bool leftDown = AbilityHands.Grip(true) >= Settings.TabletGripThreshold;
			bool rightDown = AbilityHands.Grip(false) >= Settings.TabletGripThreshold;

			if (_heldHand != null)
			{
				bool stillDown = _heldLeft ? leftDown : rightDown;
				// The hold ends when the grip is let go or when that hand has attached to some
				// other object.
				if (!stillDown || !CanStillHold(_heldHand))
				{
					Release(phys, _heldHand);
				}
				else
				{
					ApplyHeldPose(_heldHand, phys);
				}
			}
			else
			{
				// The left hand is checked first, so if both grips are pressed in the same frame
				// the left one takes the tablet.
				if (leftDown && !_leftGripWasDown && CanGrab(phys, left))
				{
					Detach(left, true);
				}
				else if (rightDown && !_rightGripWasDown && CanGrab(phys, right))
				{
					Detach(right, false);
				}
			}

			_leftGripWasDown = leftDown;
			_rightGripWasDown = rightDown;

			// Keeps the tablet menu from staying open while no hand holds the tablet, whatever
			// opened it.
			if (_heldHand == null && _owner != null && _owner.TabletOpen)
			{
				CloseMenu();
			}
		}

		/// <summary>
		/// Only repositions a held tablet; docked and dropped tablets are left alone here.
		/// </summary>
		public void LateTick(RigManager rig)
		{
			if (_heldHand == null || _root == null || rig == null || rig.physicsRig == null)
			{
				return;
			}

			// Late after head + hands, so the panel tracks the hand this frame.
			ApplyHeldPose(_heldHand, rig.physicsRig);
		}

		/// <summary>
		/// Forces the tablet back onto the back; the hand is cleared first, so Dock sees no holder.
		/// </summary>
		public void Stow()
		{
			_heldHand = null;
			_heldLeft = false;
			CloseMenu();
			if (_tabletRig != null && _tabletRig.physicsRig != null)
			{
				Dock(_tabletRig.physicsRig);
			}
		}

		private void BuildTablet(RigManager rig)
		{
			if (rig == null || rig.transform == null)
			{
				return;
			}

			_tabletRig = rig;
			_root = new GameObject("AlphaClip_Tablet");
			// Box sizes and offsets below are in unscaled units; body scale is applied through the
			// root's local scale.
			_root.transform.localScale = Vector3.one * Mathf.Max(0.01f, BodyScale.Factor);

			_bodyMaterial = MenuShaders.Make(MenuShaders.Solid, new Color(0.045f, 0.050f, 0.065f, 1f));
			_screenMaterial = MenuShaders.Make(MenuShaders.Solid, new Color(0.015f, 0.025f, 0.040f, 1f));
			_accentMaterial = MenuShaders.Make(MenuShaders.Solid, Theme.Accent);
			_shownThemeVersion = Theme.Version;

			Transform parent = _root.transform;
			float w = Settings.TabletWidth, h = Settings.TabletHeight, d = Settings.TabletDepth;

			AddTabletBox(parent, "Body", Vector3.zero, new Vector3(w, h, d), _bodyMaterial);
			// Screen and trim sit just past the body's -z face, which faces the head when held and
			// faces the player's back when docked.
			AddTabletBox(
				parent,
				"Screen",
				new Vector3(0f, 0f, -d * 0.5f - 0.003f),
				new Vector3(w * 0.9f, h * 0.8f, 0.003f),
				_screenMaterial);
			AddTabletBox(
				parent,
				"TrimTop",
				new Vector3(0f, h * 0.5f - 0.012f, -d * 0.5f - 0.002f),
				new Vector3(w * 0.9f, 0.005f, 0.002f),
				_accentMaterial);
			AddTabletBox(
				parent,
				"TrimBottom",
				new Vector3(0f, -h * 0.5f + 0.012f, -d * 0.5f - 0.002f),
				new Vector3(w * 0.9f, 0.005f, 0.002f),
				_accentMaterial);

			// Handle on top for grip. Outside the body collider.
			AddTabletBox(
				parent,
				"HandleBar",
				new Vector3(0f, h * 0.5f + 0.026f, 0f),
				new Vector3(w * 0.22f, 0.028f, d * 0.9f),
				_accentMaterial);
			AddTabletBox(
				parent,
				"HandleL",
				new Vector3(-w * 0.1f, h * 0.5f + 0.012f, 0f),
				new Vector3(0.016f, 0.040f, d * 0.9f),
				_accentMaterial);
			AddTabletBox(
				parent,
				"HandleR",
				new Vector3(w * 0.1f, h * 0.5f + 0.012f, 0f),
				new Vector3(0.016f, 0.040f, d * 0.9f),
				_accentMaterial);

			// The body starts kinematic with gravity off; only Drop hands it to physics.
			_body = _root.AddComponent<Rigidbody>();
			_body.mass = 1.2f;
			_body.drag = 0.8f;
			_body.angularDrag = 1.2f;
			_body.interpolation = RigidbodyInterpolation.Interpolate;
			_body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
			_body.isKinematic = true;
			_body.useGravity = false;

			_collider = _root.AddComponent<BoxCollider>();
			_collider.center = Vector3.zero;
			_collider.size = new Vector3(w, h, d);
			// Off while docked so it never clips the player.
			_collider.enabled = false;

			_docked = true;
			DockToBack(rig.physicsRig);
			Melon<Main>.Logger.Msg(
				"Tablet ready: reach behind and squeeze grip on the top handle. The menu opens while you hold it.");
		}

		/// <summary>
		/// The primitive's own collider is disabled and then destroyed, so the root's single
		/// BoxCollider is the only collision shape.
		/// </summary>
		private static GameObject AddTabletBox(
			Transform parent,
			string name,
			Vector3 localPosition,
			Vector3 localScale,
			Material material)
		{
			GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
			box.name = "AlphaClip_Tablet_" + name;
			box.transform.SetParent(parent, false);
			box.transform.localPosition = localPosition;
			box.transform.localScale = localScale;

			var collider = box.GetComponent<Collider>();
			if (collider != null)
			{
				collider.enabled = false;
				UnityEngine.Object.Destroy(collider);
			}

			var renderer = box.GetComponent<Renderer>();
			if (renderer != null && material != null)
			{
				renderer.sharedMaterial = material;
			}

			return box;
		}

		/// <summary>
		/// Only the accent material follows the theme; the body and screen colours stay fixed.
		/// </summary>
		private void UpdateTheme()
		{
			if (_accentMaterial == null || _shownThemeVersion == Theme.Version)
			{
				return;
			}

			_shownThemeVersion = Theme.Version;
			MenuShaders.SetColor(_accentMaterial, Theme.Accent);
		}

		/// <summary>
		/// Fixed local offset near the handle, scaled by the root transform; it does not follow
		/// TabletHeight.
		/// </summary>
		private Vector3 GrabPoint()
		{
			if (_root == null)
			{
				return Vector3.zero;
			}

			// Top handle, local space.
			return _root.transform.TransformPoint(new Vector3(0f, 0.21f, 0f));
		}

		private bool CanGrab(PhysicsRig phys, Hand hand)
		{
			if (hand == null || _root == null)
			{
				return false;
			}

			// Holding something, or holding the backpack.
			if (HandObject(hand) != null)
			{
				return false;
			}

			if (BackpackHeldBy(hand) != null)
			{
				return false;
			}

			if (!TryHandPosition(hand, out Vector3 hp))
			{
				return false;
			}

			// A docked tablet can only be taken by a hand reaching behind the chest; a loose one
			// can be grabbed from any side.
			if (_docked && !IsBehindChest(phys, hp, TorsoForward(phys)))
			{
				return false;
			}

			Vector3 grip = GrabPoint();
			// Reach grows with body scale, as the tablet does.
			float reach = Settings.TabletGrabRange * BodyScale.Factor;
			if (Vector3.Distance(hp, grip) > reach)
			{
				return false;
			}

			// Give the worn backpack priority if it is closer.
			BackpackHolsterAbility worn = WornBackpack();
			if (worn != null)
			{
				Vector3 wp = worn.WornHandleWorld;
				// Strictly closer wins, so when the distances are equal the tablet is taken rather
				// than the backpack.
				if (Vector3.Distance(hp, wp) < Vector3.Distance(hp, grip))
				{
					return false;
				}
			}

			return true;
		}

		private static BackpackHolsterAbility WornBackpack()
		{
			for (int i = 0; i < Abilities.All.Count; i++)
			{
				// Returns the first enabled backpack that is worn; later matches are ignored.
				if (Abilities.All[i] is BackpackHolsterAbility back && back.Enabled && back.IsWorn)
				{
					return back;
				}
			}

			return null;
		}

		private static BackpackHolsterAbility BackpackHeldBy(Hand hand)
		{
			for (int i = 0; i < Abilities.All.Count; i++)
			{
				if (Abilities.All[i] is BackpackHolsterAbility back
					&& back.Enabled
					&& back.IsHeldBy(hand))
				{
					return back;
				}
			}

			return null;
		}

		/// <summary>
		/// Takes the tablet into the hand and keeps it kinematic with its collider off, so it
		/// cannot push the player while held.
		/// </summary>
		private void Detach(Hand hand, bool left)
		{
			if (_root == null || hand == null)
			{
				return;
			}

			_docked = false;
			_heldHand = hand;
			_heldLeft = left;

			if (_body != null)
			{
				_body.isKinematic = true;
				_body.useGravity = false;
				_body.velocity = Vector3.zero;
				_body.angularVelocity = Vector3.zero;
			}

			if (_collider != null)
			{
				_collider.enabled = false;
			}

			ApplyHeldPose(hand, _tabletRig != null ? _tabletRig.physicsRig : null);
			ShowMenu();
			Melon<Main>.Logger.Msg(
				"Tablet: pulled out with the " + (left ? "left" : "right") + " hand.");
		}

		/// <summary>
		/// Example at scale 1: palm (0,1.2,0.5), head (0,1.6,0) gives toFace (0,0,1), so the root
		/// goes to (0,0.975,0.52). The -z screen then faces the head, with the handle up in the
		/// palm.
		/// </summary>
		private void ApplyHeldPose(Hand hand, PhysicsRig phys)
		{
			if (_root == null || hand == null || phys == null || phys.m_head == null)
			{
				return;
			}

			Transform palm = null;
			try
			{
				palm = hand.palmPositionTransform;
			}
			catch
			{
				// Fall through to hand root.
			}

			if (palm == null)
			{
				try
				{
					palm = hand.transform;
				}
				catch
				{
					return;
				}
			}

			if (palm == null)
			{
				return;
			}

			// Face the player, top handle in the palm.
			Vector3 toFace = palm.position - phys.m_head.position;
			toFace.y = 0f;
			// When the palm is almost straight above or below the head, the flat direction is near
			// zero, so torso forward is used.
			if (toFace.sqrMagnitude < 0.0001f)
			{
				toFace = TorsoForward(phys);
			}
			toFace.Normalize();

			float scale = Mathf.Max(0.01f, BodyScale.Factor);
			Quaternion rot = Quaternion.LookRotation(toFace, Vector3.up);
			Vector3 rootPosition = palm.position
				- Vector3.up * (0.225f * scale)
				+ toFace * (0.02f * scale);
			_root.transform.position = rootPosition;
			_root.transform.rotation = rot;
		}

		private void Release(PhysicsRig phys, Hand hand)
		{
			if (_root == null)
			{
				_heldHand = null;
				CloseMenu();
				return;
			}

			_heldHand = null;
			CloseMenu();

			// Only the dock position is needed to measure how far the tablet is from its spot on
			// the back.
			DockPose(phys, out Vector3 dockPos, out _);
			float scale = Mathf.Max(0.01f, BodyScale.Factor);
			float dockDistance = Vector3.Distance(_root.transform.position, dockPos);
			bool nearBody = dockDistance <= Settings.TabletReattachRange * scale;
			bool handOnBack = false;

			if (hand != null && TryHandPosition(hand, out Vector3 hp))
			{
				handOnBack = IsBehindChest(phys, hp, TorsoForward(phys));
			}

			// Example at scale 1: a hand behind the chest letting go 0.5 from the dock spot
			// re-docks (0.5 ≤ 0.736), even if the reattach range is smaller.
			if (nearBody || (handOnBack && dockDistance <= 0.736f * scale))
			{
				Dock(phys);
				Melon<Main>.Logger.Msg("Tablet: put away on your back.");
				return;
			}

			Drop(hand);
			Melon<Main>.Logger.Msg("Tablet: dropped.");
		}

		private void Dock(PhysicsRig phys)
		{
			_docked = true;
			_heldHand = null;
			_heldLeft = false;
			CloseMenu();

			if (_body != null)
			{
				_body.isKinematic = true;
				_body.useGravity = false;
				_body.velocity = Vector3.zero;
				_body.angularVelocity = Vector3.zero;
			}

			if (_collider != null)
			{
				_collider.enabled = false;
			}

			DockToBack(phys);
		}

		/// <summary>
		/// The tablet takes on the hand's velocity, so letting go while swinging throws it.
		/// </summary>
		private void Drop(Hand hand)
		{
			_docked = false;

			if (_body != null)
			{
				_body.isKinematic = false;
				_body.useGravity = true;

				Vector3 vel = Vector3.zero;
				Vector3 avel = Vector3.zero;
				try
				{
					if (hand != null && hand.rb != null)
					{
						vel = hand.rb.velocity;
						avel = hand.rb.angularVelocity;
					}
				}
				catch
				{
					// Hand already released.
				}

				_body.velocity = vel;
				_body.angularVelocity = avel;
				_body.WakeUp();
			}

			if (_collider != null)
			{
				_collider.enabled = true;
			}
		}

		private void DockToBack(PhysicsRig phys)
		{
			if (_root == null || phys == null || phys.m_head == null)
			{
				return;
			}

			DockPose(phys, out Vector3 p, out Quaternion r);
			_root.transform.position = p;
			_root.transform.rotation = r;
		}

		/// <summary>
		/// Mirrors the dock placement: the head position moved down by TabletBelowHead and back by
		/// TabletBehindHead, both scaled.
		/// </summary>
		private static void DockPose(PhysicsRig phys, out Vector3 position, out Quaternion rotation)
		{
			Vector3 fwd = TorsoForward(phys);
			float scale = Mathf.Max(0.01f, BodyScale.Factor);

			// Flat against the mid/upper back, below the head, screen facing the back.
			position = phys.m_head.position
				- Vector3.up * (Settings.TabletBelowHead * scale)
				- fwd * (Settings.TabletBehindHead * scale);
			// Looking along -forward points +z backward, so the -z screen face lies against the
			// player's back.
			rotation = Quaternion.LookRotation(-fwd, Vector3.up);
		}

		private void ShowMenu()
		{
			if (_owner == null || _root == null || _tabletRig == null)
			{
				return;
			}

			int handIndex = _heldLeft ? 0 : 1;
			if (_owner.OpenTablet(_tabletRig, _root.transform, handIndex))
			{
				Melon<Main>.Logger.Msg("Tablet: menu on screen.");
			}
		}

		private void CloseMenu()
		{
			if (_owner != null)
			{
				_owner.CloseTablet();
			}
		}

		private static bool CanStillHold(Hand hand)
		{
			// Grabbing any other object with this hand counts as letting go of the tablet.
			return hand != null && HandObject(hand) == null;
		}

		private static GameObject HandObject(Hand hand)
		{
			try
			{
				return hand != null ? hand.m_CurrentAttachedGO : null;
			}
			catch
			{
				return null;
			}
		}

		private static bool TryHandPosition(Hand hand, out Vector3 position)
		{
			position = Vector3.zero;
			if (hand == null)
			{
				return false;
			}

			// Any exception from the position lookup is treated as no usable hand position.
			try
			{
				position = ChestTrigger.HandPosition(hand);
				return true;
			}
			catch
			{
				return false;
			}
		}

		private static Vector3 TorsoForward(PhysicsRig phys)
		{
			// A near-zero torso direction falls back to world forward, so LookRotation and the dot
			// products always get a unit vector.
			Vector3 f = FloatingMenu.TorsoForward(phys);
			if (f.sqrMagnitude < 0.001f)
			{
				f = Vector3.forward;
			}
			f.Normalize();
			return f;
		}

		// Hand counts as behind the chest once it is past the upper body along the torso's forward.
		private static bool IsBehindChest(PhysicsRig phys, Vector3 handPoint, Vector3 forward)
		{
			Vector3 chestPoint = ChestTrigger.UpperBodyPoint(phys);
			// Example: forward (0,0,1), chest at z = 0, hand at z = -0.2 gives depth 0.2, which is
			// then compared with TabletReachBehind times body scale.
			float depth = -Vector3.Dot(handPoint - chestPoint, forward);
			return depth >= Settings.TabletReachBehind * BodyScale.Factor;
		}

		/// <summary>
		/// Also clears the grip history and held hand, so a rebuilt tablet cannot be grabbed by a
		/// squeeze that started before it existed.
		/// </summary>
		private void DestroyTablet()
		{
			CloseMenu();

			if (_root != null)
			{
				// Destroying the root also removes its child boxes, rigidbody and collider; the
				// materials are destroyed separately below.
				UnityEngine.Object.Destroy(_root);
			}

			if (_bodyMaterial != null)
			{
				UnityEngine.Object.Destroy(_bodyMaterial);
			}

			if (_screenMaterial != null)
			{
				UnityEngine.Object.Destroy(_screenMaterial);
			}

			if (_accentMaterial != null)
			{
				UnityEngine.Object.Destroy(_accentMaterial);
			}

			_root = null;
			_body = null;
			_collider = null;
			_bodyMaterial = null;
			_screenMaterial = null;
			_accentMaterial = null;
			_shownThemeVersion = int.MinValue;
			_tabletRig = null;
			_heldHand = null;
			_heldLeft = false;
			_docked = false;
			_leftGripWasDown = false;
			_rightGripWasDown = false;
		}
	}
}
