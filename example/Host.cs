/*
 * Does the host's part and no more: creates the plug-in as BepInEx does, the game's singletons, a
 * small level of box colliders and the local VR player, then plays frames at 90 fps from lines
 * that stand for the VR runtime and the player.
 */
using System;
using System.Globalization;
using System.Reflection;
using GameNetcodeStuff;
using LCVR.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GorillaCompany.Example;

/// <summary>
/// The constructor builds the scene once; after that, Execute turns text lines into changes to the
/// rig, inputs and player fields, and the run command steps frames. platformVelocity and frame
/// carry over from one line to the next.
/// </summary>
public class Host
{
	public const float FrameTime = 1f / 90f;
	/// <summary>
	/// Every level box is put on this layer, and the round's mask holds only this layer's bit (1
	/// &lt;&lt; 8 = 256), so a query with that mask sees the boxes but not the player body, which
	/// keeps the default layer 0.
	/// </summary>
	private const int LevelLayer = 8;

	public readonly PlayerControllerB Player;
	public readonly VRPlayer Rig;
	public readonly Transform Platform;
	private readonly InputAction crouch;
	private readonly QuickMenuManager menu;
	private Vector3 platformVelocity;
	private int frame;

	public Host()
	{
		// Each GameObject adds itself to the engine's list when it is built, so clearing first
		// keeps an earlier Host's objects out of this one's frames and casts.
		Engine.Clear();
		// The plug-in comes first because AddComponent runs its Awake at once, so the config is
		// bound and PlayerControllerB is patched before the player exists.
		new GameObject("BepInEx_Manager").AddComponent<Plugin>();
		StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
		round.collidersAndRoomMaskAndDefault = 1 << LevelLayer;
		new GameObject("HUDManager").AddComponent<HUDManager>();
		GameObject settings = new GameObject("IngamePlayerSettings");
		// PlayerInput must be added before IngamePlayerSettings, whose Awake looks it up with
		// GetComponent.
		crouch = settings.AddComponent<PlayerInput>().actions.AddAction("Crouch");
		settings.AddComponent<IngamePlayerSettings>();
		menu = new GameObject("QuickMenuManager").AddComponent<QuickMenuManager>();
		// Positions are centres and sizes are full extents: the floor's top is at y 0, the wall's
		// near face at z 4, the ledge's top at y 1 between z 1 and 3, and the platform's top at y
		// 0.5 between x 5 and 7.
		Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
		Box("Wall", new Vector3(0f, 2f, 4.5f), new Vector3(40f, 4f, 1f));
		Box("Ledge", new Vector3(0f, 0.5f, 2f), new Vector3(4f, 1f, 2f));
		Platform = Box("Platform", new Vector3(6f, 0.25f, 0f), new Vector3(2f, 0.5f, 2f));
		GameObject body = new GameObject("Player");
		// Order matters here: PlayerControllerB's Awake caches this controller, and VRPlayer's
		// Awake takes the camera that PlayerControllerB's Awake creates.
		body.AddComponent<CharacterController>();
		Player = body.AddComponent<PlayerControllerB>();
		Player.quickMenuManager = menu;
		round.localPlayerController = Player;
		Rig = body.AddComponent<VRPlayer>();
		Execute("head 1.6", "left -0.25 1 0.3", "right 0.25 1 0.3");
	}

	private static Transform Box(string name, Vector3 center, Vector3 size)
	{
		GameObject box = new GameObject(name) { layer = LevelLayer };
		box.transform.position = center;
		box.AddComponent<BoxCollider>().size = size;
		return box.transform;
	}

	/// <summary>
	/// A bad number, a missing word or an unknown command only prints an error, and the next line
	/// still runs; any other exception escapes.
	/// </summary>
	public void Execute(params string[] lines)
	{
		foreach (string line in lines)
		{
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0 || words[0].StartsWith("#"))
				continue;
			try
			{
				Run(words);
			}
			catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
			{
				Console.WriteLine($"error: {line} ({e.Message})");
			}
		}
	}

	private void Run(string[] words)
	{
		Transform origin = Rig.head.parent;
		switch (words[0])
		{
			case "left":
				// This sets the hand target's parent in rig-origin space, so turning the origin
				// swings the hands with it.
				Rig.LeftHandVRTarget.parent.localPosition = Vector(words, 1);
				break;
			case "right":
				Rig.RightHandVRTarget.parent.localPosition = Vector(words, 1);
				break;
			case "head":
				Rig.head.localPosition = new Vector3(0f, Number(words[1]), 0f);
				break;
			case "crouch":
				crouch.pressed = On(words[1]);
				break;
			case "menu":
				menu.isMenuOpen = On(words[1]);
				break;
			case "turn":
				origin.localEulerAngles += new Vector3(0f, Number(words[1]), 0f);
				break;
			case "teleport":
				Player.TeleportPlayer(Vector(words, 1));
				break;
			case "ride":
				// The parent setter keeps the world position, so the body does not jump now and
				// later moves with the platform.
				Player.transform.parent = On(words[1]) ? Platform : null;
				break;
			case "platform":
				platformVelocity = Vector(words, 1);
				break;
			case "set":
				Set(words[1], words[2..]);
				break;
			case "run":
				// A count of zero or less runs no frame but still prints the status line, which
				// shows active False while there is no motor.
				for (int i = int.Parse(words[1], CultureInfo.InvariantCulture); i > 0; i--)
					Frame();
				GorillaMotor motor = Player.GetComponent<GorillaMotor>();
				Console.WriteLine($"frame {frame}: body {Player.transform.position} active {motor != null && motor.Active} " +
					$"left {Rig.LeftHandVRTarget.position} right {Rig.RightHandVRTarget.position} fall {Player.fallValue.ToString("F1", CultureInfo.InvariantCulture)}");
				break;
			default:
				throw new ArgumentException("unknown command");
		}
	}

	public void Frame()
	{
		// The platform moves before the engine step, so that frame's behaviours see it at its new
		// place; a velocity of 0.9 m/s moves it 0.01 m per frame.
		Platform.position += platformVelocity * FrameTime;
		Engine.Step(FrameTime);
		frame++;
	}

	// Any public field of the player: a bool, a number or three numbers
	private void Set(string name, string[] value)
	{
		// GetField finds only public fields; for example, "set moveInput 1 0 0" sets walking input
		// to 1 m/s along x. A field that is not a bool, float or Vector3 is refused.
		FieldInfo field = typeof(PlayerControllerB).GetField(name) ?? throw new ArgumentException("no such field");
		field.SetValue(Player, field.FieldType == typeof(bool) ? bool.Parse(value[0])
			: field.FieldType == typeof(float) ? Number(value[0])
			: field.FieldType == typeof(Vector3) ? Vector(value, 0) : throw new ArgumentException("not settable"));
	}

	private static bool On(string word) => word == "on" || (word == "off" ? false : throw new FormatException("on or off"));
	private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
	private static Vector3 Vector(string[] words, int at) => new Vector3(Number(words[at]), Number(words[at + 1]), Number(words[at + 2]));
}
