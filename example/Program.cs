// The start program: it does the engine's part for the scripts in src/ on the engine stand-in in
// stubs/. It builds the main scene in code, as the scene file would hold it, runs the frame loop
// and hands on typed input, one command a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

public class Game
{
	private readonly List<Area3D> landing = new();
	private StaticBody3D? floor;
	private int frame;

	public Game()
	{
		Tree = new SceneTree(BuildMainScene);
	}

	public SceneTree Tree { get; }
	public bool Running { get; private set; } = true;

	public T? Find<T>(string path) where T : class => Tree.CurrentScene?.GetNodeOrNull<T>(path);

	// Name, position, mass, linear and angular damping of each body of a ragdoll. The torso stands
	// where its height controller rests over the calves, so that a ragdoll left alone stays put.
	private static readonly (string Name, Vector3 At, float Mass, float LinearDamp, float AngularDamp)[] Bodies =
	{
		("Torso", new(0, 0.45f + 0.95f * 0.9f, 0), 30, 0, 2),
		("Head", new(0, 1.9f, 0), 5, 0, 0),
		("Hips", new(0, 0.95f, 0), 10, 0, 0),
		("RightArm", new(-0.35f, 1.45f, 0), 3, 0, 0),
		("RightForearm", new(-0.35f, 1.1f, 0), 5, 3, 0),
		("RightLeg", new(-0.15f, 0.8f, 0), 5, 0, 0),
		("RightCalf", new(-0.15f, 0.45f, 0), 5, 15, 5),
		("LeftArm", new(0.35f, 1.45f, 0), 3, 0, 0),
		("LeftForearm", new(0.35f, 1.1f, 0), 5, 3, 0),
		("LeftLeg", new(0.15f, 0.8f, 0), 5, 0, 0),
		("LeftCalf", new(0.15f, 0.45f, 0), 5, 15, 5),
	};

	private Node BuildMainScene()
	{
		landing.Clear();
		Node3D scene = new() { Name = "sceneRoot" };
		scene.AddChild(floor = new StaticBody3D { Name = "Floor" });

		ActiveRagdoll player = Ragdoll(scene, new ActiveRagdoll(), "ActiveRagdoll", new(0, 0, 0), 0.5f);
		Node3D pivot = Add(player, player, new Node3D { Name = "CameraPivot", Position = new(0, 1.3f, 0) });
		SpringArm3D arm = Add(player, pivot, new SpringArm3D { Name = "SpringArm3D" });
		Add(player, arm, new Camera3D { Name = "PlayerCamera", Position = new(0, 0, 4) });
		Add(player, player.GetNode("RightForearm"), new Area3D { Name = "RightFist", Position = new(0, -0.2f, 0) });
		Add(player, player.GetNode("LeftForearm"), new Area3D { Name = "LeftFist", Position = new(0, -0.2f, 0) });

		CivilianRagdoll civilian = Ragdoll(scene, new CivilianRagdoll(), "CivilianRagdoll", new(3, 0, -3), 0.2f);
		Add(civilian, civilian, new AudioStreamPlayer3D { Name = "myHurth" });

		OldmanRagdoll oldman = Ragdoll(scene, new OldmanRagdoll(), "OldmanRagdoll", new(0, 0, -14), 0.2f);
		Add(oldman, oldman, new AudioStreamPlayer3D { Name = "myHurth" });
		Add(oldman, oldman, new AudioStreamPlayer3D { Name = "hi" });
		return scene;
	}

	private T Ragdoll<T>(Node scene, T ragdoll, string name, Vector3 at, float yaw) where T : Node3D
	{
		ragdoll.Name = name;
		ragdoll.Position = at;
		scene.AddChild(ragdoll);
		foreach (var body in Bodies)
		{
			// There are no gravity, floor or joints here: the torso and the calves are held upright,
			// and the calves on the floor, as those would hold them.
			bool upright = body.Name is "Torso" || body.Name.EndsWith("Calf");
			Add(ragdoll, ragdoll, new RigidBody3D
			{
				Name = body.Name, Position = body.At, Mass = body.Mass, LinearDamp = body.LinearDamp, AngularDamp = body.AngularDamp,
				AxisLockLinearY = body.Name.EndsWith("Calf"), AxisLockAngularX = upright, AxisLockAngularZ = upright,
			});
		}
		// Turned a little, so that it never faces exactly away from where it goes.
		ragdoll.GetNode<Node3D>("Torso").Rotation = new(0, yaw, 0);
		landing.Add(Add(ragdoll, ragdoll.GetNode("RightCalf"), new Area3D { Name = "RightFoot", Position = new(0, -0.35f, 0) }));
		landing.Add(Add(ragdoll, ragdoll.GetNode("LeftCalf"), new Area3D { Name = "LeftFoot", Position = new(0, -0.35f, 0) }));
		Add(ragdoll, ragdoll, new Timer { Name = "AttackTimer", WaitTime = ragdoll is ActiveRagdoll ? 0.5 : 2, OneShot = true });
		Add(ragdoll, ragdoll, new Timer { Name = "JumpTimer", WaitTime = 1, OneShot = true });
		Add(ragdoll, ragdoll, new MeshInstance3D { Name = "debugCube" });
		Add(ragdoll, ragdoll, new MeshInstance3D { Name = "debugSphere" });
		return ragdoll;
	}

	// Adds a node and assigns it to the ragdoll's export of the same name, if it has one.
	private static T Add<T>(Node ragdoll, Node parent, T node) where T : Node
	{
		parent.AddChild(node);
		ragdoll.Set(node.Name, node);
		return node;
	}

	// The physics engine would report the feet resting on the floor in a new scene's first frame.
	private void Land()
	{
		foreach (Area3D foot in landing)
		{
			foot.EmitSignal("body_entered", floor);
		}
		landing.Clear();
	}

	/// <summary>Runs one typed line and returns what it prints, if anything.</summary>
	public string? Do(string line)
	{
		string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		try
		{
			switch (word.Length > 0 ? word[0] : null)
			{
				case null:
					return null;
				case "press" when word.Length == 2:
					Input.ActionPress(word[1]);
					return null;
				case "release" when word.Length == 2:
					Input.ActionRelease(word[1]);
					return null;
				case "mouse" when word.Length == 3:
					Input.ParseInputEvent(new InputEventMouseMotion { ScreenRelative = new(Number(word[1]), Number(word[2])) });
					return null;
				case "touch" or "leave" when word.Length == 3:
					Typed(word[1]).EmitSignal(word[0] == "touch" ? "body_entered" : "body_exited", Typed(word[2]));
					return null;
				case "rebore" when word.Length == 4:
					ActiveRagdoll player = Find<ActiveRagdoll>("ActiveRagdoll") ?? throw new FormatException("no player");
					player.Rebore(int.Parse(word[1]), int.Parse(word[2]), int.Parse(word[3]));
					return null;
				case "run" when word.Length == 2:
					for (int n = int.Parse(word[1]); n > 0 && Running; n--)
					{
						Land();
						frame++;
						Running = Tree.Iteration();
					}
					return Status();
			}
		}
		catch (FormatException e)
		{
			return $"cannot read \"{line}\": {e.Message}";
		}
		return $"cannot read \"{line}\"";
	}

	// A node path as typed: the whole path, or a ragdoll and the name of one of its parts
	// ("ActiveRagdoll/RightFist").
	private Node Typed(string path) =>
		Find<Node>(path) ?? Find<Node>(path.Split('/')[0])?.FindChild(path.Split('/')[^1]) ?? throw new FormatException("no node " + path);

	private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

	public string Status()
	{
		Node scene = Tree.CurrentScene!;
		string status = $"frame {frame} | scene {(scene.SceneFilePath != "" ? scene.SceneFilePath : scene.Name)}";
		if (Find<ActiveRagdoll>("ActiveRagdoll") is ActiveRagdoll p)
		{
			status += FormattableString.Invariant(
				$" | torso {p.Torso!.GlobalPosition} vel {p.Torso.LinearVelocity} | forearms {p.RightForearm!.LinearVelocity.Length():0.0} {p.LeftForearm!.LinearVelocity.Length():0.0}") +
				FormattableString.Invariant(
				$" | health {p.health}/{p.maxHealth} strength {p.Strength} jump {p.jumpForce} run {p.runSpeed} | yaw {Find<Node3D>("ActiveRagdoll/CameraPivot")!.Rotation.Y:0.00} pitch {Find<Node3D>("ActiveRagdoll/CameraPivot/SpringArm3D")!.Rotation.X:0.00}");
			status += Enemy("civilian", Find<CivilianRagdoll>("CivilianRagdoll")?.enemyHealth, "CivilianRagdoll", p);
			status += Enemy("oldman", Find<OldmanRagdoll>("OldmanRagdoll")?.enemyHealth, "OldmanRagdoll", p);
			if (Find<AudioStreamPlayer3D>("OldmanRagdoll/hi") is { Playing: true } hi)
			{
				status += FormattableString.Invariant($" hi playing at {hi.GetPlaybackPosition():0.00} s");
			}
		}
		return status;
	}

	private string Enemy(string label, float? health, string name, ActiveRagdoll player)
	{
		if (Find<Node3D>(name + "/Torso") is not Node3D torso)
		{
			return $" | {label} gone";
		}
		return FormattableString.Invariant(
			$" | {label} {health} at {torso.GlobalPosition} distance {(torso.GlobalPosition - player.Torso!.GlobalPosition).Length():0.00}");
	}

	public static void Main()
	{
		Game game = new();
		Console.WriteLine(game.Status());
		string? line;
		while (game.Running && (line = Console.ReadLine()) != null)
		{
			string? output = game.Do(line);
			if (output != null)
			{
				Console.WriteLine(output);
			}
		}
	}
}
