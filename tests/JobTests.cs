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
	private readonly StringWriter output = new StringWriter();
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

	private void Frames(int count)
	{
		for (int i = 0; i < count; i++)
			host.Frame();
	}

	private int Count(string text) => output.ToString().Split(text).Length - 1;

	[Fact]
	public void Load_BindsSettingsFromTheConfigFileAndAppliesPatches()
	{
		string path = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, "[Movement]\n# Gravity = 5\nGravity = 20\n[General]\nStickWalking = true\n");
		try
		{
			new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
			host = new Host();
		}
		finally
		{
			File.Delete(path);
		}
		Assert.Equal(20f, Plugin.Gravity.Value);
		Assert.True(Plugin.StickWalking.Value);
		Assert.Equal(1.1f, Plugin.ViewHeight.Value);
		Assert.Contains("Harmony patches applied", output.ToString());
		Assert.EndsWith("GorillaCompany loaded", output.ToString().Trim().Split('\n')[^1].Trim());
	}

	[Fact]
	public void Attach_OnlyTheLocalVRPlayerGetsAWorkingMotor()
	{
		PlayerControllerB other = NewPlayer("Other", true);
		Frames(2);
		Assert.True(Motor.Active);
		Assert.Null(other.GetComponent<GorillaMotor>());
		StartOfRound.Instance.localPlayerController = NewPlayer("Flat", false);
		host.Frame();
		Assert.Null(StartOfRound.Instance.localPlayerController.GetComponent<GorillaMotor>());
		// An LCVR rig without hand targets
		PlayerControllerB broken = NewPlayer("Broken", true);
		typeof(VRPlayer).GetProperty(nameof(VRPlayer.LeftHandVRTarget)).SetValue(broken.GetComponent<VRPlayer>(), null);
		StartOfRound.Instance.localPlayerController = broken;
		host.Frame();
		Assert.False(broken.GetComponent<GorillaMotor>().enabled);
		Assert.Contains("hand targets not found", output.ToString());
	}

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
	public void GameMove_KeepsExternalForcesAndStickInputOnlyWithStickWalking()
	{
		Frames(2);
		host.Execute("set moveInput 3 0 0", "set externalForces 0 0 -3");
		Frames(45);
		Assert.True(Motor.Active);
		Assert.Equal(0f, Body.x, 0.01f);
		Assert.Equal(-1.5f, Body.z, 0.1f);
		Plugin.StickWalking.Value = true;
		Frames(45);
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
		Assert.Equal(3f, LeftHand.x, 0.5f);
	}
}
