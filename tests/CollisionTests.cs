// GorillaCollision's rules against the example's level: the wall's face lies at z 4
using System;
using System.IO;
using GorillaCompany.Example;
using UnityEngine;
using Xunit;

namespace GorillaCompany.Tests;

public class CollisionTests
{
	private readonly Host host;

	public CollisionTests()
	{
		// Console output goes to a discarded writer, so the host's log lines stay out of the test
		// output.
		Console.SetOut(new StringWriter());
		new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
		host = new Host();
	}

	[Fact]
	public void Sweep_StopsARadiusOffAWallAndReportsAClearPath()
	{
		// From z 3.5 with radius 0.1 the sphere meets the wall face at z 4, so the sweep returns
		// true and stops at 4 - 0.1 = 3.9.
		Assert.True(GorillaCollision.Sweep(new Vector3(0f, 2f, 3.5f), 0.1f, new Vector3(0f, 0f, 1f), true, out Vector3 end));
		Assert.Equal(3.9f, end.z, 0.01f);
		// Moving away hits nothing, so the sweep returns false and leaves end at zero.
		Assert.False(GorillaCollision.Sweep(new Vector3(0f, 2f, 3.5f), 0.1f, new Vector3(0f, 0f, -1f), true, out end));
		Assert.Equal(Vector3.zero, end);
	}

	[Fact]
	public void Sweep_SkipsZeroDistanceHitsAndThePlayersOwnColliders()
	{
		// Starting inside the ledge
		Assert.False(GorillaCollision.Sweep(new Vector3(0f, 0.5f, 2f), 0.1f, new Vector3(0f, 0f, 0.3f), true, out _));
		// Once the platform counts as the player's own, the sweep across it reports no hit.
		GorillaCollision.Self = host.Platform;
		Assert.False(GorillaCollision.Sweep(new Vector3(4f, 0.25f, 0f), 0.1f, new Vector3(2f, 0f, 0f), true, out _));
	}
}
