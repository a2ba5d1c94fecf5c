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
			host = new Host();
		}
		finally
		{
			File.Delete(path);
		}
		Assert.Equal(20f, Plugin.Gravity.Value);
		Assert.True(Plugin.StickWalking.Value);
		Assert.Equal(1.1f, Plugin.ViewHeight.Value);
		Assert.EndsWith("GorillaCompany loaded", output.ToString().Trim().Split('\n')[^1].Trim());
	}
}
