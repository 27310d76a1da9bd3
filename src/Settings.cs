namespace BoneMenu
{
    /// <summary>
    /// Constants are compiled into every place that reads them, so changing one takes a rebuild.
    /// TapWithAllFingers and ScaleMenuWithHeight are static readonly and are read at run time
    /// instead.
    /// </summary>
    public static class Settings
    {
        // Debug output used by the avatar overlay and restore logic.
        public const bool DebugLogging = true;
        public const bool SpawnGunInputLogging = true;

        // Standalone chest-ball button settings.
        public const bool ShowChestBall = true;
        public const float ChestBallSize = 0.09f;
        public const float ChestBelowHead = 0.28f;
        public const float ChestForwardOfHead = 0.08f;
        public const float DoubleTouchWindowSeconds = 1.00f;
        public const float ChestTouchRadius = 0.14f;
        /// <summary>
        /// The leave radius is 0.05 m wider than the touch radius (0.19 vs 0.14).
        /// </summary>
        public const float ChestLeaveRadius = 0.19f;

        // Standalone show/hide menu settings. This follows your head.
        public const float MenuDistanceInFront = 0.55f;
        public const float MenuHeightOffset = 0.02f;
        public const float FollowSpeed = 8f;

        // Wrist/arm menu settings.
        public const float WristMenuScale = 0.42f;
        public const float WristMenuLift = 0.16f;
        public const float WristMenuDistance = 0.18f;
        public const float MultiMenuScale = 0.70f;
        public const float MultiMenuDistance = 0.90f;
        public const float MultiMenuAngle = 45f;
        public const float MultiMenuDragLimit = 0.75f;

        public const bool KeepAvatarOnRestart = true;
        public const float AvatarRestoreDelay = 2.5f;

        public const float ReferenceHeight = 1.76f;

        /// <summary>
        /// From 0.4 to 6.0, steps of 0.1 give 56 small steps.
        /// </summary>
        public const float SizeMin = 0.4f;
        public const float SizeMax = 6.0f;
        public const float SizeStep = 0.1f;
        public const float SizeBigStep = 0.50f;
        // Jetpack: hold a controller button to rise/fly.
        // Valid options: RightA, RightB, RightTrigger, RightGrip, RightThumbstick,
        // LeftX, LeftY, LeftTrigger, LeftGrip, LeftThumbstick
        public const JetpackButton JetpackJumpButton = JetpackButton.RightA;

        // Upward acceleration while holding the assigned controller button.
        public const float JetpackAcceleration = 13.0f;

        // Limits runaway speed while flying.
        public const float JetpackMaxRiseSpeed = 2.5f;

        // Custom jump: tap the assigned button for a quick upward burst.
        public const JetpackButton SuperJumpButton = JetpackButton.RightA;
        public const float SuperJumpVelocity = 4.5f;

        // Dash: hold/tap the assigned button while moving to shoot forward.
        public const JetpackButton DashButton = JetpackButton.RightB;
        public const float DashVelocity = 7.5f;
        public const float DashMaxSpeed = 11.0f;
        public const float DashCooldown = 0.30f;

        // Backflip: hold the assigned Y button to launch backward, spin, then get up.
        public const JetpackButton BackfilpButton = JetpackButton.LeftY;
        public const float BackfilpBackSpeed = 9.0f;
        public const float BackfilpUpSpeed = 5.5f;
        public const float BackfilpSpinSpeed = 360.0f;
        public const float BackfilpRagdollDuration = 1.10f;
        public const float BackfilpCooldown = 1.50f;

        // Thumbstick-directed flip: launch, spin, then get up.
        public const float StickRagdollSpeed = 7.5f;
        public const float StickRagdollUpSpeed = 2.8f;
        public const float StickRagdollSpinSpeed = 480.0f;
        public const float StickRagdollDuration = 1.20f;
        public const float StickRagdollCooldown = 1.50f;
        public const float StickRagdollDeadZone = 0.30f;

        // Air brake: tap it while in the air to slow down.
        public const JetpackButton AirBrakeButton = JetpackButton.LeftX;
        // Below this horizontal speed the brake does nothing.
        public const float AirBrakeMinSpeed = 0.25f;

        public const float LowGravityReduction = 0.65f;

        // Spider-Man for LabFusion.
        // Hold the assigned controller trigger to fire a web rope at a surface
        // and get pulled toward the endpoint.
        public const float SpiderManRange = 35.0f;
        public const float SpiderManTriggerThreshold = 0.6f;
        public const float SpiderManPullSpeed = 22.0f;
        public const float SpiderManAcceleration = 45.0f;
        public const float SpiderManLaunchBoost = 7.0f;
        public const float SpiderManStopDistance = 0.9f;
        public const float SpiderManAimRadius = 0.12f;
        public const float SpiderManRopeSpeed = 110f;

        public const float LaserEyesRange = 35f;
        public const float LaserEyesAimAngle = 12f;
        public const float LaserEyesTriggerThreshold = 0.65f;
        public const float LaserEyesCooldown = 0.85f;
        public const float LaserEyesDamage = 10000f;
        public const float LaserEyesChestOffset = 0.22f;
        public const float LaserEyesBeamDuration = 0.28f;
        public const float LaserEyesEyeSpacing = 0.032f;
        public const float LaserEyesEyeForward = 0.075f;

        // Wrist holsters.
        public const float WristHolsterRange = 0.22f;
        public const float WristHolsterUpOffset = 0.045f;
        public const float WristHolsterBackOffset = 0.055f;
        public const float WristHolsterRingRadius = 0.045f;
        public const float WristHolsterRingWidth = 0.008f;

        /// <summary>
        /// Six holsters over two columns gives three rows. Centres span 0.16 m across and 2 × 0.13
        /// = 0.26 m down.
        /// </summary>
        public const int BackpackHolsterCount = 6;
        public const int BackpackHolsterColumns = 2;
        public const float BackpackHolsterRange = 0.30f;
        public const float BackpackHolsterReachBehind = 0.02f;
        public const float BackpackHolsterBelowHead = 0.44f;
        public const float BackpackHolsterBehindHead = 0.15f;
        public const float BackpackHolsterColumnSpacing = 0.16f;
        public const float BackpackHolsterRowSpacing = 0.13f;
        public const float BackpackHolsterRingRadius = 0.045f;
        public const float BackpackHolsterRingWidth = 0.006f;

        public const float BackpackGrabRange = 0.38f;
        public const float BackpackGripThreshold = 0.55f;
        /// <summary>
        /// The reattach range is 0.04 m wider than the 0.38 m grab range.
        /// </summary>
        public const float BackpackReattachRange = 0.42f;

        public const float BackpackWidth = 0.30f;
        public const float BackpackHeight = 0.40f;
        public const float BackpackDepth = 0.12f;

        // A second VR menu stored on your back.
        public const float TabletWidth = 0.44f;
        public const float TabletHeight = 0.38f;
        public const float TabletDepth = 0.028f;
        public const float TabletMenuScale = 0.42f; // BoneMenu page scale so its rows fit on the screen face
        public const float TabletScreenGap = 0.02f;

        // Where the tablet hangs on your back by default.
        public const float TabletBelowHead = 0.46f;
        public const float TabletBehindHead = 0.23f;
        public const float TabletGrabRange = 0.36f;
        /// <summary>
        /// This is tied to the backpack value, so changing BackpackGripThreshold changes the tablet
        /// grip too.
        /// </summary>
        public const float TabletGripThreshold = BackpackGripThreshold;
        /// <summary>
        /// This is tied to the backpack holster, so both reach the same 0.02 m behind.
        /// </summary>
        public const float TabletReachBehind = BackpackHolsterReachBehind;
        /// <summary>
        /// The reattach range is 0.10 m wider than the 0.36 m grab range.
        /// </summary>
        public const float TabletReattachRange = 0.46f;

        // Physical SpawnGun holders on the thigh.
        public const float ThighSpawnGunBelowHead = 0.72f;
        public const float ThighSpawnGunSideOffset = 0.18f;
        public const float ThighSpawnGunForwardOffset = -0.03f;
        public const float ThighSpawnGunGrabRange = 0.24f;
        public const float ThighSpawnGunGripThreshold = 0.55f;
        /// <summary>
        /// Release sits at 0.20, well under the 0.55 grab threshold, leaving a 0.35 band in
        /// between.
        /// </summary>
        public const float ThighSpawnGunGripReleaseThreshold = 0.20f;
        public const float ThighSpawnGunGripReleaseDelay = 0.00f;
        public const bool ThighSpawnGunOpenOnGrab = true;
        public const float ThighSpawnGunHeldPanelDistance = 1.18f;
        public const float ThighSpawnGunHeldPanelBelowHead = 0.06f;
        public const float ThighSpawnGunPanelUp = 0.28f;
        public const float ThighSpawnGunPanelForward = 0.14f;
        public const float ThighSpawnGunPanelSide = 0.05f;
        public const float ThighSpawnGunPanelScale = 1.85f;
        public const float ThighSpawnGunRayRange = 10.0f;
        public const float ThighSpawnGunSurfaceOffset = 0.10f;
        public const float ThighSpawnGunTriggerThreshold = 0.55f;
        public const float ThighSpawnGunCooldown = 0.35f;
        public const float ThighSpawnGunMenuCooldown = 0.10f;
        /// <summary>
        /// The first repeat waits 0.30 s, three times the 0.10 s repeat interval.
        /// </summary>
        public const float ThighSpawnGunScrollRepeatDelay = 0.30f;
        public const float ThighSpawnGunScrollRepeatInterval = 0.10f;
        /// <summary>
        /// Thumbstick scrolling is off by default; its dead zone and repeat interval below only
        /// matter when this is true.
        /// </summary>
        public const bool ThighSpawnGunThumbstickScroll = false;
        public const float ThighSpawnGunThumbstickDeadZone = 0.55f;
        public const float ThighSpawnGunThumbstickRepeatInterval = 0.16f;

        // Stationary thigh holster hold time before BoneMenu opens; shorter presses count as a tap.
        public const float SpawnGunHoldSeconds = 0.30f;

        public const float SuperSpeedMultiplier = 2.5f;
        public const float SuperStrengthMultiplier = 10f;

        public const float VrHeadsetOverlayRadius = 50.0f;
        public const float VrHeadsetPosterDistance = 12.0f;
        public const float VrHeadsetPosterHeight = 7.2f;

        public const float QuickActionHoldSeconds = 0.30f;
        public const float QuickActionReplaceSeconds = 1.10f;

        public const float QuickSpawnDistance = 1.15f;
        /// <summary>
        /// The minimum of 0.65 m stays under the 1.15 m preferred distance.
        /// </summary>
        public const float QuickSpawnMinDistance = 0.65f;
        public const float QuickSpawnBelowHead = 0.25f;
        public const float QuickSpawnClearance = 0.28f;
        /// <summary>
        /// The maximum clearance is 0.65 m against a normal 0.28 m.
        /// </summary>
        public const float QuickSpawnMaxClearance = 0.65f;
        public const float QuickSpawnRayRange = 4.0f;
        public const float SpawnInHandOffset = 0.10f;

        public const float SpawnRayRange = 10.0f;
        public const float SpawnAimRadius = 0.06f;
        public const float SpawnSurfaceOffset = 0.12f;
        public const float SpawnRayFallbackDistance = 3.0f;
        public const float SpawnPointerUpdateInterval = 0.05f;
        /// <summary>
        /// A miss retries every 0.15 s, three times the 0.05 s normal update interval.
        /// </summary>
        public const float SpawnPointerMissRetryInterval = 0.15f;

        // Small VR laser-pointer ball with a thin stick.
        public const bool ShowCursor = true;
        public const float CursorSize = 0.014f;

        public const bool TapWithTrigger = true;
        public static readonly bool TapWithAllFingers = false;
        public const float TriggerClickRange = 0.50f;
        public const float PressDepth = 0.06f;
        public const float ButtonCooldown = 0.35f;

        // Lower value = more characters fit on one button.
        // The menu itself stays the same size because text scale is separate.
        public const int LabelFontSize = 100;
        public const float LabelCharacterSize = 0.0035f;
        public const float LabelMinFontSize = 0.0100f;
        public const float LongLabelCharacterSpacing = 0.65f;

        // Native BoneMenu has its own transform. These are multipliers on top.
        public const float MenuScale = 0.80f;
        /// <summary>
        /// Static readonly like TapWithAllFingers, so this is read at run time rather than baked
        /// in.
        /// </summary>
        public static readonly bool ScaleMenuWithHeight = true;
    }
}
