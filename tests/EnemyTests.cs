// The enemies' chase, fight and death, and the player's death at their hands, played through
// the start program as a person types them.
using System;
using Godot;
using Xunit;

public class EnemyTests
{
	private const string Fist = "touch ActiveRagdoll/RightFist ";
	private readonly Game game = new();

	private void Play(params string[] lines) => PlayerTests.Play(game, lines);
	private ActiveRagdoll Player => game.Find<ActiveRagdoll>("ActiveRagdoll")!;
	private CivilianRagdoll Civilian => game.Find<CivilianRagdoll>("CivilianRagdoll")!;
	private OldmanRagdoll Oldman => game.Find<OldmanRagdoll>("OldmanRagdoll")!;
	private Vector3 Torso(string enemy) => game.Find<Node3D>(enemy + "/Torso")!.GlobalPosition;
	private float Distance(string enemy) => (Torso(enemy) - Player.Torso!.GlobalPosition).Length();

	private void RunUntil(Func<bool> done)
	{
		for (int frame = 0; frame < 600 && !done(); frame++)
		{
			Play("run 1");
		}
		Assert.True(done());
	}

	// The enemy comes within reach: the civilian by itself, the old man as the player walks up to
	// it. The margin is for its own measure, which is a frame old.
	private void CloseIn(string enemy, float reach)
	{
		Play(enemy == "OldmanRagdoll" ? "press move_forward" : "release move_forward");
		RunUntil(() => Distance(enemy) < reach - 0.3f);
		Play("release move_forward");
	}

	private void Touch(string body, int times)
	{
		for (int touch = 0; touch < times; touch++)
		{
			Play(Fist + body);
		}
	}

	private void Attack() => Play("press move_forward", "press attack", "run 1", "release attack", "release move_forward");

	[Fact]
	public void CivilianChasesThePlayer()
	{
		float start = Distance("CivilianRagdoll");
		Play("run 60");
		Assert.True(Distance("CivilianRagdoll") < start - 1.5f);
	}

	[Fact]
	public void CivilianPunchesBackHurtsThePlayerAndHeadsHomeWhileItsAttackTimerRuns()
	{
		Vector3 home = Torso("CivilianRagdoll");
		CloseIn("CivilianRagdoll", 1);
		Play(Fist + "CivilianRagdoll/Torso", "run 1");
		Assert.True(game.Find<RigidBody3D>("CivilianRagdoll/RightForearm")!.LinearVelocity.Length() > 7);
		Play(Fist + "CivilianRagdoll/Head");
		Assert.Equal(93, Player.health);
		Assert.True(game.Find<Timer>("CivilianRagdoll/AttackTimer")!.TimeLeft > 1.9);
		float away = (Torso("CivilianRagdoll") - home).Length();
		Play("run 110");
		Assert.True((Torso("CivilianRagdoll") - home).Length() < away - 0.5f, $"{away} from home, then at {Torso("CivilianRagdoll")}");
	}

	[Fact]
	public void AnAttackedEnemyLosesThePlayersStrength()
	{
		CloseIn("CivilianRagdoll", 1);
		Attack();
		Play(Fist + "CivilianRagdoll/Hips");
		Assert.Equal(94, Civilian.enemyHealth);
		Assert.True(game.Find<AudioStreamPlayer3D>("CivilianRagdoll/myHurth")!.Playing);
	}

	[Fact]
	public void NoDamageFromAfarNorOnAnotherBody()
	{
		Attack();
		Play(Fist + "CivilianRagdoll/Torso", Fist + "OldmanRagdoll/Torso");
		Assert.Equal((100f, 400f), (Civilian.enemyHealth, Oldman.enemyHealth));
		Play("run 30");
		CloseIn("CivilianRagdoll", 1);
		Attack();
		Play(Fist + "Floor", Fist + "ActiveRagdoll/Torso", Fist + "CivilianRagdoll/RightFoot");
		Assert.Equal(100f, Civilian.enemyHealth);
	}

	[Fact]
	public void CivilianDiesAndThePlayerGrowsStronger()
	{
		CivilianRagdoll civilian = Civilian;
		CloseIn("CivilianRagdoll", 1);
		Attack();
		Touch("CivilianRagdoll/Torso", 17);
		Play("run 1");
		Assert.Null(game.Find<Node>("CivilianRagdoll"));
		Assert.Equal(8f, Player.Strength);
		// Gone, it no longer takes the player's punches.
		float health = civilian.enemyHealth;
		Play(Fist + "OldmanRagdoll/Torso");
		Assert.Equal(health, civilian.enemyHealth);
	}

	[Fact]
	public void OldmanWaitsBeyondTenThenSaysHiAndComes()
	{
		Vector3 home = Torso("OldmanRagdoll");
		Play("run 60");
		Assert.Equal(home, Torso("OldmanRagdoll"));
		Assert.False(game.Find<AudioStreamPlayer3D>("OldmanRagdoll/hi")!.Playing);
		CloseIn("OldmanRagdoll", 10);
		Play("run 60");
		// It plays on from the start of the hi, not restarted every step.
		Assert.True(game.Find<AudioStreamPlayer3D>("OldmanRagdoll/hi")!.GetPlaybackPosition() > 0.9f);
		Assert.True(Torso("OldmanRagdoll").Z > home.Z + 1, $"old man at {Torso("OldmanRagdoll")}");
	}

	[Fact]
	public void OldmanFightsWithinThree()
	{
		CloseIn("OldmanRagdoll", 3);
		Attack();
		Assert.True(Distance("OldmanRagdoll") > 1);
		Play(Fist + "OldmanRagdoll/Torso");
		Assert.Equal(394, Oldman.enemyHealth);
		Play("run 1", Fist + "OldmanRagdoll/Torso");
		Assert.Equal(93, Player.health);
	}

	[Fact]
	public void OldmansDeathShowsTheWinScreen()
	{
		ActiveRagdoll player = Player;
		CloseIn("OldmanRagdoll", 3);
		Attack();
		Touch("OldmanRagdoll/Torso", 67);
		Play("run 1");
		Assert.Equal("res://WinScreen.tscn", game.Tree.CurrentScene!.SceneFilePath);
		Assert.Equal(8f, player.Strength);
	}

	[Fact]
	public void EnemiesHitsKillThePlayerAndTheSceneStartsOver()
	{
		ActiveRagdoll player = Player;
		CloseIn("CivilianRagdoll", 1);
		Play(Fist + "CivilianRagdoll/Torso", "run 1");
		Touch("CivilianRagdoll/Torso", 15);
		Assert.Equal(-5, player.health);
		Play("run 1");
		Assert.NotSame(player, Player);
		Assert.Equal((100, 4.24f), (Player.health, MathF.Round(Distance("CivilianRagdoll"), 2)));
	}
}
