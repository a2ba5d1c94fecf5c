/*
 * Stand-in for the game itself, which no registry here serves: the player controller with the
 * members the plug-in reads, moving itself each Update through its CharacterController, and the
 * singletons it looks up. Landing effects, footsteps and tips are printed.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
	public class PlayerControllerB : MonoBehaviour
	{
		private const float Gravity = 38f;
		private const float RestingFall = -7f;

		public CharacterController thisController;
		public Camera gameplayCamera;
		public QuickMenuManager quickMenuManager;
		public bool isPlayerControlled = true;
		public bool isPlayerDead;
		public bool inSpecialInteractAnimation;
		public bool inVehicleAnimation;
		public bool isClimbingLadder;
		public bool jetpackControls;
		public bool disablingJetpackControls;
		public bool inTerminalMenu;
		public bool isTypingChat;
		public bool isCrouching;
		public float sinkingValue;
		public float carryWeight = 1f;
		// Walking input, in metres per second
		public Vector3 moveInput;
		public Vector3 externalForces;
		public Vector3 externalForceAutoFade;
		public float fallValue = RestingFall;
		public float fallValueUncapped = RestingFall;
		public bool takingFallDamage;
		public bool isJumping;
		public bool isFallingFromJump;
		public bool isFallingNoJump;
		private bool grounded;

		private void Awake()
		{
			thisController = GetComponent<CharacterController>();
			gameplayCamera = new GameObject("MainCamera").AddComponent<Camera>();
			gameplayCamera.transform.parent = transform;
			Transform model = new GameObject("ScavengerModel").transform;
			model.parent = transform;
			new GameObject("thigh.L").transform.parent = model;
			new GameObject("thigh.R").transform.parent = model;
		}

		// The game's own walking, external forces and fall
		private void Update()
		{
			// This stub models only walking, external forces and gravity. The game's Update also
			// does much more, such as sprinting and sending the position over the network, none of
			// which runs here.
			if (!isPlayerControlled || isPlayerDead || !thisController.enabled)
				return;
			if (!grounded)
			{
				fallValue = Mathf.Max(fallValue - Gravity * Time.deltaTime, -150f);
				fallValueUncapped -= Gravity * Time.deltaTime;
			}
			Vector3 motion = moveInput + externalForces + externalForceAutoFade + Vector3.up * fallValue;
			grounded = (thisController.Move(motion * Time.deltaTime) & CollisionFlags.Below) != 0;
			if (grounded)
				fallValue = fallValueUncapped = RestingFall;
		}

		public void Crouch(bool crouch) => isCrouching = crouch;

		// Not inlined, so that a patch on it is always reached
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void TeleportPlayer(Vector3 pos) => transform.position = pos;

		public void PlayerHitGroundEffects() => Console.WriteLine($"Landing effects: fall {fallValue:F1}{(takingFallDamage ? ", fall damage" : "")}");

		public void PlayFootstepLocal() => Console.WriteLine("Footstep");
	}
}

public class StartOfRound : MonoBehaviour
{
	public static StartOfRound Instance;
	public int collidersAndRoomMaskAndDefault;
	public bool suckingPlayersOutOfShip;
	public GameNetcodeStuff.PlayerControllerB localPlayerController;

	private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
	public static HUDManager Instance;

	private void Awake() => Instance = this;

	public void DisplayTip(string headerText, string bodyText) => Console.WriteLine($"Tip: {headerText}: {bodyText}");
}

public class IngamePlayerSettings : MonoBehaviour
{
	public static IngamePlayerSettings Instance;
	public PlayerInput playerInput;

	private void Awake()
	{
		Instance = this;
		playerInput = GetComponent<PlayerInput>();
	}
}

public class QuickMenuManager : MonoBehaviour
{
	public bool isMenuOpen;
}
