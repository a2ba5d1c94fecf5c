/*
 * Lets a VR player move by pushing against the level with tracked hands. Each LateUpdate,
 * GorillaMotor decides whether arm movement applies, applies gravity and moves the
 * CharacterController. It then has GorillaCollision sweep each hand from its last held point
 * toward its tracked point, and a blocked hand pushes the body the opposite way. Body displacement
 * per frame feeds a short velocity history that becomes a throw when the arms move fast enough.
 * Held points, velocity and history are kept in the player's parent space, so a moving parent
 * carries them along. The static Hits buffer and Self are shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace GorillaCompany;

// Hand collision against the level: sphere casts that stop at the nearest surface and slide along it
internal static class GorillaCollision
{
	/// <summary>
	/// Casts use a slightly smaller sphere and extend their distance by the difference, so a hand
	/// resting on a surface does not start inside it yet still reaches a full radius ahead.
	/// </summary>
	private const float Precision = 0.995f;
	/// <summary>
	/// Shared result buffer for every cast; each cast overwrites it, and hits past 32 are dropped.
	/// </summary>
	private static readonly RaycastHit[] Hits = new RaycastHit[32];
	/// <summary>
	/// Holds collider names already logged, so at most 15 distinct surfaces are ever logged.
	/// </summary>
	private static readonly HashSet<string> Seen = new HashSet<string>();

	// Colliders under this transform are ignored
	public static Transform Self;

	private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;

	/// <summary>
	/// Returns true with end at the blocked resting point, or false with end zero when the path is
	/// clear; callers read end only on true.
	/// </summary>
	public static bool Sweep(Vector3 start, float radius, Vector3 movement, bool singleHand, out Vector3 end)
	{
		if (Cast(start, radius * Precision, movement, Precision, out end, out RaycastHit hit))
		{
			Vector3 reached = end;
			// A single hand barely slides: with 0.001, a 0.1 m leftover along the surface becomes
			// 0.0001 m.
			float slide = singleHand ? 0.001f : Plugin.SlideFactor.Value;
			// The part of the movement that the hit cut off is projected onto the surface plane to
			// give the slide.
			Vector3 slideMovement = Vector3.ProjectOnPlane(start + movement - reached, hit.normal) * slide;
			// The slide is only taken when a follow-up cast reports a hit; otherwise the hand
			// stays at the first resting point.
			if (Cast(end, radius, slideMovement, Precision * Precision, out end, out _))
				return true;
			if (Cast(slideMovement + reached, radius, start + movement - (slideMovement + reached),
				Precision * Precision * Precision, out end, out _))
				return true;
			end = reached;
			return true;
		}
		// Fallback probe: a thinner sphere lengthened by the rest of the radius; if it hits, the
		// hand does not move at all.
		if (Cast(start, radius * Precision * 0.66f, movement.normalized * (movement.magnitude + radius * Precision * 0.34f),
			0.66f * Precision, out end, out hit))
		{
			end = start;
			return true;
		}
		end = Vector3.zero;
		return false;
	}

	private static bool Cast(Vector3 start, float radius, Vector3 movement, float precision, out Vector3 final, out RaycastHit hit)
	{
		// The leading edge of the shrunk sphere reaches as far as a full-radius sphere would.
		if (SphereCast(start, radius * precision, movement, movement.magnitude + (radius * (1f - precision)), out hit))
		{
			// Resting position is one full radius off the hit point along its normal.
			final = hit.point + (hit.normal * radius);
			// Check that the resting position itself can be reached from the start
			if (SphereCast(start, radius * precision * precision, final - start, (final - start).magnitude + (radius * (1f - (precision * precision))), out RaycastHit hit2))
			{
				// Pulls the result back along the path by a small margin, taken from the first
				// hit's distance; for radius 0.1 the margin is 0.1 × (1 − 0.990025) ≈ 0.001 m. Max
				// keeps it from going behind start.
				final = start + ((final - start).normalized * Mathf.Max(0f, hit.distance - (radius * (1f - (precision * precision)))));
				hit = hit2;
			} else if (Raycast(start, final - start, (final - start).magnitude + (radius * precision * precision * 0.999f), out hit2))
			{
				// Even a thin ray is blocked on the way to the resting point, so the hand stays
				// put.
				final = start;
				hit = hit2;
			}
			return true;
		}
		// When the sphere finds nothing, a thin ray still stops the hand at its start if something
		// lies ahead.
		if (Raycast(start, movement, movement.magnitude + (radius * precision * 0.999f), out hit))
		{
			final = start;
			return true;
		}
		final = Vector3.zero;
		return false;
	}

	public static bool SphereCast(Vector3 start, float radius, Vector3 direction, float distance, out RaycastHit hit)
	{
		return Nearest(Physics.SphereCastNonAlloc(start, radius, direction.normalized, Hits, distance, Mask, QueryTriggerInteraction.Ignore), out hit);
	}

	private static bool Raycast(Vector3 start, Vector3 direction, float distance, out RaycastHit hit)
	{
		return Nearest(Physics.RaycastNonAlloc(start, direction.normalized, Hits, distance, Mask, QueryTriggerInteraction.Ignore), out hit);
	}

	/// <summary>
	/// Picks the closest usable hit among the first count buffer entries.
	/// </summary>
	private static bool Nearest(int count, out RaycastHit nearest)
	{
		nearest = default;
		bool found = false;
		for (int i = 0; i < count; i++)
		{
			RaycastHit hit = Hits[i];
			// Zero-distance hits, which Unity reports for colliders already overlapping the cast
			// start, are skipped.
			if (hit.distance <= 0f)
				continue;
			if (Self != null && hit.collider.transform.IsChildOf(Self))
				continue;
			if (!found || hit.distance < nearest.distance)
			{
				nearest = hit;
				found = true;
			}
		}
		if (found && Seen.Count < 15 && Seen.Add(nearest.collider.name))
			Plugin.Log.LogInfo($"Hand surface: {nearest.collider.name} (layer {nearest.collider.gameObject.layer})");
		return found;
	}
}

/// <summary>
/// The negative order runs this LateUpdate before scripts that keep the default order in the same
/// frame.
/// </summary>
[DefaultExecutionOrder(-250)]
public class GorillaMotor : MonoBehaviour
{
	private const int HistorySize = 9;
	private const float VelocityWindow = 0.1f;
	/// <summary>
	/// Caps the frame time used for hand sag at 1/90 s. At 90 fps the sag is 29.4 × 0.0111² ≈
	/// 0.0036 m, and slower frames sag no more.
	/// </summary>
	private const float MaxSagStep = 0.011111111f;
	private const float VanillaGravity = 38f;
	private const float RestingFall = -7f;
	private const float VanillaViewHeight = 2.3f;
	private const float CrouchedViewHeight = 1.3f;
	private const float ReferenceHeight = 1.6f;

	private static readonly Type VRPlayerType = HarmonyLib.AccessTools.TypeByName("LCVR.Player.VRPlayer");
	private static readonly FieldInfo IsJumping = HarmonyLib.AccessTools.Field(typeof(PlayerControllerB), "isJumping");
	private static readonly FieldInfo IsFallingFromJump = HarmonyLib.AccessTools.Field(typeof(PlayerControllerB), "isFallingFromJump");
	private static readonly FieldInfo IsFallingNoJump = HarmonyLib.AccessTools.Field(typeof(PlayerControllerB), "isFallingNoJump");
	private static readonly MethodInfo HitGround = HarmonyLib.AccessTools.Method(typeof(PlayerControllerB), "PlayerHitGroundEffects");
	private static readonly FieldInfo HeadField = HarmonyLib.AccessTools.Field(VRPlayerType, "head");
	private static readonly FieldInfo FloorOffsetField = HarmonyLib.AccessTools.Field(VRPlayerType, "cameraFloorOffset");
	private static readonly FieldInfo CrouchOffsetField = HarmonyLib.AccessTools.Field(VRPlayerType, "crouchOffset");
	/// <summary>
	/// False when LCVR's player type was not found or the player has no such component.
	/// </summary>
	public static bool HasVRRig(PlayerControllerB player) => VRPlayerType != null && player.GetComponent(VRPlayerType) != null;

	// While active, the game's own movement only carries external forces, plus stick input when stick walking is on
	public static CollisionFlags GameMove(CharacterController target, Vector3 motion)
	{
		GorillaMotor motor = target.GetComponent<GorillaMotor>();
		if (motor == null || !motor.Active)
			return target.Move(motion);
		PlayerControllerB player = motor.player;
		// The motion the game passes in is dropped, apart from its horizontal part when stick
		// walking is on; vertical motion always comes from external forces.
		Vector3 external = (player.externalForces + player.externalForceAutoFade) * Time.deltaTime;
		if (Plugin.StickWalking.Value)
			external = new Vector3(motion.x, external.y, motion.z);
		// While grounded, adds deltaTime metres downward to keep the controller pressed to the
		// floor.
		if (motor.grounded)
			external += Vector3.down * Time.deltaTime;
		return target.Move(external);
	}

	public bool Active { get; private set; }
	private Transform model;
	private Transform[] thighs = Array.Empty<Transform>();
	private bool armMovement = true;
	private float crouchHeld;
	private bool switched;
	private Component vrRig;
	private Transform hmd;
	private float standingView;
	/// <summary>
	/// NaN means no calibration yet. NaN never equals a read value, so the first measurement always
	/// calibrates.
	/// </summary>
	private float floorOffset = float.NaN;
	/// <summary>
	/// Until calibrated, 1.6 keeps ArmScale equal to the configured arm length.
	/// </summary>
	private float realHeight = ReferenceHeight;
	private float tallerTime;
	private float tallerLow;
	private PlayerControllerB player;
	private CharacterController controller;
	private Hand left;
	private Hand right;
	internal Transform xrOrigin;
	private Transform parent;
	/// <summary>
	/// Ring buffer of per-frame body velocities in parent space, paired with the frame times in
	/// frameTimes.
	/// </summary>
	private readonly Vector3[] history = new Vector3[HistorySize];
	private readonly float[] frameTimes = new float[HistorySize];
	private int historyIndex;
	private Vector3 velocity;
	/// <summary>
	/// Actual body displacement from every Move this frame, after collisions.
	/// </summary>
	private Vector3 moved;
	private bool grounded;
	private float nextNoise;
	private float originalMinMove;
	private float lastYaw;

	private void Awake()
	{
		player = GetComponent<PlayerControllerB>();
		controller = player.thisController;
		vrRig = GetComponent(VRPlayerType);
		hmd = HeadField?.GetValue(vrRig) as Transform;
		if (hmd == null || FloorOffsetField == null)
			Plugin.Log.LogWarning("Automatic height is not available with this LCVR version");
		left = MakeHand(vrRig, "LeftHandVRTarget");
		right = MakeHand(vrRig, "RightHandVRTarget");
		if (left == null || right == null)
		{
			Plugin.Log.LogError("Unsupported LCVR version: hand targets not found");
			// Without both hand targets the component disables itself, and LateUpdate never runs.
			enabled = false;
			return;
		}
		model = transform.Find("ScavengerModel");
		if (model != null)
			thighs = Array.FindAll(model.GetComponentsInChildren<Transform>(true), t => t.name is "thigh.L" or "thigh.R");
		if (thighs.Length == 0)
			Plugin.Log.LogWarning("Leg bones not found; legs stay visible");
		// Keep our own colliders out of our arms' way
		GorillaCollision.Self = transform;
		// The hand target's grandparent is moved to offset the whole rig with the body.
		xrOrigin = left.Target.parent.parent;
	}

	private static Hand MakeHand(Component rig, string property)
	{
		Transform target = HarmonyLib.AccessTools.Property(VRPlayerType, property)?.GetValue(rig) as Transform;
		if (target == null)
			return null;
		// The target's local offset is kept because SolveHands overwrites its position each frame;
		// HandPosition rebuilds the tracked point from the parent and this offset.
		return new Hand { Target = target, RestPosition = target.localPosition };
	}

	private bool ShouldBeActive() => Plugin.Enabled.Value && armMovement && controller.enabled && player.isPlayerControlled && !player.isPlayerDead
		&& !player.inSpecialInteractAnimation && !player.inVehicleAnimation && !player.isClimbingLadder && !player.jetpackControls && !player.disablingJetpackControls
		&& !player.inTerminalMenu && player.sinkingValue < 0.5f && !StartOfRound.Instance.suckingPlayersOutOfShip;

	private void LateUpdate()
	{
		float dt = Time.deltaTime;
		// A paused frame is skipped, which also keeps the history division by dt safe.
		if (dt <= 0f)
			return;
		// The mode switch runs first, so a toggle takes effect in the same frame.
		CheckModeSwitch(dt);
		bool active = ShouldBeActive();
		// ShapeBody runs even when inactive so leg scale is restored.
		ShapeBody(active, dt);
		if (!active)
		{
			if (Active)
				Deactivate();
			return;
		}
		if (!Active)
			Activate();
		else if (transform.parent != parent)
			ChangeParent();
		HandleSnapTurn();
		if (Plugin.AutoCrouch.Value && !player.isCrouching)
			player.Crouch(true);

		bool wasGrounded = grounded;
		moved = Vector3.zero;
		velocity.y -= Plugin.Gravity.Value * dt;
		// The fall speed is taken before a landing resets velocity, so Impact sees the speed at
		// touchdown.
		float fallSpeed = -velocity.y;
		CollisionFlags flags = Move(ToWorldDirection(velocity) * dt);
		grounded = (flags & CollisionFlags.Below) != 0;
		if ((flags & CollisionFlags.Above) != 0 && velocity.y > 0)
			velocity.y = 0;
		// Walls take over the controller's sliding velocity
		if ((flags & CollisionFlags.Sides) != 0)
		{
			// After a side hit, the controller's resulting velocity already holds the slide along
			// the wall.
			Vector3 local = ToLocalDirection(controller.velocity);
			velocity.x = local.x;
			velocity.z = local.z;
		}
		// Landing and ground friction
		if (grounded)
		{
			if (!wasGrounded)
				Impact(fallSpeed);
			fallSpeed = 0f;
			// Example: friction 10, dt 0.02, speed 1 m/s leaves 0.8 m/s. The y of −2 keeps the
			// body pressed down.
			Vector3 horizontal = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), Vector3.zero, Plugin.GroundFriction.Value * dt);
			velocity = new Vector3(horizontal.x, -2f, horizontal.z);
		}
		if (player.quickMenuManager.isMenuOpen)
			ResetHands();
		else
			SolveHands(dt, fallSpeed);
		SuppressVanillaFall();
	}

	private void SolveHands(float dt, float fallSpeed)
	{
		float radius = Plugin.HandRadius.Value;
		float step = Mathf.Min(dt, MaxSagStep);
		Vector3 sag = Vector3.down * (29.400002f * step * step);
		// Captured before this frame's contacts, so a new grab can be told apart from holding on.
		bool wasTouching = left.Touching || right.Touching;
		Vector3 lastLeft = ToWorld(left.Last);
		Vector3 lastRight = ToWorld(right.Last);
		Vector3 targetLeft = HandPosition(left);
		Vector3 targetRight = HandPosition(right);

		// Each hand sweeps from where it was to its tracked position; a blocked hand pushes the body back
		Vector3 leftSweep = Vector3.zero;
		Vector3 rightSweep = Vector3.zero;
		bool leftHit = GorillaCollision.Sweep(lastLeft, radius, targetLeft - lastLeft + sag, true, out Vector3 end);
		if (leftHit)
			leftSweep = (left.Touching ? lastLeft : end) - targetLeft;
		bool rightHit = GorillaCollision.Sweep(lastRight, radius, targetRight - lastRight + sag, true, out end);
		if (rightHit)
			rightSweep = (right.Touching ? lastRight : end) - targetRight;
		// With both hands holding on, their pushes are averaged instead of added
		Vector3 total = (leftHit || left.Touching) && (rightHit || right.Touching) ? (leftSweep + rightSweep) / 2f : leftSweep + rightSweep;
		if (total != Vector3.zero)
			Move(total);
		// After the body moves, each hand sweeps again from its held point, with sliding allowed
		// only when both hands are in contact.
		bool leftNow = FinishHand(left, lastLeft, radius, leftHit, rightHit);
		bool rightNow = FinishHand(right, lastRight, radius, rightHit, leftNow);

		historyIndex = (historyIndex + 1) % HistorySize;
		history[historyIndex] = ToLocalDirection(moved) / dt;
		frameTimes[historyIndex] = dt;

		if (leftNow || rightNow)
		{
			if (!wasTouching)
			{
				// On a new grab, fallSpeed is zero if the body also landed this frame, so the
				// impact is not counted twice.
				Impact(fallSpeed);
				MakeNoise();
			}
			Vector3 average = AverageVelocity();
			// Below the limit a touching hand stops the body; above it the arms throw it
			velocity = average.magnitude > Plugin.VelocityLimit.Value
				? Vector3.ClampMagnitude(average * (Plugin.JumpMultiplier.Value / Mathf.Sqrt(player.carryWeight)), Plugin.MaxJumpSpeed.Value)
				: Vector3.zero;
		}
		Unstick(left, ref leftNow, radius);
		Unstick(right, ref rightNow, radius);
		left.Touching = leftNow;
		right.Touching = rightNow;
		// Visible hands are drawn at their held points, not at the tracked ones.
		left.Target.position = ToWorld(left.Last);
		right.Target.position = ToWorld(right.Last);
	}

	// Average over the latest frames covering about a tenth of a second
	private Vector3 AverageVelocity()
	{
		Vector3 sum = Vector3.zero;
		float total = 0f;
		int count = 0;
		// Walks back from the newest entry until about 0.099 s is covered: 9 entries at 90 fps, 5
		// at 45 fps. The loop runs at least once, so count is never zero.
		while (count < HistorySize && total < VelocityWindow * 0.99f)
		{
			int index = (historyIndex - count + HistorySize) % HistorySize;
			sum += history[index];
			total += frameTimes[index];
			count++;
		}
		return sum / count;
	}

	private void ClearHistory()
	{
		Array.Clear(history, 0, HistorySize);
		Array.Clear(frameTimes, 0, HistorySize);
	}

	// A hand slides along a surface only while the other hand holds on too
	private bool FinishHand(Hand hand, Vector3 last, float radius, bool touching, bool otherTouching)
	{
		Hand other = hand == left ? right : left;
		bool bothHands = (touching || hand.Touching) && (otherTouching || other.Touching);
		Vector3 target = HandPosition(hand);
		if (GorillaCollision.Sweep(last, radius, target - last, !bothHands, out Vector3 end))
		{
			hand.Last = ToLocal(end);
			return true;
		}
		hand.Last = ToLocal(target);
		// No hit this time keeps the hand touching if the first sweep hit.
		return touching;
	}

	// A hand left far behind its tracked position lets go when nothing lies between head and hand
	private void Unstick(Hand hand, ref bool touching, float radius)
	{
		Vector3 position = HandPosition(hand);
		if (!touching || (position - ToWorld(hand.Last)).magnitude <= Plugin.UnstickDistance.Value)
			return;
		Vector3 head = player.gameplayCamera.transform.position;
		// The cast stops one radius short of the hand; anything in between keeps the hand held.
		if (GorillaCollision.SphereCast(head, radius * 0.995f, position - head, (position - head).magnitude - radius, out _))
			return;
		hand.Last = ToLocal(position);
		touching = false;
	}

	private Vector3 HandPosition(Hand hand)
	{
		Vector3 head = player.gameplayCamera.transform.position;
		Vector3 target = hand.Target.parent.TransformPoint(hand.RestPosition);
		// Example: ArmScale 0.889 turns a 0.6 m head-to-hand offset into 0.533 m, and MaxReach
		// then caps the length.
		return head + Vector3.ClampMagnitude((target - head) * ArmScale, Plugin.MaxReach.Value);
	}

	private void ShapeBody(bool active, float dt)
	{
		bool moving = Plugin.Enabled.Value && armMovement && player.isPlayerControlled && !player.isPlayerDead;
		bool hideLegs = moving && Plugin.HideLegs.Value;
		// Thighs scale to 0.01 to hide the legs, and back to 1 when arm movement is off.
		SetLegs(hideLegs ? Vector3.one * 0.01f : Vector3.one);
		// Height correction still runs while climbing a ladder, using the last calibration.
		if (!moving || (!active && !player.isClimbingLadder))
			return;
		xrOrigin.position += Vector3.up * HeightCorrection(active, dt);
		if (hideLegs && thighs.Length > 0)
		{
			Vector3 modelOffset = model.localPosition;
			// With AutoCrouch the base is 1.3; a ViewHeight of 1.1 lowers the model by 0.2.
			modelOffset.y = -Mathf.Max(0f, (Plugin.AutoCrouch.Value ? CrouchedViewHeight : VanillaViewHeight) - Plugin.ViewHeight.Value);
			model.localPosition = modelOffset;
		}
		if (!active)
			return;
		controller.height = Mathf.Min(controller.height, Plugin.BodyHeight.Value);
		// Keeps the capsule bottom 0.03 above the transform after the height cap.
		controller.center = new Vector3(controller.center.x, (controller.height / 2f) + 0.03f, controller.center.z);
	}

	// Holding crouch with the menus closed flips between the two modes
	private void CheckModeSwitch(float dt)
	{
		var crouch = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Crouch", false);
		if (crouch == null || !crouch.IsPressed() || !Plugin.Enabled.Value || player.isPlayerDead
			|| player.quickMenuManager.isMenuOpen || player.inTerminalMenu || player.isTypingChat)
		{
			crouchHeld = 0f;
			switched = false;
			return;
		}
		crouchHeld += dt;
		// Flips once per hold: holding past ModeSwitchTime toggles, and further holding does
		// nothing until release.
		if (switched || crouchHeld < Plugin.ModeSwitchTime.Value)
			return;
		switched = true;
		armMovement = !armMovement;
		// Stand back up for normal movement
		if (!armMovement && player.isCrouching)
			player.Crouch(false);
		HUDManager.Instance.DisplayTip("GorillaCompany", armMovement ? "Arm movement on" : "Normal VR movement. Hold crouch to switch back");
	}

	private void SetLegs(Vector3 scale)
	{
		foreach (Transform thigh in thighs)
			thigh.localScale = scale;
	}

	// Arms scale so that every player's reach matches that of a 1.6 m player
	private float ArmScale => Plugin.ArmLength.Value * ReferenceHeight / realHeight;

	// Raises the rig so the view sits at the configured height. When it can't be measured,
	// the last calibration holds
	private float HeightCorrection(bool canMeasure, float dt)
	{
		// Before any calibration no correction is applied.
		if (!canMeasure)
			return float.IsNaN(floorOffset) ? 0f : Plugin.ViewHeight.Value - standingView - CrouchOffset;
		float crouch = CrouchOffset;
		float view = player.gameplayCamera.transform.position.y - transform.position.y - crouch;
		// Recalibrate whenever LCVR's floor offset changes
		float offset = FloorOffsetField == null ? 0f : (float)FloorOffsetField.GetValue(vrRig);
		// Also calibrates once when the floor offset field is missing, since 0 differs from NaN.
		if (offset != floorOffset)
		{
			floorOffset = offset;
			Calibrate(view);
		}
		// Standing taller than calibrated for a second recalibrates to the lowest view seen in that second
		if (view > standingView + 0.06f)
		{
			// Example: calibrated at 1.5, views of 1.6 and 1.58 for a second recalibrate to 1.58.
			tallerLow = tallerTime == 0f ? view : Mathf.Min(tallerLow, view);
			tallerTime += dt;
			if (tallerTime >= 1f)
				Calibrate(tallerLow);
		}
		else
			tallerTime = 0f;
		// ViewHeight 1.0, standing view 1.5 and no crouch give −0.5, which lowers the rig.
		return Plugin.ViewHeight.Value - standingView - crouch;
	}

	private float CrouchOffset => CrouchOffsetField == null ? 0f : (float)CrouchOffsetField.GetValue(vrRig);

	private void Calibrate(float view)
	{
		standingView = view;
		tallerTime = 0f;
		if (hmd != null)
			// Headset height clamped to a plausible range
			realHeight = Mathf.Clamp(hmd.localPosition.y, 1f, 2.2f);
		Plugin.Log.LogInfo($"Height measured: headset {realHeight:F2} m, eyes {view:F2} in game, " +
			$"target {Plugin.ViewHeight.Value:F2}");
	}

	private CollisionFlags Move(Vector3 motion)
	{
		Vector3 before = transform.position;
		CollisionFlags flags = controller.Move(motion);
		// The real displacement after collisions, not the requested motion.
		Vector3 delta = transform.position - before;
		// The rig follows the body
		xrOrigin.position += delta;
		moved += delta;
		return flags;
	}

	private void Activate()
	{
		Active = true;
		// Under a given distance Move ignores the call
		originalMinMove = controller.minMoveDistance;
		// Zero lets the tiny per-frame hand pushes through.
		controller.minMoveDistance = 0f;
		ResetState();
		// Only a downward game fall carries over into the new velocity, as a speed under our gravity.
		velocity = new Vector3(0, Mathf.Min(0f, player.fallValue) * Mathf.Sqrt(Plugin.Gravity.Value / VanillaGravity), 0f);
	}

	private void Deactivate()
	{
		Active = false;
		controller.minMoveDistance = originalMinMove;
		if (Plugin.AutoCrouch.Value && player.isCrouching && !player.isPlayerDead)
			player.Crouch(false);
		left.Target.localPosition = left.RestPosition;
		right.Target.localPosition = right.RestPosition;
		// Hand the current fall over to the game
		if (!player.isPlayerDead && !grounded && velocity.y < 0f)
			player.fallValue = player.fallValueUncapped = ToVanillaFall(-velocity.y);
	}

	public void ResetState()
	{
		// Does nothing unless active.
		if (!Active)
			return;
		parent = transform.parent;
		lastYaw = xrOrigin.localEulerAngles.y;
		velocity = Vector3.zero;
		ClearHistory();
		// Marks the body grounded so a landing in the next frame does not trigger Impact.
		grounded = true;
		ResetHands();
	}

	private void ResetHands()
	{
		foreach (Hand hand in new[] { left, right })
		{
			hand.Last = ToLocal(HandPosition(hand));
			hand.Touching = false;
			hand.Target.localPosition = hand.RestPosition;
		}
	}

	private void ChangeParent()
	{
		// Keep the velocity the same in world space across the handover
		Vector3 world = ToWorldDirection(velocity);
		parent = transform.parent;
		lastYaw = xrOrigin.localEulerAngles.y;
		velocity = ToLocalDirection(world);
		ClearHistory();
		ResetHands();
	}

	// Snap turns rotate the velocity and history along with the rig
	private void HandleSnapTurn()
	{
		float yaw = xrOrigin.localEulerAngles.y;
		float turn = Mathf.DeltaAngle(lastYaw, yaw);
		lastYaw = yaw;
		// Turns under 10° between frames count as normal drift, not a snap.
		if (Mathf.Abs(turn) < 10f)
			return;
		Quaternion rotation = Quaternion.Euler(0f, turn, 0f);
		velocity = rotation * velocity;
		for (int i = 0; i < HistorySize; i++)
			history[i] = rotation * history[i];
		// Hands are reset because their held points were stored in the old facing.
		ResetHands();
	}

	// Converts a fall speed under our gravity to the game's fall value
	private static float ToVanillaFall(float speed) => -speed * Mathf.Sqrt(VanillaGravity / Plugin.Gravity.Value);

	private void Impact(float speed)
	{
		float fall = ToVanillaFall(speed);
		// Values above −9 have no effect. At Gravity 38, a 20 m/s hit gives −20 with landing
		// effects only, and 40 m/s also sets fall damage.
		if (!Plugin.FallDamage.Value || fall > -9f)
			return;
		player.fallValue = player.fallValueUncapped = fall;
		player.takingFallDamage = fall < -35f;
		HitGround.Invoke(player, null);
	}

	// Keeps the game's own fall and jump state at rest while we move the body
	private void SuppressVanillaFall()
	{
		// Runs every active frame, so the game never builds up its own fall or jump.
		player.fallValue = player.fallValueUncapped = RestingFall;
		player.takingFallDamage = false;
		IsJumping.SetValue(player, false);
		IsFallingFromJump.SetValue(player, false);
		IsFallingNoJump.SetValue(player, false);
	}

	// Footstep sound when grabbing a surface, at most every 0.3 s
	private void MakeNoise()
	{
		if (!Plugin.Noise.Value || Time.time < nextNoise)
			return;
		nextNoise = Time.time + 0.3f;
		player.PlayFootstepLocal();
	}

	/// <summary>
	/// With no parent, positions and directions are already in world space.
	/// </summary>
	private Vector3 ToWorld(Vector3 p) => parent == null ? p : parent.TransformPoint(p);
	private Vector3 ToLocal(Vector3 p) => parent == null ? p : parent.InverseTransformPoint(p);
	private Vector3 ToWorldDirection(Vector3 v) => parent == null ? v : parent.TransformDirection(v);
	private Vector3 ToLocalDirection(Vector3 v) => parent == null ? v : parent.InverseTransformDirection(v);

	private class Hand
	{
		public Transform Target;
		public Vector3 RestPosition;
		/// <summary>
		/// Held point, or last swept point, in parent space.
		/// </summary>
		public Vector3 Last;
		public bool Touching;
	}
}
