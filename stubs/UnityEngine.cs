/*
 * Stand-in for the Unity engine, which no registry here serves: only the members that the plug-in
 * and its host program call. Engine.Step plays one frame the way Unity does (every enabled
 * behaviour's Update, then LateUpdate, with Time set). Casts and CharacterController.Move do real
 * geometry against the enabled axis-aligned box colliders. Rotations are kept as local Euler
 * angles; localScale is only stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public struct Vector3
{
	public float x, y, z;

	public Vector3(float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static Vector3 zero => new Vector3(0f, 0f, 0f);
	public static Vector3 one => new Vector3(1f, 1f, 1f);
	public static Vector3 up => new Vector3(0f, 1f, 0f);
	public static Vector3 down => new Vector3(0f, -1f, 0f);

	public float this[int i]
	{
		// Any index other than 0 or 1 gives z here, while Unity throws for an index outside 0 to
		// 2.
		get => i == 0 ? x : i == 1 ? y : z;
		set
		{
			if (i == 0) x = value;
			else if (i == 1) y = value;
			else z = value;
		}
	}

	public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
	public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	/// <summary>
	/// A zero normal gives NaN here, whereas Unity returns the vector unchanged.
	/// </summary>
	public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / Dot(normal, normal));
	public static Vector3 ClampMagnitude(Vector3 v, float max) => v.magnitude > max ? v.normalized * max : v;

	public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
	{
		Vector3 delta = target - current;
		return delta.magnitude <= maxDelta ? target : current + delta / delta.magnitude * maxDelta;
	}

	public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
	public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
	public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
	public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
	public override bool Equals(object other) => other is Vector3 v && this == v;
	public override int GetHashCode() => HashCode.Combine(x, y, z);
	public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion
{
	public float x, y, z, w;

	public Quaternion(float x, float y, float z, float w)
	{
		this.x = x;
		this.y = y;
		this.z = z;
		this.w = w;
	}

	public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

	// Unity's order: around z, then x, then y
	public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

	private static Quaternion Axis(float ax, float ay, float az, float degrees)
	{
		float half = degrees * MathF.PI / 360f;
		float s = MathF.Sin(half);
		return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
	}

	public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

	public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
		a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
		return new Vector3(r.x, r.y, r.z);
	}
}

public static class Mathf
{
	public static float Min(float a, float b) => MathF.Min(a, b);
	public static float Max(float a, float b) => MathF.Max(a, b);
	public static float Abs(float f) => MathF.Abs(f);
	public static float Sqrt(float f) => MathF.Sqrt(f);
	public static float Clamp(float value, float min, float max) => MathF.Max(min, MathF.Min(max, value));

	public static float DeltaAngle(float current, float target)
	{
		float delta = ((target - current) % 360f + 360f) % 360f;
		return delta > 180f ? delta - 360f : delta;
	}
}

public static class Time
{
	public static float deltaTime;
	public static float time;
}

// The host's side of the engine: frames and the scene
public static class Engine
{
	internal static readonly List<GameObject> Objects = new List<GameObject>();
	private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

	public static void Clear() => Objects.Clear();

	public static void Step(float dt)
	{
		Time.deltaTime = dt;
		Time.time += dt;
		MonoBehaviour[] behaviours = Objects.SelectMany(o => o.Components).OfType<MonoBehaviour>()
			.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();
		// Only Update and LateUpdate are sent, each to every enabled behaviour in turn; Unity also
		// sends Start, FixedUpdate and other messages, which this engine never calls.
		foreach (string message in new[] { "Update", "LateUpdate" })
			foreach (MonoBehaviour behaviour in behaviours)
				if (behaviour.enabled)
					Send(behaviour, message);
	}

	internal static void Send(Component component, string message)
	{
		Type type = component.GetType();
		if (!Messages.TryGetValue((type, message), out MethodInfo method))
			Messages[(type, message)] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
		method?.Invoke(component, null);
	}
}

[AttributeUsage(AttributeTargets.Class)]
public class DefaultExecutionOrder : Attribute
{
	public readonly int order;
	public DefaultExecutionOrder(int order) => this.order = order;
}

public class Object
{
	public virtual string name { get; set; }
}

public class GameObject : Object
{
	internal readonly List<Component> Components = new List<Component>();
	public int layer;
	public Transform transform { get; }

	public GameObject(string name)
	{
		this.name = name;
		transform = AddComponent<Transform>();
		Engine.Objects.Add(this);
	}

	public T AddComponent<T>() where T : Component, new()
	{
		T component = new T { gameObject = this };
		Components.Add(component);
		Engine.Send(component, "Awake");
		return component;
	}

	public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
	public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
	public override string name { get => gameObject.name; set => gameObject.name = value; }
	public T GetComponent<T>() => gameObject.GetComponent<T>();
	public Component GetComponent(Type type) => gameObject.GetComponent(type);

	public T[] GetComponentsInChildren<T>(bool includeInactive)
	{
		List<T> found = new List<T>(gameObject.Components.OfType<T>());
		foreach (Transform child in transform.Children)
			found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
		return found.ToArray();
	}
}

public class Behaviour : Component
{
	public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
}

public class Camera : Behaviour
{
}

public class Transform : Component
{
	private Transform parentTransform;
	internal readonly List<Transform> Children = new List<Transform>();
	public Vector3 localPosition;
	public Vector3 localEulerAngles;
	public Vector3 localScale = Vector3.one;

	// Keeps the world position, as Unity does
	public Transform parent
	{
		get => parentTransform;
		// Only the position is kept here: localEulerAngles stays as it was, so the world rotation
		// changes with the new parent, whereas Unity keeps both.
		set
		{
			Vector3 world = position;
			parentTransform?.Children.Remove(this);
			parentTransform = value;
			value?.Children.Add(this);
			position = world;
		}
	}

	public Quaternion rotation => (parent == null ? Quaternion.identity : parent.rotation)
		* Quaternion.Euler(localEulerAngles.x, localEulerAngles.y, localEulerAngles.z);

	public Vector3 position
	{
		get => parent == null ? localPosition : parent.TransformPoint(localPosition);
		set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
	}

	public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
	public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
	public Vector3 TransformDirection(Vector3 v) => rotation * v;
	public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;

	/// <summary>
	/// This looks only at direct children by exact name, while Unity also accepts a path such as
	/// a/b.
	/// </summary>
	public Transform Find(string name) => Children.FirstOrDefault(c => c.name == name);

	public bool IsChildOf(Transform other)
	{
		for (Transform t = this; t != null; t = t.parent)
			if (t == other)
				return true;
		return false;
	}
}

[Flags]
public enum CollisionFlags
{
	None = 0,
	Sides = 1,
	Above = 2,
	Below = 4,
}

public enum QueryTriggerInteraction
{
	UseGlobal,
	Ignore,
	Collide,
}

public struct RaycastHit
{
	public Vector3 point;
	public Vector3 normal;
	public float distance;
	public Collider collider;
}

public class Collider : Component
{
	public bool enabled = true;
}

// Axis-aligned: the transform's rotation is not applied
public class BoxCollider : Collider
{
	public Vector3 center;
	public Vector3 size = Vector3.one;

	internal Vector3 Min => transform.position + center - size / 2f;
	internal Vector3 Max => transform.position + center + size / 2f;
}

public static class Physics
{
	private const float Epsilon = 1e-4f;

	public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
	{
		int count = 0;
		foreach (BoxCollider box in Boxes(layerMask))
			if (count < results.Length && Cast(box, origin, radius, direction, maxDistance, out RaycastHit hit))
				results[count++] = hit;
		return count;
	}

	/// <summary>
	/// A ray that starts inside a box hits it at distance 0 here, whereas Unity's raycasts do not
	/// detect a collider that contains the origin.
	/// </summary>
	public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
		=> SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, query);

	internal static IEnumerable<BoxCollider> Boxes(int layerMask) => Engine.Objects
		.Where(o => (layerMask & (1 << o.layer)) != 0).SelectMany(o => o.Components).OfType<BoxCollider>().Where(b => b.enabled);

	// A ray against the box grown by the radius; a cast that starts inside reports distance 0
	private static bool Cast(BoxCollider box, Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
	{
		hit = new RaycastHit { collider = box };
		// Growing the box by the radius on each axis gives it square corners, so a sphere hits
		// near a box edge sooner than in Unity's true sphere cast.
		Vector3 min = box.Min - Vector3.one * radius;
		Vector3 max = box.Max + Vector3.one * radius;
		float near = float.NegativeInfinity;
		float far = float.PositiveInfinity;
		int axis = -1;
		for (int i = 0; i < 3; i++)
		{
			if (MathF.Abs(direction[i]) < 1e-8f)
			{
				if (origin[i] < min[i] || origin[i] > max[i])
					return false;
				continue;
			}
			// Distances are measured in units of the direction's length, while Unity measures them
			// in metres whatever the direction's length.
			float t1 = (min[i] - origin[i]) / direction[i];
			float t2 = (max[i] - origin[i]) / direction[i];
			if (MathF.Min(t1, t2) > near)
			{
				near = MathF.Min(t1, t2);
				axis = i;
			}
			far = MathF.Min(far, MathF.Max(t1, t2));
		}
		if (near > far || far < 0f || near > maxDistance)
			return false;
		// For a cast that starts inside, the point is the cast's origin, whereas Unity gives the
		// zero vector there.
		if (near <= 0f)
		{
			hit.point = origin;
			hit.normal = -direction;
			return true;
		}
		Vector3 normal = Vector3.zero;
		normal[axis] = -MathF.Sign(direction[axis]);
		hit.normal = normal;
		hit.distance = near;
		hit.point = origin + direction * near - normal * radius;
		return true;
	}

	// How far the body box may travel along one axis before touching a box
	internal static float Allowed(Vector3 min, Vector3 max, int axis, float motion)
	{
		float allowed = motion;
		foreach (BoxCollider box in Boxes(~0))
		{
			Vector3 bmin = box.Min, bmax = box.Max;
			bool overlaps = true;
			for (int i = 0; i < 3; i++)
				if (i != axis && (max[i] <= bmin[i] + Epsilon || min[i] >= bmax[i] - Epsilon))
					overlaps = false;
			if (!overlaps)
				continue;
			if (motion > 0f && max[axis] <= bmin[axis] + Epsilon)
				allowed = MathF.Min(allowed, MathF.Max(0f, bmin[axis] - max[axis]));
			else if (motion < 0f && min[axis] >= bmax[axis] - Epsilon)
				allowed = MathF.Max(allowed, MathF.Min(0f, bmax[axis] - min[axis]));
		}
		return allowed;
	}
}

// The body is a box of the capsule's radius and height
public class CharacterController : Collider
{
	public float height = 2f;
	/// <summary>
	/// Unity's own defaults are a radius of 0.5 and a centre at zero.
	/// </summary>
	public float radius = 0.4f;
	public Vector3 center = new Vector3(0f, 1f, 0f);
	public float minMoveDistance = 0.001f;
	public Vector3 velocity { get; private set; }

	public CollisionFlags Move(Vector3 motion)
	{
		if (motion.magnitude < minMoveDistance)
			return CollisionFlags.None;
		Vector3 start = transform.position;
		CollisionFlags flags = CollisionFlags.None;
		// The controller moves along y, then x, then z, each axis clamped on its own, so unlike
		// Unity there is no sliding along slopes, no step offset and no skin width.
		foreach (int axis in new[] { 1, 0, 2 })
		{
			Vector3 half = new Vector3(radius, height / 2f, radius);
			Vector3 middle = transform.position + center;
			float allowed = Physics.Allowed(middle - half, middle + half, axis, motion[axis]);
			if (allowed != motion[axis])
				flags |= axis != 1 ? CollisionFlags.Sides : motion[axis] < 0f ? CollisionFlags.Below : CollisionFlags.Above;
			Vector3 step = Vector3.zero;
			step[axis] = allowed;
			transform.position += step;
		}
		velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
		return flags;
	}
}
