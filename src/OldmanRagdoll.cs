/*
 * Drives a physics ragdoll enemy that walks toward the player's torso when it is within 10 units,
 * and otherwise back to where its own torso started. Each physics frame turns the torso with a
 * force couple. While grounded it also pushes the feet along phase-shifted gait curves and holds
 * the torso above the calves with a PID force. Foot Area3D signals keep a ground-contact count
 * that gates walking and the height controller. Contacts from the player's fists go to
 * TakeDamageMaybe, which uses the distance stored by the last physics frame.
 */
using Godot;
using System;

public partial class OldmanRagdoll : Node3D
{
    [Export]
    private AudioStreamPlayer3D hi;
    /// <summary>
    /// Speed threshold for forearms, checked for both this enemy's and the player's, before a fist
    /// contact counts as a hit.
    /// </summary>
    private float velBorder = 7;
    [Export]
    public float enemyHealth = 400;
    private ActiveRagdoll player;
    [Export]
    private Timer AttackTimer;
    [Export]
    private Timer JumpTimer;
    [Export]
    private RigidBody3D Torso;
    [Export]
    private RigidBody3D Head;
    [Export]
    private RigidBody3D RightArm;
    [Export]
    private RigidBody3D RightForearm;
    [Export]
    private RigidBody3D RightLeg;
    [Export]
    private RigidBody3D RightCalf;
    [Export]
    private RigidBody3D LeftArm;
    [Export]
    private RigidBody3D LeftForearm;
    [Export]
    private RigidBody3D LeftLeg;
    [Export]
    private RigidBody3D LeftCalf;
    [Export]
    private RigidBody3D Hips;
    [Export]
    private Area3D RightFoot;
    [Export]
    private Area3D LeftFoot;
    [Export]
    private AudioStreamPlayer3D myHurth;

    [Export]
    private MeshInstance3D debugCube;
    [Export]
    private MeshInstance3D debugSphere;

    /// <summary>
    /// Only 90% of this is used, so the torso target sits 0.855 above the average calf position.
    /// </summary>
    private Vector3 standingPos = new(0, 0.95f, 0);
    /// <summary>
    /// Integral term of the torso height controller; cleared while airborne or once its squared
    /// length exceeds 600.
    /// </summary>
    private Vector3 torsoPidI = new(0, 0, 0);
    private Vector3 goalTorsoPos = new(0, 2f, 0);
    private Vector3 goalOrientation;
    private Vector3 actualShoulderPoint;
    private Vector3 leftFootOffset;
    private Vector3 rightFootOffset;
    private double time = 0;
    /// <summary>
    /// Number of StaticBody3D overlaps across both foot areas; a body touching both feet counts
    /// twice.
    /// </summary>
    private int contacts = 0;
    private const float STEP_HEIGHT = -2f;
    /// <summary>
    /// Scales both the phase rate and the foot target velocities, since those are the time
    /// derivatives of the phase-driven position curves.
    /// </summary>
    private const float deltaTimeMultiple = 15f;
    private const float jumpForce = 500f;
    int targetSpeed = 0;
    [Export]
    public float runSpeed = 0.05f;
    private Vector3 directionVector = new(0, 0, 0);
    private bool shouldAttack = false;
    private float mouseSensitivityX = 0.01f;
    private float mouseSensitivityY = 0.005f;
    private Vector3 startPosition;
    private Godot.Collections.Array<Node> myChilds;
    private float distanceToPlayer;

    public override void _Ready()
    {
        // Return point used whenever the player is 10 or more units away.
        startPosition = Torso.GlobalPosition;
        // Signals are bound by method name, so the handler names must match these strings.
        RightFoot.Connect("body_entered", new Callable(this, "OnRightFootEnter"));
        RightFoot.Connect("body_exited", new Callable(this, "OnRightFootExit"));
        LeftFoot.Connect("body_entered", new Callable(this, "OnLeftFootEnter"));
        LeftFoot.Connect("body_exited", new Callable(this, "OnLeftFootExit"));
        Input.MouseMode = Input.MouseModeEnum.Captured;

        // Captured in the rest pose in world axes; the gait later rotates them by the torso's yaw
        // to find each foot's neutral spot.
        leftFootOffset = LeftFoot.GlobalPosition - Torso.GlobalPosition;
        rightFootOffset = RightFoot.GlobalPosition - Torso.GlobalPosition;

        player = GetNode<ActiveRagdoll>("/root/sceneRoot/ActiveRagdoll");
        player.RightFist.Connect("body_entered", new Callable(this, "TakeDamageMaybe"));
        player.LeftFist.Connect("body_entered", new Callable(this, "TakeDamageMaybe"));
        // TakeDamageMaybe treats only the direct children present at this moment as this enemy's
        // body parts.
        myChilds = GetChildren();
    }

    public override void _Process(double delta)
    {
        GD.Print(AttackTimer.TimeLeft);
    }

    public override void _PhysicsProcess(double delta)
    {
        if(enemyHealth <= 0)
        {
            GetTree().ChangeSceneToFile("res://WinScreen.tscn");
            QueueFree();
            player.Strength += 2;
        }
        // Stored for TakeDamageMaybe, which runs from signals between physics frames.
        distanceToPlayer = (Torso.GlobalPosition - player.Torso.GlobalPosition).Length();
        Vector3 balanceDiff;
        if (distanceToPlayer < 10)
        {
            if (!hi.Playing)
                hi.Play();
            directionVector =  (player.Torso.GlobalPosition - Torso.GlobalPosition).Normalized();
        }
        else
        {
            Vector3 toStart = (-(Torso.GlobalPosition) + startPosition);
            directionVector = toStart.Length() > 0.5f ? toStart.Normalized() : Vector3.Zero;
        }
        // Within 0.5 of the start point the direction is zero, so the enemy stops walking there.
        if(Math.Abs(directionVector.Length()) > 0.000001)
        {
            targetSpeed = 1;
        }
        else
        {
            targetSpeed = 0;
           
        }
        goalOrientation = directionVector;
        // Example: a direction of (0,0,1) rotated a quarter turn about Up gives (1,0,0), the side
        // axis the torso should have when facing that way.
        Vector3 shouldersTorquePos = goalOrientation.Rotated(Vector3.Up, Mathf.Pi / 2);
        actualShoulderPoint = Torso.GlobalBasis.X;


        // Equal and opposite forces at +X and -X cancel as net force, leaving only a torque that
        // swings the torso's X axis toward the target side axis.
        balanceDiff = (shouldersTorquePos - actualShoulderPoint) * 100;
        Torso.ApplyForce(balanceDiff, actualShoulderPoint);
        Torso.ApplyForce(balanceDiff * -1, actualShoulderPoint * -1);

        
        
        if (targetSpeed != 0)
        {
            if (contacts > 0)
            {
                // thing that allows walking
                time += delta * deltaTimeMultiple;
                Vector3 forwardVector = Torso.GlobalBasis.Z;
                // Only yaw is applied, so the neutral foot spots ignore torso pitch and roll.
                Vector3 leftFootGlobalLoc = Torso.GlobalPosition + leftFootOffset.Rotated(Vector3.Up, Torso.GlobalRotation.Y);
                Vector3 rightFootGlobalLoc = Torso.GlobalPosition + rightFootOffset.Rotated(Vector3.Up, Torso.GlobalRotation.Y);
                Vector3 normalizedRFO = rightFootOffset.Normalized() * -1;
                Vector3 normalizedLFO = leftFootOffset.Normalized() * -1;

                float sineMod = 0.3f;

                // Sin(π) is nearly zero, so the divisor is about π and the lift term reduces to
                // cos(time - sin(time)). At time 0 the foot sits 0.2 from its neutral spot toward
                // the torso; at time π it is 0.6, its highest point.
                Vector3 newRF = rightFootGlobalLoc + -actualShoulderPoint.Normalized() / 10f + -forwardVector * (float)Math.Sin(time) * sineMod + normalizedRFO * (((float)Math.Cos((time - Math.Sin(time)) * Math.PI / (Math.PI - Math.Sin(Math.PI))) - 2) * (-2f / 3f)) * sineMod;
                // A half-cycle offset keeps the left foot lifted while the right one is planted.
                double leftTime = time + Math.PI;
                Vector3 newLF = leftFootGlobalLoc + actualShoulderPoint.Normalized() / 10f + -forwardVector * (float)Math.Sin(leftTime) * sineMod + normalizedLFO * (((float)Math.Cos((leftTime - Math.Sin(leftTime)) * Math.PI / (Math.PI - Math.Sin(Math.PI))) - 2) * (-2f / 3f)) * sineMod;

                debugCube.GlobalPosition = newLF;
                debugSphere.GlobalPosition = newRF;

                Vector3 rFootPosDiff = newRF - RightFoot.GlobalPosition;
                Vector3 lFootPosDiff = newLF - LeftFoot.GlobalPosition;

                // Target foot velocity, built from the time derivatives of the same sine and lift
                // curves scaled by 15.
                Vector3 rFootVelDiff = -forwardVector * (float)Math.Cos(time) * deltaTimeMultiple * sineMod + normalizedRFO * (float)(-Math.Sin(time - Math.Sin(time)) * (1 - Math.Cos(time)) * deltaTimeMultiple) * -0.5f * sineMod;

                Vector3 lFootVelDiff = -forwardVector * (float)Math.Cos(leftTime) * deltaTimeMultiple * sineMod + normalizedLFO * (float)(-Math.Sin(leftTime - Math.Sin(leftTime)) * (1 - Math.Cos(leftTime)) * deltaTimeMultiple) * -0.5f * sineMod;
                // Subtracting the calf's velocity at the foot point turns the target into a
                // velocity error for the damping term.
                rFootVelDiff = rFootVelDiff - GetPointVelocity(RightFoot.GlobalPosition, RightCalf);
                lFootVelDiff = lFootVelDiff - GetPointVelocity(LeftFoot.GlobalPosition, LeftCalf);

                // Spring and damper toward the target: 2000 per unit of position error plus 100
                // per unit of velocity error.
                Vector3 force = rFootPosDiff * 2000f + (rFootVelDiff * 100);
                Vector3 fLeft = lFootPosDiff * 2000f + (lFootVelDiff * 100);

                Vector3 RFpos = RightFoot.GlobalPosition - RightCalf.GlobalPosition;
                Vector3 LFpos = LeftFoot.GlobalPosition - LeftCalf.GlobalPosition;

                // Applied at the foot's offset from the calf, so the push also rotates the calf.
                RightCalf.ApplyForce(force, RFpos);
                LeftCalf.ApplyForce(fLeft, LFpos);


                // A quarter of each foot force is returned to the torso as a reaction.
                Torso.ApplyForce(-force / 4);
                Torso.ApplyForce(-fLeft / 4);
                if (contacts > 0)
                    Torso.ApplyForce(forwardVector * 1000);

            }
        }
        // Uses parent-local positions for both calves and torso, so the goal and actual values
        // share one frame.
        goalTorsoPos = (RightCalf.Position + LeftCalf.Position) / 2 + standingPos * 0.9f;
        Vector3 actualTorsoPos = Torso.Position;

        Vector3 torsoPosDiff = goalTorsoPos - actualTorsoPos;
        // When moving, the target velocity is horizontal along the torso's facing at runSpeed;
        // when standing still it is zero.
        Vector3 torsoVel = targetSpeed == 0 ? Vector3.Zero : new Vector3(Torso.GlobalBasis.Z.X, 0, Torso.GlobalBasis.Z.Z) * runSpeed;
        Vector3 torsoVelDiff = torsoVel - Torso.LinearVelocity;

        torsoPidI += torsoPosDiff * (float)delta;
        if (contacts != 0)
        {
            // PID gains: 25000 on height error, 2300 on velocity error, 20000 on the integral.
            // Each calf takes half of the opposite force, so the legs push down while the torso is
            // lifted.
            Vector3 torsoForce = 25000 * torsoPosDiff + 2300 * torsoVelDiff + 20000 * torsoPidI;
            Torso.ApplyForce(torsoForce);
            RightCalf.ApplyForce(torsoForce / -2);
            LeftCalf.ApplyForce(torsoForce / -2);
        }
        else
        {
            torsoPidI = Vector3.Zero;
        }
        // The integral is dropped once its length passes about 24.5 (the square root of 600).
        if (Math.Abs(torsoPidI.LengthSquared()) > 600)
        {
            torsoPidI = new(0, 0, 0);
        }
    }

    public void OnRightFootEnter(Node thing)
    {
        // Only static geometry counts as ground; the enemy's own limbs and other rigid bodies
        // entering are ignored.
        if (thing is StaticBody3D)
        {
            contacts++;
        }
    }
    public void OnRightFootExit(Node thing)
    {
        if (thing is StaticBody3D)
        {
            contacts--;
        }
    }
    public void OnLeftFootEnter(Node thing)
    {
        if (thing is StaticBody3D)
        {
            contacts++;
        }
    }
    public void OnLeftFootExit(Node thing)
    {
        if (thing is StaticBody3D)
        {
            contacts--;
        }
    }

    public Vector3 GetPointVelocity(Vector3 point, RigidBody3D rb)
    {
        // Rigid-body point velocity: linear velocity plus angular velocity crossed with the
        // point's offset from the body origin.
        return rb.LinearVelocity + rb.AngularVelocity.Cross(point - rb.GlobalTransform.Origin);
    }

    public void TakeDamageMaybe(Node thing)
    {
        // Hit on the player: a fist touched one of this enemy's parts while one of the enemy's
        // forearms was moving fast.
        if(distanceToPlayer <3)
        {
            if (myChilds.Contains(thing))
            {
                if (RightForearm.LinearVelocity.Length() > velBorder || LeftForearm.LinearVelocity.Length() > velBorder)
                {
                    player.health -= 7;
                    // A negative argument restarts the timer with its own wait time, which
                    // postpones the next forearm swing below.
                    AttackTimer.Start(-1);
                }
            }
        }
        if(distanceToPlayer < 5)
        {
            // Once the timer is nearly done or stopped, each fist contact within 5 units throws
            // both forearms toward the player with an impulse of 150.
            if (AttackTimer.TimeLeft < 0.1f)
            {
                LeftForearm.ApplyImpulse(directionVector *150);
                RightForearm.ApplyImpulse(directionVector * 150);
            }
        }
        if (distanceToPlayer < 3)
        {
            if (myChilds.Contains(thing))
            {
                if (player.RightForearm.LinearVelocity.Length() > velBorder || player.LeftForearm.LinearVelocity.Length() > velBorder)
                {
                    // Hit on this enemy: the same contact counts if one of the player's forearms
                    // is moving fast, costing the player's Strength in health.
                    enemyHealth -= player.Strength;
                    myHurth.Play();
                }
            }
        }
    }
}
