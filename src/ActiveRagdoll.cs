/*
 * Drives a humanoid built from RigidBody3D parts with forces each physics step: a couple turns the
 * torso toward the move direction, spring-damper forces walk the feet along cyclic paths, and a
 * PID-style controller holds torso height and speed. Mouse motion summed in _Input is used once
 * per frame in _Process to orbit the camera, while HandleInput, called from _PhysicsProcess, turns
 * keys into a camera-relative direction plus attack and jump requests. The foot Area3D signals
 * keep a ground-contact count that gates walking, the torso controller and jumping. _Ready must
 * run first to wire those signals, find the camera nodes and record the foot offsets.
 */
using Godot;
using System;

public partial class ActiveRagdoll : Node3D
{
	public float Strength = 6.0f;

	[Export]
	public Area3D? RightFist;
	[Export]
	public Area3D? LeftFist;

	private float attackForce = 300f;

	[Export]
	private Timer? AttackTimer;
	[Export]
	private Timer? JumpTimer;

	public int maxHealth = 100;
	public int health = 100;

	// bodyparts

	[Export]
	public RigidBody3D? Torso;
	[Export]
	private RigidBody3D? Head;

	[Export]
	private RigidBody3D? RightArm;
	[Export]
	public RigidBody3D? RightForearm;
	[Export]
	private RigidBody3D? RightLeg;
	[Export]
	private RigidBody3D? RightCalf;

	[Export]
	private RigidBody3D? LeftArm;
	[Export]
	public RigidBody3D? LeftForearm;
	[Export]
	private RigidBody3D? LeftLeg;
	[Export]
	private RigidBody3D? LeftCalf;

	[Export]
	private RigidBody3D? Hips;

	[Export]
	private Area3D? RightFoot;
	[Export]
	private Area3D? LeftFoot;

	[Export]
	private MeshInstance3D? debugCube;


	[Export]
	private MeshInstance3D? debugSphere;

	private Vector3 standingPos = new Vector3(0, 0.95f, 0f);

	/// <summary>
	/// Integral term of the torso controller; it is cleared whenever no foot touches ground and
	/// whenever its squared length passes 600.
	/// </summary>
	private Vector3 torsoPidI = new Vector3(0f, 0f, 0f);
	private Vector3 goalTorsoPos = new Vector3(0f, 2f, 0f);

	private Vector3 goalOrientation;
	private Vector3 actualShoulderPoint;
	private Vector3 leftFootOffset;
	private Vector3 rightFootOffset;
	/// <summary>
	/// Gait phase in radians, advanced only while moving with ground contact; at 60 physics steps a
	/// second it grows by 0.25 per step.
	/// </summary>
	private double time = 0.0f;
	/// <summary>
	/// Count of StaticBody3D overlaps across both feet, so both feet grounded reads 2.
	/// </summary>
	private int contacts = 0;

	public float jumpForce = 500.0f;

	private const float STEP_HEIGHT = -2.0f;

	private const float deltaTimeMultiple = 15.0f;

	private int targetSpeed = 0;

	[Export]
	public float runSpeed = 4.0f;

	private Vector3 directionVector;


	private bool shouldAttack = false;


	// CAMERA

	private Node3D? cameraPivot;
	private Camera3D? camera;
	private SpringArm3D? springArm;

	private float mouseSensitivityX = 0.01f;
	private float mouseSensitivityY = 0.005f;

	/// <summary>
	/// Mouse motion summed since the last _Process, which consumes and clears it.
	/// </summary>
	private Vector2 mouseDelta;


	public override void _Ready()
	{
		// With accumulation off, _Input sees every motion event. mouseDelta adds them all up over
		// the frame.
		Input.SetUseAccumulatedInput(false);

		RightFoot!.Connect("body_entered", new Callable(this, nameof(OnRightFootEnter)));
		RightFoot!.Connect("body_exited", new Callable(this, nameof(OnRightFootExit)));

		LeftFoot!.Connect("body_entered", new Callable(this, nameof(OnLeftFootEnter)));
		LeftFoot!.Connect("body_exited", new Callable(this, nameof(OnLeftFootExit)));

		cameraPivot = GetNode<Node3D>("CameraPivot");
		springArm = cameraPivot.GetNode<SpringArm3D>("SpringArm3D");
		camera = springArm.GetNode<Camera3D>("PlayerCamera");

		Input.MouseMode = Input.MouseModeEnum.Captured;

		// Rest offsets in world axes; the gait later rotates them by the torso's yaw, so the yaw
		// at _Ready is their reference.
		leftFootOffset = LeftFoot!.GlobalPosition - Torso!.GlobalPosition;
		rightFootOffset = RightFoot!.GlobalPosition - Torso!.GlobalPosition;
	}

	public override void _Process(double delta)
	{
		// The pivot copies only the torso position; its yaw comes only from the mouse, so the
		// camera does not spin with the body.
		cameraPivot!.GlobalPosition = Torso!.GlobalPosition;

		cameraPivot.Rotation += new Vector3(0, -mouseDelta.X * mouseSensitivityX, 0);

		// Pitch is clamped between -π/2 and π/3 radians.
		springArm!.Rotation = new Vector3(
			(float)Math.Clamp(springArm.Rotation.X - (mouseDelta.Y * mouseSensitivityY), -Math.PI / 2, Math.PI / 3),
			0, 0);

		mouseDelta = Vector2.Zero;
	}

	public override void _PhysicsProcess(double delta)
	{
		// The reload is requested, but the rest of this step still runs.
		if(health <= 0) {
			GetTree().ReloadCurrentScene();
		}
		HandleInput();

		// After HandleInput the vector is either zero or unit length, so this tests whether any
		// net movement key is held; opposite keys cancel to zero.
		if (Math.Abs(directionVector.Length()) > 0.000001)
		{
			targetSpeed = 1;
		}
		else
		{
			targetSpeed = 0;
		}


		// Update target orientation of ragdoll
		goalOrientation = directionVector;

		// Give the ragdoll some shoulders
		Vector3 goalShoulderPoint = goalOrientation.Rotated(Vector3.Up, (float)Math.PI / 2);
		// Facing (0,0,-1), the goal is (-1,0,0), so the torso's +Z axis settles along the travel
		// direction, which is why bodyZ later pushes forward. With no input the goal is zero, the
		// two forces point radially and produce no turn.
		actualShoulderPoint = Torso!.GlobalBasis.X;

		Vector3 torsoTorque = (goalShoulderPoint - actualShoulderPoint) * 100;
		// Equal and opposite forces at opposite offsets form a couple: zero net force, only
		// rotation of the X axis toward the goal.
		Torso.ApplyForce(torsoTorque, actualShoulderPoint);
		Torso.ApplyForce(-torsoTorque, -actualShoulderPoint);

		if(targetSpeed != 0 && contacts > 0) {
			time += delta * deltaTimeMultiple;

			// Gait for walking

			Vector3 bodyZ = Torso!.GlobalBasis.Z;
			Vector3 leftFoot = Torso.GlobalPosition + leftFootOffset.Rotated(Vector3.Up, Torso.GlobalRotation.Y);
			Vector3 rightFoot = Torso.GlobalPosition + rightFootOffset.Rotated(Vector3.Up, Torso.GlobalRotation.Y);
			
			Vector3 rightFootDir = -rightFootOffset.Normalized();
			Vector3 leftFootDir = -leftFootOffset.Normalized();


			const float stepScale = 0.3f;
			const float footAmp = 2f / 3f;
			// Goal = rest point, a tenth of a unit sideways, a forward/back swing of
			// 0.3·sin(time), and a lift toward the torso of 0.2·(2−cos u) with u = time −
			// sin(time), since π − sin(π) is π. Lift is 0.2 at time 0 and 0.6 at time π.
			Vector3 currentGoalRightFoot = rightFoot + -actualShoulderPoint.Normalized() / 10.0f + -bodyZ * (float)Math.Sin(time) * stepScale + rightFootDir * (((float)Math.Cos((time - Math.Sin(time)) * Math.PI / (Math.PI - Math.Sin(Math.PI))) - 2.0f) * -footAmp) * stepScale;
			// The left foot runs half a cycle behind the right.
			double leftTime = (time + Math.PI);
			Vector3 currentGoalLeftFoot = leftFoot + actualShoulderPoint.Normalized() / 10.0f + -bodyZ * (float)Math.Sin(leftTime) * stepScale + leftFootDir * (((float)Math.Cos((leftTime - Math.Sin(leftTime)) * Math.PI / (Math.PI - Math.Sin(Math.PI))) - 2.0f) * -footAmp) * stepScale;


			debugCube!.GlobalPosition = currentGoalLeftFoot;
			debugSphere!.GlobalPosition = currentGoalRightFoot;

			Vector3 rightFootError = currentGoalRightFoot - RightFoot!.GlobalPosition;
			Vector3 leftFootError = currentGoalLeftFoot - LeftFoot!.GlobalPosition;

			// Target foot velocities follow the time derivatives of the goal paths, scaled by
			// deltaTimeMultiple because the phase advances at that rate.
			Vector3 legVelocity1 = -bodyZ * (float)Math.Cos(time) * deltaTimeMultiple * stepScale + rightFootDir * (float)(-Math.Sin(time - Math.Sin(time)) * (1 - Math.Cos(time)) * deltaTimeMultiple) * -0.5f * stepScale;
			Vector3 legVelocity2 = -bodyZ * (float)Math.Cos(leftTime) * deltaTimeMultiple * stepScale + leftFootDir * (float)(-Math.Sin(leftTime - Math.Sin(leftTime)) * (1 - Math.Cos(leftTime)) * deltaTimeMultiple) * -0.5f * stepScale;


			Vector3 deltaVelocity1 = legVelocity1 - GetPointVelocity(RightFoot.GlobalPosition, RightCalf!);
			Vector3 deltaVelocity2 = legVelocity2 - GetPointVelocity(LeftFoot.GlobalPosition, LeftCalf!);

			// Spring-damper: 2000 per unit of position error plus 100 per unit of velocity error,
			// applied at the foot's offset on the calf.
			Vector3 force = rightFootError * 2000 + deltaVelocity1 * 100;
			Vector3 force2 = leftFootError * 2000 + deltaVelocity2 * 100;

			Vector3 r1 = RightFoot!.GlobalPosition - RightCalf!.GlobalPosition;
			Vector3 r2 = LeftFoot!.GlobalPosition - LeftCalf!.GlobalPosition;


			RightCalf.ApplyForce(force, r1);
			LeftCalf.ApplyForce(force2, r2);


			// A quarter of each leg force reacts on the torso.
			Torso.ApplyForce(-force / 4, default);
			Torso.ApplyForce(-force2 / 4, default);

			if(contacts > 0) {
				Torso.ApplyForce(bodyZ * 1000f, default);

			}


		}

		// Goal torso position is the calves' midpoint plus 0.855 up (0.95 × 0.9), using local
		// positions.
		goalTorsoPos = (RightCalf!.Position + LeftCalf!.Position) / 2.0f + standingPos * 0.9f;

		Vector3 p = Torso!.Position;
		Vector3 error = goalTorsoPos - p;

		Vector3 v = (targetSpeed == 0 ? Vector3.Zero : new Vector3(directionVector.X, 0, directionVector.Z) * runSpeed) - Torso!.LinearVelocity;

		if(contacts == 0) {
			torsoPidI = Vector3.Zero;
		}
		else {
			torsoPidI += error * (float)delta;
			// Gains are 21000 on error, 2100 on velocity error and 18000 on the integral; the
			// calves get half the opposite force each, so this controller adds no net force to the
			// whole ragdoll.
			Vector3 torsoForce = 7000 * 3 * error + 700 * 3 * v + 6000 * 3 * torsoPidI;
			Torso.ApplyForce(torsoForce, default);
			RightCalf!.ApplyForce(torsoForce / -2f, default);
			LeftCalf!.ApplyForce(torsoForce / -2f, default);
		}


		if(Math.Abs(torsoPidI.LengthSquared()) > 600) {
			torsoPidI = Vector3.Zero;
		}
		


		// With no move key held the direction is zero, so no impulse lands but the cooldown still
		// starts.
		if(shouldAttack) {
			RightForearm!.ApplyImpulse(directionVector * attackForce, default);
			LeftForearm!.ApplyImpulse(directionVector * attackForce, default);
			shouldAttack = false;

			AttackTimer!.Start();
		}
	}

	private void HandleInput()
	{
		if (Input.IsActionJustPressed("attack"))
		{
			// An attack is accepted only when the cooldown timer has no time left.
			if (Math.Abs(AttackTimer!.TimeLeft) < 0.000001)
			{
				shouldAttack = true;
			}
		}

		if(Input.IsActionJustPressed("jump")) {
			// A jump is allowed when grounded or once the jump timer has stopped, even in the air.
			if(contacts > 0 || JumpTimer!.IsStopped()) {
				JumpTimer!.Start();
				Torso!.ApplyImpulse(Vector3.Up * jumpForce);
			}
		}

		if(Input.IsActionJustPressed("quit")) {
			GetTree().Quit();
		}

		directionVector = Vector3.Zero;

		if(Input.IsActionPressed("move_forward")) {
			directionVector += new Vector3(0, 0, -1);
		}
		if(Input.IsActionPressed("move_backward")) {
			directionVector += new Vector3(0, 0, 1);
		}
		if(Input.IsActionPressed("move_right")) {
			directionVector += new Vector3(1, 0, 0);
		}
		if(Input.IsActionPressed("move_left")) {
			directionVector += new Vector3(-1, 0, 0);
		}

		// Diagonal input (1,0,-1) becomes about (0.707,0,-0.707), so diagonals are not faster.
		directionVector = directionVector.Normalized();
		// Rotating by the pivot's yaw makes forward mean the camera's forward.
		directionVector = directionVector.Rotated(Vector3.Up, cameraPivot!.GlobalRotation.Y);
	}

	public override void _Input(InputEvent @event)
	{
		if (@event is InputEventMouseMotion mouseMotion)
		{
			mouseDelta += mouseMotion.ScreenRelative;
		}
	}

	/// <summary>
	/// Only StaticBody3D overlaps count, so the ragdoll's own rigid bodies never add contacts.
	/// </summary>
	public void OnRightFootEnter(Node thing)
	{
		if (thing is StaticBody3D)
		{
			contacts += 1;
		}
	}

	public void OnRightFootExit(Node thing)
	{
		if (thing is StaticBody3D)
		{
			contacts -= 1;
		}
	}

	public void OnLeftFootEnter(Node thing)
	{
		if (thing is StaticBody3D)
		{
			contacts += 1;
		}
	}

	public void OnLeftFootExit(Node thing)
	{
		if (thing is StaticBody3D)
		{
			contacts -= 1;
		}
	}

	public Vector3 GetPointVelocity(Vector3 point, RigidBody3D rb)
	{
		// Velocity of a point on a rigid body is v + ω × r; with v zero, ω (0,1,0) and r (1,0,0)
		// it gives (0,0,-1).
		return rb.LinearVelocity + rb.AngularVelocity.Cross(point - rb.GlobalTransform.Origin);
	}

	/// <summary>
	/// Each stat is averaged with its current value using integer division for health: 100 and 60
	/// give 80. Health is then refilled to the new maximum and an upward impulse of 700 is applied.
	/// </summary>
	public void Rebore(int running, int womanHealth, int jumping) {
		maxHealth = (maxHealth + womanHealth) / 2;
		health = maxHealth;
		jumpForce = (jumpForce + jumping) / 2f;
		runSpeed = (runSpeed + running) / 2f;

		Torso!.ApplyImpulse(new Vector3(0, 700, 0), default);
	}
}
