// The player's mouse look, walk, jump, attack, quit, death and rebirth, played through the start
// program as a person types them.
using System;
using Godot;
using Xunit;

// The engine's input is global, as in Godot: one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PlayerTests
{
	/// <summary>
	/// xUnit builds a new instance of this class for every test, so each test starts from a freshly
	/// made game.
	/// </summary>
	private readonly Game game = new();

	/// <summary>
	/// Hands the lines to the game one at a time and strictly in order. A held key stays held
	/// across later "run" lines until its "release" line comes.
	/// </summary>
	internal static void Play(Game game, params string[] lines)
	{
		foreach (string line in lines)
		{
			game.Do(line);
		}
	}

	private void Play(params string[] lines) => Play(game, lines);
	/// <summary>
	/// The player is looked up again on every read rather than cached. After the scene reloads, a
	/// different ActiveRagdoll instance answers to this path.
	/// </summary>
	private ActiveRagdoll Player => game.Find<ActiveRagdoll>("ActiveRagdoll")!;
	private Vector3 Velocity => Player.Torso!.LinearVelocity;
	private float Yaw => game.Find<Node3D>("ActiveRagdoll/CameraPivot")!.Rotation.Y;
	private float Pitch => game.Find<Node3D>("ActiveRagdoll/CameraPivot/SpringArm3D")!.Rotation.X;

	[Fact]
	public void MouseMotionTurnsTheCameraCountingEveryEventOfAFrame()
	{
		// All three events fall in the same frame and are all counted. 30 pixels across give a yaw
		// of -0.3, and a net -20 down gives a pitch of 0.1.
		Play("mouse 10 0", "mouse 10 0", "mouse 10 -20", "run 1");
		Assert.Equal(-0.3f, Yaw, 4);
		Assert.Equal(0.1f, Pitch, 4);
		Assert.Equal(Player.Torso!.GlobalPosition, game.Find<Node3D>("ActiveRagdoll/CameraPivot")!.GlobalPosition);
	}

	[Fact]
	public void PitchIsClamped()
	{
		// 1000 pixels would turn far past straight down, so the pitch stops at -π/2. The following
		// -2000 overshoots the other way and stops at π/3.
		Play("mouse 0 1000", "run 1");
		Assert.Equal(-MathF.PI / 2, Pitch, 4);
		Play("mouse 0 -2000", "run 1");
		Assert.Equal(MathF.PI / 3, Pitch, 4);
	}

	[Fact]
	public void WalksTheWayTheCameraFacesAndStandsWhenNoKeyIsHeld()
	{
		// The camera turned a quarter turn: forward is now +X.
		Play("mouse 157 0", "run 1", "press move_forward", "run 90");
		Assert.True(Velocity.X > 2 && Math.Abs(Velocity.Z) < 1, $"velocity {Velocity}");
		// A moved debug sphere shows that a step target was placed. With no foot on the floor it
		// stays at zero.
		Assert.NotEqual(Vector3.Zero, game.Find<Node3D>("ActiveRagdoll/debugSphere")!.GlobalPosition);
		Play("release move_forward", "run 60");
		Assert.True(Velocity.Length() < 0.5f, $"velocity {Velocity}");
	}

	[Fact]
	public void WithNoFootOnTheGroundThereIsNoStepping()
	{
		Play("leave ActiveRagdoll/RightCalf/RightFoot Floor", "leave ActiveRagdoll/LeftCalf/LeftFoot Floor",
			"press move_forward", "run 30");
		Assert.Equal(Vector3.Zero, game.Find<Node3D>("ActiveRagdoll/debugSphere")!.GlobalPosition);
		Assert.True(Velocity.Length() < 0.01f, $"velocity {Velocity}");
	}

	[Fact]
	public void JumpKicksTheTorsoUpward()
	{
		Play("press jump", "run 1");
		Assert.Equal(500f / 30, Velocity.Y, 2);
	}

	[Fact]
	public void InTheAirJumpWaitsForJumpTimer()
	{
		// With no foot on the ground nothing but a jump moves the torso.
		Play("leave ActiveRagdoll/RightCalf/RightFoot Floor", "leave ActiveRagdoll/LeftCalf/LeftFoot Floor",
			"press jump", "run 1", "release jump", "press jump", "run 1", "release jump");
		// The second press came before the jump timer ran out, so only the first kick counts.
		Assert.Equal(500f / 30, Velocity.Y, 2);
		Play("run 60", "press jump", "run 1");
		// After 60 frames the timer allows another jump, and the new kick adds to the first for
		// 1000/30.
		Assert.Equal(1000f / 30, Velocity.Y, 2);
	}

	[Fact]
	public void AttackThrowsTheForearmsAlongTheMoveDirectionThenCoolsDown()
	{
		Play("press move_forward", "run 30", "press attack", "run 1", "release attack");
		Vector3 thrown = Player.RightForearm!.LinearVelocity;
		Assert.True(thrown.Length() > 7 && thrown.Z < -7, $"forearm {thrown}");
		Assert.True(Player.LeftForearm!.LinearVelocity.Length() > 7);
		// Five frames into the cooldown, a new attack throws the forearm more weakly.
		Play("run 5", "press attack", "run 1", "release attack");
		Assert.True(Player.RightForearm.LinearVelocity.Length() < thrown.Length());
		Play("run 30", "press attack", "run 1");
		Assert.True(Player.RightForearm.LinearVelocity.Length() > thrown.Length());
	}

	[Fact]
	public void QuitEndsTheGame()
	{
		Play("press quit", "run 10");
		Assert.False(game.Running);
		// Although ten frames were asked for, the game stops after the first.
		Assert.StartsWith("frame 1 ", game.Status());
	}

	[Fact]
	public void AtNoHealthTheSceneIsReloaded()
	{
		ActiveRagdoll dead = Player;
		CivilianRagdoll civilian = game.Find<CivilianRagdoll>("CivilianRagdoll")!;
		dead.health = 0;
		Play("run 1");
		Assert.NotSame(dead, Player);
		Assert.Equal(100, Player.health);
		Assert.NotSame(civilian, game.Find<CivilianRagdoll>("CivilianRagdoll"));
	}

	[Fact]
	public void ReboreAveragesTheNumbersAndKicksTheTorso()
	{
		// Each number is averaged with the current value using integer division. For example, (100
		// + 51) / 2 = 75 for health and (500 + 300) / 2 = 400 for jumpForce.
		Play("rebore 6 51 300", "run 1");
		Assert.Equal((75, 75, 400f, 5f), (Player.maxHealth, Player.health, Player.jumpForce, Player.runSpeed));
		Assert.Equal(700f / 30, Velocity.Y, 2);
	}
}
