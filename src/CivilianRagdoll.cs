/*
 * A physics-driven ragdoll NPC that walks by pushing its calves toward a sine-based foot path,
 * holds its torso up with a PID force, and turns by applying a force couple to the torso. Each
 * physics frame it chases the player when the player is close and its attack timer has nearly run
 * out; otherwise it heads back to its spawn point. Foot sensors keep a shared ground-contact
 * count, and that count gates both walking and the upright force. Player fist hits are routed into
 * TakeDamageMaybe, which both damages the player and takes damage.
 */
using Godot;
using System;

public partial class CivilianRagdoll : Node3D
{
	[Export] public float enemyHealth = 100;
	ActiveRagdoll player;
	[Export] Timer AttackTimer;
	[Export] Timer JumpTimer;
	[Export] RigidBody3D Torso;
	[Export] RigidBody3D Head;
	[Export] RigidBody3D RightArm;
	[Export] RigidBody3D RightForearm;
	[Export] RigidBody3D RightLeg;
	[Export] RigidBody3D RightCalf;
	[Export] RigidBody3D LeftArm;
	[Export] RigidBody3D LeftForearm;
	[Export] RigidBody3D LeftLeg;
	[Export] RigidBody3D LeftCalf;
	[Export] RigidBody3D Hips;

	[Export] Area3D RightFoot;
	[Export] Area3D LeftFoot;

	[Export] AudioStreamPlayer3D myHurth;

	//Debug objects
	[Export] MeshInstance3D debugCube;
	[Export] MeshInstance3D debugSphere;

	/// <summary>
	/// Speed threshold for a forearm to count as a damaging swing, used for both this ragdoll's and
	/// the player's forearms.
	/// </summary>
	private float velBorder = 7f;

	[Export] public float runSpeed = 0.05f;
	/// <summary>
	/// Upright torso offset above the calves' midpoint; it is scaled by 0.9 in the PID goal, giving
	/// 0.855 up.
	/// </summary>
	private Vector3 standingPos = new Vector3(0, 0.95f, 0);
	private Vector3 torsoPidI = new Vector3(0, 0, 0);
	private Vector3 goalTorsoPos = new Vector3(0,2,0);
	private Vector3 goalOrientation;
	private Vector3 actualShoulderPoint;
	private Vector3 leftFootOffset;
	private Vector3 rightFootOffset;
	private double time;
	/// <summary>
	/// Both foot sensors add to this one counter, so standing on ground with both feet gives 2 and
	/// fully airborne gives 0.
	/// </summary>
	private int contacts = 0;
	private float mouseSensitivityX = 0.01f;
	private float mouseSensitivityY = 0.005f;

	const float STEP_HEIGHT = -2;
	const float deltaTimeMultiple = 15f;
	const float jumpForce = 500f;
	
	private int targetSpeed = 0;

	private Vector3 directionVector;

	private bool shouldAttack = false;
	private Vector3 startPosition;

	public override void _Ready()
	{
		// The spawn point that the NPC walks back to when it is not chasing the player.
		startPosition = Torso.GlobalPosition;

		RightFoot.Connect("body_entered", new Callable(this, "OnRightFootEnter"));
		RightFoot.Connect("body_exited", new Callable(this, "OnRightFootExit"));

		LeftFoot.Connect("body_entered", new Callable(this, "OnLeftFootEnter"));
		LeftFoot.Connect("body_exited", new Callable(this, "OnLeftFootExit"));
		Input.MouseMode = Input.MouseModeEnum.Captured;

		// Rest offsets of the feet from the torso, taken in the spawn pose and later rotated by
		// the torso's yaw to place each step.
		leftFootOffset = LeftFoot.GlobalPosition - Torso.GlobalPosition;
		rightFootOffset = RightFoot.GlobalPosition - Torso.GlobalPosition;

		// Expects the player at this exact scene path; the cast fails if the node there is not an
		// ActiveRagdoll.
		player = (ActiveRagdoll)GetNode("/root/sceneRoot/ActiveRagdoll");
		player.RightFist.Connect("body_entered", new Callable(this, "TakeDamageMaybe"));
		player.LeftFist.Connect("body_entered", new Callable(this, "TakeDamageMaybe"));

		// Captured once, so only direct children present at ready count as hittable parts in
		// TakeDamageMaybe.
		myChilds = GetChildren();
	}
	float distanceToPlayer;

	Godot.Collections.Array<Node> myChilds;
	public override void _Process(double delta)
	{
		GD.Print(AttackTimer.TimeLeft);
	}

	public override void _PhysicsProcess(double delta)
	{
		//Kill me
		if (enemyHealth <= 0)
		{
			QueueFree();
			player.Strength += 2f;
		}
		distanceToPlayer = (Torso.GlobalPosition - player.Torso.GlobalPosition).Length();
		// A stopped timer reports TimeLeft 0, so chasing resumes once the attack cooldown is over
		// and the player is within 10 units.
		if(distanceToPlayer < 10 && AttackTimer.TimeLeft < 0.1){	
			directionVector = (player.Torso.GlobalPosition - Torso.GlobalPosition).Normalized();
		} else {
			Vector3 toStart = -Torso.GlobalPosition + startPosition; 
			directionVector = toStart.Length() > 0.5f ? toStart.Normalized() : Vector3.Zero;
		}
		// Within 0.5 of startPosition the direction is zero, so the NPC stops walking there.
		if (Math.Abs(directionVector.Length()) > 0.000001){
			targetSpeed = 1;
		} else {
			targetSpeed = 0;
		}
		
		//Shoulder physics
		goalOrientation = directionVector;
		// Rotating the heading a quarter turn about Up gives the desired torso X axis; for
		// example, heading (0,0,1) gives (1,0,0).
		Vector3 shoulderPoint = goalOrientation.Rotated(Vector3.Up, Mathf.Pi/2);
		actualShoulderPoint = Torso.GlobalBasis.X;
		float tx = 100;
		Vector3 force = (shoulderPoint - actualShoulderPoint) * tx;
		// Equal and opposite forces at opposite offsets form a couple, so the torso turns toward
		// the heading without being pushed sideways.
		Torso.ApplyForce(force, actualShoulderPoint);
		Torso.ApplyForce(-force, -actualShoulderPoint);

		//Legs physics
		if(targetSpeed != 0 && contacts > 0){
			// The gait phase only advances while walking on ground, so the cycle freezes mid-step
			// when the NPC stops or is in the air.
			time += delta*deltaTimeMultiple;
			//Walking cycle
			Vector3 dir = Torso.GlobalBasis.Z;
			Vector3 leftFoot =                     Torso.GlobalPosition + leftFootOffset.Rotated(Vector3.Up,   Torso.GlobalRotation.Y);
			Vector3 rightFoot =                     Torso.GlobalPosition + rightFootOffset.Rotated(Vector3.Up,   Torso.GlobalRotation.Y);
			Vector3 rightFootDir = -rightFootOffset.Normalized();
			Vector3 leftFootDir =  -leftFootOffset.Normalized();
			float stepLength = 0.3f;
			
			// Traced on the foot's outward direction: at time 0 the term is cos(0)=1, then
			// (1-2)·(-2/3)·0.3 = 0.2; at time π it is cos(π)=-1, giving 0.6. The fore-aft part
			// swings by sin(time)·0.3.
			Vector3 currentGoalRightFoot = rightFoot + -actualShoulderPoint.Normalized()/10 + -dir*(float)Mathf.Sin(time)*stepLength +
									rightFootDir*(((float)Math.Cos((time - Math.Sin(time))*Math.PI/(Math.PI - Math.Sin(Math.PI))) - 2f) * (-2f/3f)) * stepLength;

			// A half-cycle phase shift puts the left foot at the opposite point of the stride from
			// the right.
			double leftTime = (time+Math.PI);
			Vector3 currentGoalLeftFoot = leftFoot + actualShoulderPoint.Normalized()/10 + -dir*(float)Mathf.Sin(leftTime)*stepLength +
									leftFootDir*(((float)Math.Cos((leftTime - Math.Sin(leftTime))*Math.PI/(Math.PI - Math.Sin(Math.PI))) - 2f) * (-2f/3f)) * stepLength;
			debugCube.GlobalPosition = currentGoalLeftFoot;
			debugSphere.GlobalPosition = currentGoalRightFoot;

			Vector3 rightFootError = currentGoalRightFoot - RightFoot.GlobalPosition;
			Vector3 leftFootError = currentGoalLeftFoot - LeftFoot.GlobalPosition;

			// Hand-written time derivatives of the foot paths, scaled by deltaTimeMultiple because
			// time advances at that rate.
			Vector3 rightFootVelocity = -dir*(float)Mathf.Cos(time)*deltaTimeMultiple*stepLength + rightFootDir*(float)((-Mathf.Sin(time-Mathf.Sin(time))*
								(1-Mathf.Cos(time))*deltaTimeMultiple))*-0.5f*stepLength;
			Vector3 leftFootVelocity = -dir*(float)Mathf.Cos(leftTime)*deltaTimeMultiple*stepLength + leftFootDir*(float)((-Mathf.Sin(leftTime-Mathf.Sin(leftTime))*
								(1-Mathf.Cos(leftTime))*deltaTimeMultiple))*-0.5f*stepLength;

			// Uses velocity relative to the calf's actual point velocity, so the second gain acts
			// as damping toward the path's speed.
			Vector3 rightFootRealVelocity = rightFootVelocity - GetPointVelocity(RightFoot.GlobalPosition, RightCalf);
			Vector3 leftFootRealVelocity = leftFootVelocity - GetPointVelocity(LeftFoot.GlobalPosition, LeftCalf);

			Vector3 forceRight = rightFootError * 2000 + rightFootRealVelocity * 100;
			Vector3 forceLeft = leftFootError * 2000 + leftFootRealVelocity * 100;
			Vector3 leftFootPoint = LeftFoot.GlobalPosition - LeftCalf.GlobalPosition;
			Vector3 rightFootPoint = RightFoot.GlobalPosition - RightCalf.GlobalPosition;
			//CALVES

			RightCalf.ApplyForce(forceRight, rightFootPoint);
			LeftCalf.ApplyForce(forceLeft, leftFootPoint);
			// A quarter of each leg force is applied back on the torso as a reaction.
			Torso.ApplyForce(-forceRight/4, default);
			Torso.ApplyForce(-forceLeft/4, default);
			if(contacts > 0){
				Torso.ApplyForce(dir * 1000, default);
			}
		} 

		//Leg PID, accounting for speed

		goalTorsoPos = (RightCalf.Position + LeftCalf.Position)/2 + standingPos*0.9f;
		Vector3 torsoPos = Torso.Position;
		Vector3 error = (goalTorsoPos - torsoPos);
		// The forward target is the torso's horizontal Z axis, so it moves along whatever way the
		// turning couple has faced it.
		Vector3 targetVelocity = targetSpeed == 0 ? Vector3.Zero : new Vector3(Torso.GlobalBasis.Z.X, 0, Torso.GlobalBasis.Z.Z) * runSpeed;
		Vector3 speedError = targetVelocity - Torso.LinearVelocity;
		torsoPidI += error * (float)delta;
		// Without ground contact the upright force is skipped and the integral is cleared, so no
		// wind-up carries over from a fall.
		if (contacts != 0){
			Vector3 torsoForce = error * 25000 + speedError * 2300 + torsoPidI * 20000;
			Torso.ApplyForce(torsoForce);
			// The calves take equal halves of the opposite force, so the ragdoll as a whole gains
			// no net force from this PID.
			RightCalf.ApplyForce(torsoForce / -2);
			LeftCalf.ApplyForce(torsoForce/ -2);
		} else {
			torsoPidI = Vector3.Zero;
		}
		//Crutch
		if(Math.Abs(torsoPidI.LengthSquared()) > 600){
			torsoPidI = Vector3.Zero;
		}
	}

	public void OnRightFootEnter(Node thing){
		if(thing is StaticBody3D){
			contacts += 1;
		}
	}
	public void OnRightFootExit(Node thing){
		if (thing is StaticBody3D){
			contacts -= 1;
		}
	}

	public void OnLeftFootEnter(Node thing){
		if(thing is StaticBody3D){
			contacts += 1;
		}
	}
	public void OnLeftFootExit(Node thing){
		if (thing is StaticBody3D){
			contacts -= 1;
		}
	}

	public Vector3 GetPointVelocity(Vector3 point, RigidBody3D rb){
		// Rigid-body point velocity: linear velocity plus angular velocity crossed with the
		// point's offset from the body origin.
		return rb.LinearVelocity + rb.AngularVelocity.Cross(point - rb.GlobalTransform.Origin);
	}

	/// <summary>
	/// Connected to both player fists' body_entered signal, so thing is whatever body the fist
	/// touched.
	/// </summary>
	public void TakeDamageMaybe(Node thing){
		//Deal damage
		if(distanceToPlayer < 1 && myChilds.Contains(thing)){
			if(RightForearm.LinearVelocity.Length() > velBorder || LeftForearm.LinearVelocity.Length() > velBorder){
				player.health -= 7;

				// A negative argument makes the timer use its configured wait time, starting the
				// cooldown that pauses chasing.
				AttackTimer.Start(-1);
			}
		}

		// Runs on any fist contact, not only hits on this ragdoll, throwing both forearms along
		// the current heading while the cooldown is nearly done.
		if(distanceToPlayer < 5 && AttackTimer.TimeLeft < 0.1f){
			LeftForearm.ApplyImpulse(directionVector * 150);
			RightForearm.ApplyImpulse(directionVector * 150);
		} 

		//Take damage
		if(distanceToPlayer < 1 && myChilds.Contains(thing)){
			if(player.RightForearm.LinearVelocity.Length() > velBorder || player.LeftForearm.LinearVelocity.Length() > velBorder){
				// Damage per hit equals the player's Strength, which grows by 2 when this NPC
				// dies.
				enemyHealth -= player.Strength;
				myHurth.Play();
			}
		}
	}
}
