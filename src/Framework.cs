/*
 * Defines the ability base, which holds an on/off flag and lifecycle hooks, and a static registry
 * that fills its list once, toggles entries, and runs the enabled ones on each physics step, frame
 * and late frame. An exception from a toggle, FixedTick or Tick switches the ability off and logs
 * it, while a LateTick exception is only logged. Tick detects a new rig instance and runs OnEnable
 * again before ticking, so abilities rebuild lists of body parts that were destroyed with the old
 * rig. All dispatch returns early until RegisterAll has filled the list.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;

namespace BoneMenu
{
    /// <summary>
    /// In the code here, Sync is only written into the registration log.
    /// </summary>
    public enum SyncKind { LocalOnly, LabFusionSynced }

    /// <summary>
    /// One toggleable gesture / item / perk: a toggle with per-frame ticks and
    /// enable / disable hooks. Abilities run on the local player only.
    /// </summary>
    public abstract class Ability
    {
        /// <summary>
        /// Flipped by Toggle and cleared when a hook throws; every dispatcher skips abilities whose
        /// flag is false.
        /// </summary>
        public bool      Enabled;
        public abstract string   Name { get; }
        public abstract SyncKind Sync { get; }

        public virtual void OnEnable(RigManager rig)  { }
        public virtual void OnDisable(RigManager rig) { }
        public virtual void Tick(RigManager rig)      { }
        public virtual void FixedTick(RigManager rig) { }

        /// <summary>
        /// Runs after Tick each frame; unlike the other hooks, a failure here leaves the ability
        /// enabled.
        /// </summary>
        public virtual void LateTick(RigManager rig)  { }
    }

    public static class Abilities
    {
        /// <summary>
        /// Registration order is the order in which every dispatcher visits the abilities.
        /// </summary>
        public static readonly List<Ability> All = new List<Ability>();
        /// <summary>
        /// The rig seen by the previous Tick, compared by reference to detect a respawn.
        /// </summary>
        private static RigManager _lastRig;

        /// <summary>
        /// Each call appends new instances without clearing All, so calling it twice would dispatch
        /// every ability twice.
        /// </summary>
        public static void RegisterAll()
        {
            Register(new JetpackAbility());
            Register(new HandFlapFlightAbility());
            Register(new SpiderManAbility());
            Register(new ConfettiGunAbility());
            Register(new SuperJumpAbility());
            Register(new DashAbility());
            Register(new SuperDashAbility());
            Register(new BackfilpAbility());
            Register(new StickRagdollAbility());
            Register(new AirBrakeAbility());
            Register(new LowGravityAbility());
            Register(new SuperSpeedAbility());
            Register(new SuperStrengthAbility());
            Register(new VrHeadsetAbility());
            Register(new FullAutoGunsAbility());
            Register(new SwordfistAbility());
            Register(new WristHolstersAbility());
            Register(new BackpackHolsterAbility());
            Register(new ThighSpawnGunAbility());
            Register(new LaserEyesAbility());
        }

        private static void Register(Ability a)
        {
            All.Add(a);
            Melon<Main>.Logger.Msg("Ability added: " + a.Name + " (" + a.Sync + ")");
        }

        // ------------------------------------------------------------------ dispatch --

        public static void Toggle(Ability a, RigManager rig)
        {
            // The flag is flipped before the hook runs, so OnEnable and OnDisable see the new
            // state.
            if (a == null) return;
            try
            {
                a.Enabled = !a.Enabled;
                // With no rig, only the flag changes; OnEnable then runs only when Tick next sees
                // a rig that differs from _lastRig.
                if (rig != null)
                {
                    if (a.Enabled) a.OnEnable(rig);
                    else           a.OnDisable(rig);
                }
                Melon<Main>.Logger.Msg("Ability " + a.Name + (a.Enabled ? " ON" : " OFF"));
            }
            catch (System.Exception e)
            {
                a.Enabled = false;                          // fail shut, not stuck on
                Melon<Main>.Logger.Error("Ability " + a.Name + " failed: " + e);
            }
        }

        public static void FixedTick(RigManager rig)
        {
            // An empty registry or a missing rig skips every ability for this step.
            if (All.Count == 0 || rig == null) return;
            foreach (Ability a in All)
            {
                if (!a.Enabled) continue;
                try { a.FixedTick(rig); }
                catch (System.Exception e)
                {
                    a.Enabled = false;
                    Melon<Main>.Logger.Error("Ability " + a.Name + " failed and was switched off: " + e);
                }
            }
        }

        public static void Tick(RigManager rig)
        {
            if (All.Count == 0 || rig == null) return;
            // Re-cache per spawn: body parts are destroyed with the rig.
            bool fresh = rig != _lastRig;
            // Updated before the loop so that every enabled ability gets exactly one OnEnable for
            // the new rig, and later frames see fresh as false.
            _lastRig = rig;

            foreach (Ability a in All)
            {
                if (!a.Enabled) continue;
                try
                {
                    // This runs even for abilities that were already enabled, because their cached
                    // lists refer to parts of the old rig.
                    if (fresh) a.OnEnable(rig);
                    a.Tick(rig);
                }
                catch (System.Exception e)
                {
                    a.Enabled = false;
                    Melon<Main>.Logger.Error("Ability " + a.Name + " failed and was switched off: " + e);
                }
            }
        }

        public static void LateTick(RigManager rig)
        {
            if (All.Count == 0 || rig == null) return;
            foreach (Ability a in All)
            {
                if (!a.Enabled) continue;
                // A failure in the late pass is logged, but the ability stays on.
                try { a.LateTick(rig); }
                catch (System.Exception e) { Melon<Main>.Logger.Error("Ability " + a.Name + " late pose failed: " + e); }
            }
        }
    }
}
