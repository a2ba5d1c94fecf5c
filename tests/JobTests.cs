// One test a job of shared/JOBS.md, through the plug-in as the example host creates it
using System;
using System.IO;
using GameNetcodeStuff;
using GorillaCompany;
using GorillaCompany.Example;
using LCVR.Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GorillaCompany.Tests;

public class JobTests
{
	/// <summary>
	/// Collects everything written to the console, so tests can search the host's log lines.
	/// </summary>
	private readonly StringWriter output = new StringWriter();
	/// <summary>
	/// Not readonly because the config-loading test replaces the host after writing its file.
	/// </summary>
	private Host host;

	public JobTests()
	{
		Console.SetOut(output);
		// The game loads the plug-in once; each test loads it anew
		new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
		host = new Host();
	}

	private PlayerControllerB Player => host.Player;
	private GorillaMotor Motor => Player.GetComponent<GorillaMotor>();
	private Vector3 Body => Player.transform.position;
	private Vector3 LeftHand => host.Rig.LeftHandVRTarget.position;

	/// <summary>
	/// Advances the host by the given number of frames; zero or a negative count does nothing.
	/// </summary>
	private void Frames(int count)
	{
		for (int i = 0; i < count; i++)
			host.Frame();
	}

	/// <summary>
	/// Counts occurrences by splitting, for example "a x b x" split on "x" gives 3 parts, so 2.
	/// </summary>
	private int Count(string text) => output.ToString().Split(text).Length - 1;

	[Fact]
	public void Load_BindsSettingsFromTheConfigFileAndAppliesPatches()
	{
		string path = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// The commented-out Gravity line must be ignored, so Gravity reads 20, and ViewHeight,
		// which the file leaves out, keeps the value 1.1 that the test expects.
		File.WriteAllText(path, "[Movement]\n# Gravity = 5\nGravity = 20\n[General]\nStickWalking = true\n");
		try
		{
			new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
			host = new Host();
		}
		finally
		{
			// Deleted even if loading throws, so these settings don't carry into other tests'
			// hosts.
			File.Delete(path);
		}
		Assert.Equal(20f, Plugin.Gravity.Value);
		Assert.True(Plugin.StickWalking.Value);
		Assert.Equal(1.1f, Plugin.ViewHeight.Value);
		Assert.Contains("Harmony patches applied", output.ToString());
		// The last non-empty output line, with any carriage return trimmed, must be the load
		// message, so nothing is logged after it.
		Assert.EndsWith("GorillaCompany loaded", output.ToString().Trim().Split('\n')[^1].Trim());
	}

	[Fact]
	public void Attach_OnlyTheLocalVRPlayerGetsAWorkingMotor()
	{
		// This player has a VR rig but isn't the local player, so after two frames only the local
		// player has an active motor.
		PlayerControllerB other = NewPlayer("Other", true);
		Frames(2);
		Assert.True(Motor.Active);
		Assert.Null(other.GetComponent<GorillaMotor>());
		// A local player without a VRPlayer component gets no motor at all.
		StartOfRound.Instance.localPlayerController = NewPlayer("Flat", false);
		host.Frame();
		Assert.Null(StartOfRound.Instance.localPlayerController.GetComponent<GorillaMotor>());
		// An LCVR rig without hand targets
		PlayerControllerB broken = NewPlayer("Broken", true);
		// With the left hand target cleared through reflection, the motor is still added but left
		// disabled, and a warning is logged.
		typeof(VRPlayer).GetProperty(nameof(VRPlayer.LeftHandVRTarget)).SetValue(broken.GetComponent<VRPlayer>(), null);
		StartOfRound.Instance.localPlayerController = broken;
		host.Frame();
		Assert.False(broken.GetComponent<GorillaMotor>().enabled);
		Assert.Contains("hand targets not found", output.ToString());
	}

	/// <summary>
	/// Leaving out the VR rig makes a player the motor must skip.
	/// </summary>
	private static PlayerControllerB NewPlayer(string name, bool vrRig)
	{
		GameObject body = new GameObject(name);
		body.AddComponent<CharacterController>();
		PlayerControllerB player = body.AddComponent<PlayerControllerB>();
		if (vrRig)
			body.AddComponent<VRPlayer>();
		return player;
	}

	[Fact]
	public void ArmMovement_FallsLandsPushesAndDrawsHeldHands()
	{
		host.Execute("teleport 0 2 0");
		Frames(40);
		// After falling from y 2 the body settles at -0.03, not exactly 0.
		Assert.Equal(-0.03f, Body.y, 0.01f);
		// Pushing down into the floor lifts the body; the hand is drawn where it is held
		host.Execute("left -0.25 0.2 0.3");
		host.Frame();
		Assert.True(Body.y > 0.3f);
		// The world position of the held hand stays at y 0.1 while the body rises above 0.3.
		Assert.Equal(0.1f, LeftHand.y, 0.01f);
	}

	[Fact]
	public void ArmMovement_BothHandsOnSlideBySlideFactor()
	{
		Plugin.VelocityLimit.Value = 100f;
		Plugin.SlideFactor.Value = 1f;
		host.Execute("run 2", "left -0.25 0.4 0.3", "right 0.25 0.4 0.3", "run 3");
		// With both hands holding and SlideFactor at 1, the left hand stays at x -0.25 until it is
		// dragged.
		Assert.Equal(-0.25f, LeftHand.x, 0.01f);
		// Dragged down and out along the floor, the left hand slides with the other holding on
		host.Execute("left -0.55 0.1 0.3", "run 1");
		Assert.True(LeftHand.x < -0.3f);
	}

	[Fact]
	public void ArmMovement_AHandFarBehindLetsGoWhenTheHeadSeesIt()
	{
		// The left hand holds the ledge's top from in front of it
		host.Execute("teleport 0 0 0.55", "run 2", "left -0.25 1.9 0.3", "run 2", "left -0.25 1.9 0.8", "run 2", "left -0.25 1.55 0.8", "run 2");
		// The hand rests at y 1.1 on the ledge's top, though the command asked for 1.55.
		Assert.Equal(1.1f, LeftHand.y, 0.01f);
		// A ceiling keeps the body from following the hand, which is pulled down past the ledge's edge
		GameObject ceiling = new GameObject("Ceiling") { layer = 8 };
		ceiling.transform.position = Body + new Vector3(0f, 1.6f, -0.5f);
		ceiling.AddComponent<BoxCollider>().size = new Vector3(4f, 0.7f, 1f);
		host.Execute("left -0.25 0.7 -0.2", "run 1");
		// The hand ends near z 0.4, where it let go.
		Assert.Equal(0.4f, LeftHand.z, 0.05f);
	}

	[Fact]
	public void Throw_FastPushThrowsTheBodyCappedByMaxJumpSpeed()
	{
		Plugin.MaxJumpSpeed.Value = 2f;
		host.Execute("run 2", "left -0.25 0.2 0.3", "run 2");
		// Height change over one frame divided by FrameTime gives the body's vertical speed after
		// the throw.
		float before = Body.y;
		host.Frame();
		// One frame of gravity after the throw at 2 m/s leaves about 1.2 m/s
		Assert.InRange((Body.y - before) / Host.FrameTime, 0.8f, 1.6f);
	}

	[Fact]
	public void GameMove_KeepsExternalForcesAndStickInputOnlyWithStickWalking()
	{
		Frames(2);
		// Stick input pushes +3 along x and external forces push -3 along z.
		host.Execute("set moveInput 3 0 0", "set externalForces 0 0 -3");
		Frames(45);
		Assert.True(Motor.Active);
		Assert.Equal(0f, Body.x, 0.01f);
		// After 45 frames the external force has moved the body 1.5 m along -z, while the stick
		// input moved it not at all.
		Assert.Equal(-1.5f, Body.z, 0.1f);
		Plugin.StickWalking.Value = true;
		Frames(45);
		// With StickWalking on, the same 45 frames of stick input carry the body 1.5 m along x
		// while it stays on the floor.
		Assert.Equal(1.5f, Body.x, 0.1f);
		Assert.Equal(-0.03f, Body.y, 0.01f);
	}

	[Fact]
	public void Teleport_LeavesThePlayerThereWithHandsReset()
	{
		Frames(2);
		// The left hand holds the floor
		host.Execute("left -0.25 0.2 0.3");
		Frames(2);
		host.Execute("teleport 3 0 -2");
		Frames(10);
		Assert.Equal(3f, Body.x, 0.01f);
		Assert.Equal(-2f, Body.z, 0.01f);
		// The hand held on the old floor is reset to within 0.5 m of the new spot, not left
		// behind.
		Assert.Equal(3f, LeftHand.x, 0.5f);
	}

	[Fact]
	public void ModeSwitch_LongCrouchFlipsOnceShowsTipAndStandsUp()
	{
		Frames(2);
		// A player already crouching must be stood up when the mode flips.
		Player.isCrouching = true;
		host.Execute("crouch on");
		Frames(200);
		Assert.False(Motor.Active);
		Assert.False(Player.isCrouching);
		Assert.Equal(1, Count("Tip: GorillaCompany: Normal VR movement"));
		host.Execute("crouch off", "menu on", "crouch on");
		Frames(100);
		// Crouching again after the menu, the tip's total count stays at 1, so it is not shown a
		// second time.
		Assert.Equal(1, Count("Tip: GorillaCompany"));
	}

	[Fact]
	public void Body_LegsViewHeightCapsuleCrouchAndReach()
	{
		Transform thigh = Player.transform.Find("ScavengerModel").Find("thigh.L");
		Frames(2);
		// The legs are hidden by shrinking the thigh to 0.01, and disabling the plug-in puts the
		// scale back to 1.
		Assert.Equal(0.01f, thigh.localScale.x);
		Assert.Equal(1.1f, Player.gameplayCamera.transform.position.y - Body.y, 0.01f);
		Assert.True(Player.thisController.height <= 1.2f);
		// Standing 0.2 m taller for a second recalibrates
		host.Execute("head 1.8");
		Frames(95);
		// One measurement at the start and one after standing taller for 95 frames.
		Assert.Equal(2, Count("Height measured"));
		Assert.Equal(1.1f, Player.gameplayCamera.transform.position.y - Body.y, 0.01f);
		host.Execute("left 3 1.8 0");
		Plugin.AutoCrouch.Value = true;
		host.Frame();
		Assert.True(Player.isCrouching);
		// A target 3 m to the side is out of reach, so the hand stops 1.5 m from the camera.
		Assert.Equal(1.5f, (LeftHand - Player.gameplayCamera.transform.position).magnitude, 0.01f);
		Plugin.Enabled.Value = false;
		host.Frame();
		Assert.Equal(1f, thigh.localScale.x);
	}

	[Fact]
	public void Landing_HardFallHitsTheGroundOnlyWithFallDamage()
	{
		host.Execute("teleport 0 20 0");
		Frames(150);
		Assert.Contains("Landing effects: fall -3", output.ToString());
		Assert.Contains("fall damage", output.ToString());
		// A fall the game began lands as hard under another gravity as under the game's own
		Plugin.Gravity.Value = 9.5f;
		host.Execute("set isClimbingLadder true", "teleport 0 10 0", "run 40", "set isClimbingLadder false", "run 150");
		// Line endings are normalized, so the trailing newline matches on any platform and the
		// fall value must be exactly -28.5, not merely start with it.
		Assert.Contains("Landing effects: fall -28.5\n", output.ToString().ReplaceLineEndings("\n"));
		Plugin.FallDamage.Value = false;
		host.Execute("teleport 0 20 0");
		Frames(150);
		// With FallDamage off, the third drop adds no landing effects, so the count stays at 2.
		Assert.Equal(2, Count("Landing effects"));
	}

	[Fact]
	public void Noise_AGrabPlaysAFootstepAtMostEvery300ms()
	{
		Plugin.VelocityLimit.Value = 100f;
		string grab = "left -0.25 0.2 0.3", release = "left -0.25 1 0.3";
		// Grab, release and grab again inside two frames give one footstep; after 30 more frames a
		// new grab gives a second.
		host.Execute("run 2", grab, "run 1", release, "run 1", grab, "run 1");
		Assert.Equal(1, Count("Footstep"));
		host.Execute(release, "run 30", grab, "run 1");
		Assert.Equal(2, Count("Footstep"));
	}

	[Fact]
	public void HandOver_ALadderMidFallGoesToTheGameAndTheMenuResetsHands()
	{
		host.Execute("run 2", "teleport 0 5 0", "run 30", "set isClimbingLadder true", "run 1");
		Assert.False(Motor.Active);
		Assert.True(Player.fallValue < -9f);
		// After the game takes over, the controller's minimum move distance reads 0.001.
		Assert.Equal(0.001f, Player.thisController.minMoveDistance);
		host.Execute("set isClimbingLadder false", "teleport 0 0 0", "menu on", "run 2", "left -0.25 0.2 0.3", "run 1");
		Assert.True(Motor.Active);
		// Opening the menu puts the left hand target back at its local origin, and a later grab
		// does not move it.
		Assert.Equal(Vector3.zero, host.Rig.LeftHandVRTarget.localPosition);
		Assert.True(Body.y < 0f);
	}

	[Fact]
	public void FramesOfReference_PlatformCarriesHeldHandsAndSnapTurnTurnsVelocity()
	{
		Plugin.VelocityLimit.Value = 100f;
		// The body starts at x 6 with the left hand at 5.75, and 45 frames on the platform moving
		// along x carry both 0.5 m, to 6.5 and 6.25.
		host.Execute("teleport 6 0.5 0", "ride on", "run 2", "left -0.25 0.5 0.3", "run 2", "platform 1 0 0", "run 45");
		Assert.Equal(6.25f, LeftHand.x, 0.05f);
		Assert.Equal(6.5f, Body.x, 0.05f);
		// A throw forward, then a quarter snap turn in flight
		Plugin.VelocityLimit.Value = 0.4f;
		host.Execute("ride off", "left -0.25 1 0.3", "teleport 0 0 -5", "run 2", "left -0.25 0.2 0.8", "run 1", "left -0.25 0.2 -0.6", "run 1", "left -0.25 1 0.3", "turn 90", "run 1");
		Vector3 before = Body;
		host.Frame();
		// After the quarter turn, the body's step along x is more than five times its step along
		// z, so the velocity turned with the view.
		Assert.True(Body.x - before.x > 5f * Math.Abs(Body.z - before.z));
	}
}
