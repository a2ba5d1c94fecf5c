/*
 * Stand-in for the LCVR mod's player rig, which no registry here serves: a rig origin at the
 * player's feet (not a child of the player) holding the gameplay camera as the head and two
 * controllers, each with a hand target. The host moves the head and the controllers in the rig.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LCVR.Player;

public class VRPlayer : MonoBehaviour
{
	public Transform head;
	public float cameraFloorOffset;
	public float crouchOffset;
	public Transform LeftHandVRTarget { get; private set; }
	public Transform RightHandVRTarget { get; private set; }
	private PlayerControllerB player;
	private Transform origin;

	private void Awake()
	{
		player = GetComponent<PlayerControllerB>();
		origin = new GameObject("XR Origin").transform;
		origin.position = transform.position;
		head = player.gameplayCamera.transform;
		head.parent = origin;
		LeftHandVRTarget = Controller("Left");
		RightHandVRTarget = Controller("Right");
	}

	private Transform Controller(string side)
	{
		Transform controller = new GameObject(side + " Controller").transform;
		controller.parent = origin;
		Transform target = new GameObject(side + " Hand Target").transform;
		target.parent = controller;
		return target;
	}

	// The origin follows the feet and keeps its own yaw
	private void Update() => origin.position = player.transform.position + Vector3.up * (cameraFloorOffset + crouchOffset);
}
