/*
 * Stand-in for Unity's Input System, which no registry here serves: named actions that the host
 * presses and releases.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public class PlayerInput : MonoBehaviour
{
	public readonly InputActionAsset actions = new InputActionAsset();
}

public class InputActionAsset
{
	private readonly List<InputAction> list = new List<InputAction>();

	public InputAction AddAction(string name)
	{
		InputAction action = new InputAction(name);
		list.Add(action);
		return action;
	}

	public InputAction FindAction(string name, bool throwIfNotFound)
	{
		InputAction action = list.Find(a => a.name == name);
		if (action == null && throwIfNotFound)
			throw new ArgumentException($"No action named '{name}'");
		return action;
	}
}

public class InputAction
{
	public readonly string name;
	// Set by the host while the button is held
	public bool pressed;

	public InputAction(string name) => this.name = name;

	public bool IsPressed() => pressed;
}
