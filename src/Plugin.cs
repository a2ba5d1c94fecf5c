/*
 * The BepInEx entry point: binds the settings from the config file and applies the Harmony
 * patches that attach GorillaMotor to the local VR player, route the game's own movement through
 * GorillaMotor.GameMove and reset the motor on teleport.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace GorillaCompany;

/// <summary>
/// The GUID also names the Harmony instance below and the config file.
/// </summary>
[BepInPlugin(Guid, "GorillaCompany", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
	public const string Guid = "GorillaCompany";

	/// <summary>
	/// The logger is static so that code outside the plug-in instance can log. It stays null until
	/// Awake runs.
	/// </summary>
	internal static ManualLogSource Log;
	/// <summary>
	/// Each entry is static and stays null until Awake binds it, so nothing may read one before the
	/// plug-in has woken.
	/// </summary>
	public static ConfigEntry<bool> Enabled;
	public static ConfigEntry<bool> StickWalking;
	public static ConfigEntry<bool> AutoCrouch;
	public static ConfigEntry<bool> HideLegs;
	public static ConfigEntry<bool> FallDamage;
	public static ConfigEntry<bool> Noise;
	public static ConfigEntry<float> SlideFactor;
	public static ConfigEntry<float> Gravity;
	public static ConfigEntry<float> GroundFriction;
	public static ConfigEntry<float> HandRadius;
	public static ConfigEntry<float> VelocityLimit;
	public static ConfigEntry<float> JumpMultiplier;
	public static ConfigEntry<float> MaxJumpSpeed;
	public static ConfigEntry<float> UnstickDistance;
	public static ConfigEntry<float> MaxReach;
	public static ConfigEntry<float> ViewHeight;
	public static ConfigEntry<float> BodyHeight;
	public static ConfigEntry<float> ModeSwitchTime;
	public static ConfigEntry<float> ArmLength;

	private void Awake()
	{
		Log = Logger;
		// Bind returns the value found in the config file for this section and key, or the given
		// default when there is none.
		Enabled = Config.Bind("General", "Enabled", true, "Move by pushing against the level with your hands");
		StickWalking = Config.Bind("General", "StickWalking", false, "Keep walking with the stick while arm movement is on");
		AutoCrouch = Config.Bind("General", "AutoCrouch", false, "Keep the player crouched while arm movement is on");
		HideLegs = Config.Bind("General", "HideLegs", true, "Hide your own legs while arm movement is on");
		FallDamage = Config.Bind("General", "FallDamage", true, "Hard landings and grabs play the game's landing effects and fall damage");
		Noise = Config.Bind("General", "Noise", true, "Grabbing a surface makes a footstep sound");
		ModeSwitchTime = Config.Bind("General", "ModeSwitchTime", 1f, "Seconds to hold crouch to switch arm movement on or off");
		SlideFactor = Config.Bind("Movement", "SlideFactor", 0.03f, "How far hands slide along a surface while both hold on");
		Gravity = Config.Bind("Movement", "Gravity", 38f, "Downward acceleration in m/s²; the game's own is 38");
		GroundFriction = Config.Bind("Movement", "GroundFriction", 10f, "Horizontal slowdown on the ground in m/s²");
		HandRadius = Config.Bind("Movement", "HandRadius", 0.1f, "Radius of each hand's collision sphere in metres");
		VelocityLimit = Config.Bind("Movement", "VelocityLimit", 0.4f, "Arm speed in m/s above which a push becomes a throw");
		JumpMultiplier = Config.Bind("Movement", "JumpMultiplier", 1.3f, "Throw speed per unit of arm speed");
		MaxJumpSpeed = Config.Bind("Movement", "MaxJumpSpeed", 8f, "Highest throw speed in m/s");
		UnstickDistance = Config.Bind("Movement", "UnstickDistance", 1f, "Distance in metres past which a held hand lets go");
		MaxReach = Config.Bind("Body", "MaxReach", 1.5f, "Longest head-to-hand distance in metres");
		ArmLength = Config.Bind("Body", "ArmLength", 1f, "Arm length for a 1.6 m player; taller players are scaled to match");
		ViewHeight = Config.Bind("Body", "ViewHeight", 1.1f, "Eye height in game while standing, in metres");
		BodyHeight = Config.Bind("Body", "BodyHeight", 1.2f, "Highest height of the player's collision capsule in metres");
		// PatchAll applies every [HarmonyPatch] class in this assembly, so PlayerPatches needs no
		// mention here. From this point on, every PlayerControllerB.Update and TeleportPlayer goes
		// through the methods below.
		new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
		Log.LogInfo("Harmony patches applied");
		Log.LogInfo("GorillaCompany loaded");
	}
}

/// <summary>
/// The class attribute names the target type; each method's own attribute adds the method name and
/// whether the patch runs before it, runs after it or rewrites it.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
	// The local player gets the motor once LCVR has given it the VR rig
	[HarmonyPatch("Update"), HarmonyPostfix]
	private static void Attach(PlayerControllerB __instance)
	{
		// Running after every Update lets a rig that appears later still be found. The
		// GetComponent check keeps the motor single, and only the player that StartOfRound names
		// as local is considered.
		if (__instance == StartOfRound.Instance.localPlayerController && __instance.GetComponent<GorillaMotor>() == null && GorillaMotor.HasVRRig(__instance))
			__instance.gameObject.AddComponent<GorillaMotor>();
	}

	/// <summary>
	/// Every call to CharacterController.Move inside Update becomes a call to
	/// GorillaMotor.GameMove, with the controller and the motion already on the stack as its
	/// arguments. GameMove must therefore be static, take them in that order and return what Move
	/// returns.
	/// </summary>
	[HarmonyPatch("Update"), HarmonyTranspiler]
	private static IEnumerable<CodeInstruction> RouteMovement(IEnumerable<CodeInstruction> code) => code.MethodReplacer(
		AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move)), AccessTools.Method(typeof(GorillaMotor), nameof(GorillaMotor.GameMove)));

	[HarmonyPatch(nameof(PlayerControllerB.TeleportPlayer)), HarmonyPrefix]
	private static void Teleporting(PlayerControllerB __instance, out Vector3 __state) => __state = __instance.transform.position;

	// Held hands and velocity would drag the body back across the level
	[HarmonyPatch(nameof(PlayerControllerB.TeleportPlayer)), HarmonyPostfix]
	private static void Teleported(PlayerControllerB __instance, Vector3 __state)
	{
		// Only an active motor is touched. For a teleport from (0, 0, 0) to (6, 0.5, 0), the
		// origin below moves by (6, 0.5, 0), so head and hands keep their offsets from the body.
		GorillaMotor motor = __instance.GetComponent<GorillaMotor>();
		if (motor == null || !motor.Active)
			return;
		// The rig follows the body, so the hands reset at the new place
		motor.xrOrigin.position += __instance.transform.position - __state;
		motor.ResetState();
	}
}
