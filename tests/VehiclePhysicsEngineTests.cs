/*
 * Tests VehiclePhysicsEngine through an EnginesRoot. Each test sets fields on a vehicle node and
 * its wheel nodes made by Program, builds them into the root, advances the shared schedulers with
 * Program.RunFrames, and then checks the rigidbody, the wheel colliders and the node fields. xUnit
 * creates a new instance for each test, so the constructor gives every test its own root, engine,
 * vehicle and four wheels. Dispose removes whatever nodes the test left built. Fields are set
 * before Build where they shape the first frames, and changed between RunFrames calls to see how
 * the engine reacts.
 */
using System;
using System.Collections.Generic;
using Svelto.ECS;
using UnityEngine;
using Xunit;

// The task schedulers are shared by every engine in the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class VehiclePhysicsEngineTests : IDisposable
{
    /// <summary>
    /// Indices into _wheels as Program.MakeWheels returns them; the steering and anti-roll tests
    /// treat 0 and 1 as the front pair and 2 and 3 as the back pair.
    /// </summary>
    private const int FRONT_LEFT  = 0;
    private const int FRONT_RIGHT = 1;
    private const int BACK_LEFT   = 2;
    private const int BACK_RIGHT  = 3;

    private readonly EnginesRoot          _root    = new EnginesRoot();
    private readonly VehiclePhysicsEngine _engine  = new VehiclePhysicsEngine();
    /// <summary>
    /// Every node built through Build, in build order; Remove drops its entry so Dispose never
    /// removes a node twice.
    /// </summary>
    private readonly List<INode>          _built   = new List<INode>();
    private readonly VehicleNode          _vehicle = Program.MakeVehicle(1);
    private readonly WheelNode[]          _wheels;

    public VehiclePhysicsEngineTests()
    {
        _wheels = Program.MakeWheels(_vehicle);
        // Camera steering is off with a zero limit; the camera tests replace Settings before they
        // call Build.
        _engine.Settings = new VehicleSettings(false, 0f);
        _root.AddEngine(_engine);
    }

    public void Dispose()
    {
        // Walks backward so nodes come out in reverse build order, which puts the wheels before
        // their vehicle after a no-argument Build.
        for (int index = _built.Count - 1; index >= 0; index--) _root.RemoveNode(_built[index]);
    }

    private Rigidbody Body
    {
        // The vehicle's rigidbody, whose velocities most tests set beforehand and read back
        // afterwards.
        get { return _vehicle.rigidbodyComponent.rb; }
    }

    /// <summary>
    /// Builds the nodes as the host does; with none named, the vehicle and its four wheels.
    /// </summary>
    private void Build(params INode[] nodes)
    {
        // An empty call recurses twice, first with the vehicle alone and then with the wheel array
        // passed straight through as the params array, so the vehicle is always built before any
        // wheel.
        if (nodes.Length == 0)
        {
            Build(_vehicle);
            Build(_wheels);

            return;
        }

        foreach (INode node in nodes)
        {
            _root.BuildNode(node);
            _built.Add(node);
        }
    }

    private void Remove(INode node)
    {
        _root.RemoveNode(node);
        _built.Remove(node);
    }

    private WheelCollider Collider(int wheel)
    {
        // The collider the engine steers and reads, so tests can set ground hits on it and check
        // steer angle, friction and torque.
        return _wheels[wheel].wheelComponent.wheelColliderData.wheelCollider;
    }

    private void SetOnWheels(Action<WheelNode> set)
    {
        foreach (WheelNode wheel in _wheels) set(wheel);
    }

    [Fact]
    public void TheFirstVehicleStartsTheRoutinesAndTheLastStopsThem()
    {
        // Pins the order of accepted node types, with wheels listed before vehicles.
        Assert.Equal(new[] {typeof(WheelNode), typeof(VehicleNode)}, _engine.AcceptedNodes());

        VehicleNode second = Program.MakeVehicle(10);

        Build();
        Build(second);
        WheelNode[] secondWheels = Program.MakeWheels(second);

        // Zero brake force leaves the second vehicle's velocity untouched, so its currentSpeed
        // reads back exactly the velocity set below.
        foreach (WheelNode wheel in secondWheels) wheel.actorBrakes.brakeForce = 0f;

        Build(secondWheels);
        Program.RunFrames(3);

        Assert.Equal(4, _vehicle.groundedWheels.count);

        Remove(_wheels[BACK_RIGHT]);

        // Removing a wheel flags the vehicle at once, before any frame runs.
        Assert.True(_vehicle.wheelsState.wheelsChanged);

        Program.RunFrames(3);

        Assert.Equal(3, _vehicle.groundedWheels.count);

        Remove(_vehicle);

        foreach (WheelNode wheel in _wheels) Remove(wheel);

        // With the first vehicle and its wheels gone, the second vehicle keeps the routines
        // running, so its speed still follows this velocity.
        second.rigidbodyComponent.rb.velocity = new Vector3(0f, 0f, 1f);
        Program.RunFrames(3);

        Assert.Equal(1f, second.movement.currentSpeed);

        // Removing the last vehicle stops the routines, so the speed stays at 1 even though the
        // velocity is now 3.
        Remove(second);
        second.rigidbodyComponent.rb.velocity = new Vector3(0f, 0f, 3f);
        Program.RunFrames(3);

        Assert.Equal(1f, second.movement.currentSpeed);
    }

    [Fact]
    public void ThrottleDrivesTheBodyForwardAndFreesTheWheelsAtRest()
    {
        SetOnWheels(wheel =>
        {
            // With no ramp time the throttle is full from the first frame.
            wheel.actorAcceleration.acceleration = 0.1f;
            wheel.actorAcceleration.timeToMaxAcceleration = 0f;
        });
        _vehicle.movementInput = new Vector3(1f, 0f, 0f);
        Build();
        Program.RunFrames(4);

        Assert.True(Body.velocity.z > 0f);
        // At rest the back-left wheel has no sideways friction.
        Assert.Equal(0f, Collider(BACK_LEFT).sidewaysFriction.stiffness);

        Program.RunFrames(40);

        // Each wheel pushes mass x 0.1 at full throttle: 4 x 0.1 x 0.02 = 0.008 a step.
        float steps = Body.velocity.z / 0.008f;

        // The speed must be a whole number of equal steps, which shows that every frame added the
        // same drive and nothing else changed the forward speed.
        Assert.Equal(Math.Round(steps), steps, 3);
        Assert.Equal(0f, Body.velocity.x, 4);
        // Once the body moves, sideways friction rises above 1.
        Assert.True(Collider(BACK_LEFT).sidewaysFriction.stiffness > 1f);
    }

    [Fact]
    public void DriveForceTiltsDownByDownAngleForceAtMaxSpeed()
    {
        SetOnWheels(wheel =>
        {
            wheel.actorAcceleration.timeToMaxAcceleration = 0f;
            wheel.wheelData.downAngleForce = 30f;
        });
        Body.velocity = new Vector3(0f, 0f, 20f);
        _vehicle.movementInput = new Vector3(1f, 0f, 0f);
        Build();
        Program.RunFrames(4);

        Assert.True(Body.velocity.z > 20f);
        // The vertical gain divided by the forward gain equals -tan 30°, about -0.577, so the
        // drive points 30 degrees below forward.
        Assert.Equal(-Mathf.Tan(30f * Mathf.Deg2Rad), Body.velocity.y / (Body.velocity.z - 20f), 3);
    }

    [Fact]
    public void ThrottleRampsHalvesOnAChangedInputAndIsZeroInTheAir()
    {
        // A 1000-second ramp leaves the throttle tiny after three frames.
        SetOnWheels(wheel => wheel.actorAcceleration.timeToMaxAcceleration = 1000f);
        _vehicle.movementInput = new Vector3(1f, 0f, 0f);
        Build();
        Program.RunFrames(3);

        Assert.InRange(_vehicle.throttle.currentThrottle, 1e-6f, 1e-3f);

        // Reversing the input while the throttle is at 0.8 should leave it at half, 0.4.
        _vehicle.throttle.currentThrottle = 0.8f;
        _vehicle.movementInput = new Vector3(-1f, 0f, 0f);
        Program.RunFrames(3);

        Assert.InRange(_vehicle.throttle.currentThrottle, 0.4f, 0.401f);

        // Clearing every ground hit leaves the vehicle in the air, where the throttle drops to
        // zero.
        SetOnWheels(wheel => wheel.wheelComponent.wheelColliderData.wheelCollider.groundHit = null);
        Program.RunFrames(3);

        Assert.Equal(0f, _vehicle.throttle.currentThrottle);
    }

    [Fact]
    public void BrakesSlowTheBodyByBrakeForceForEachGroundedWheel()
    {
        SetOnWheels(wheel => wheel.actorBrakes.brakeForce = 5f);
        Body.velocity = new Vector3(0f, 0f, 10f);
        Build();

        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

        Program.RunFrames(20);

        // Four grounded wheels at brake force 5 remove 20 units of speed per second. The loss is
        // checked against wall-clock time within a wide band, since frames and measured time need
        // not match exactly.
        float expected = 20f * (float) stopwatch.Elapsed.TotalSeconds;

        Assert.InRange(10f - Body.velocity.z, expected * 0.6f, expected * 1.2f);
    }

    [Fact]
    public void BrakesStopTheBodyAtZeroAndNeverReverseIt()
    {
        SetOnWheels(wheel => wheel.actorBrakes.brakeForce = 1000f);
        Body.velocity = new Vector3(0f, 0f, -1f);
        Build();
        Program.RunFrames(6);

        // A brake force far beyond the speed ends at exactly zero rather than pushing the body
        // forward.
        Assert.Equal(0f, Body.velocity.z);
    }

    [Fact]
    public void SteeringTurnsTheWheelsBackAxleOppositeAndReleasedReturnsThemStraight()
    {
        SetOnWheels(wheel =>
        {
            wheel.actorSteering.steerable = true;
            wheel.actorSteering.steeringSpeed = 600f;
        });
        _vehicle.movementInput = new Vector3(0f, 1f, 0f);
        Build();
        Program.RunFrames(8);

        // With steering input 1 and a fast steering speed, the front wheels reach 30 and the back
        // axle turns the other way to -30.
        Assert.Equal(30f, Collider(FRONT_LEFT).steerAngle);
        Assert.Equal(-30f, Collider(BACK_RIGHT).steerAngle);

        _vehicle.movementInput = Vector3.zero;
        Program.RunFrames(8);

        Assert.Equal(0f, Collider(FRONT_LEFT).steerAngle);
        Assert.Equal(0f, Collider(BACK_RIGHT).steerAngle);
        // Releasing the input brings the angle back to zero and marks the wheel straight.
        Assert.True(_wheels[FRONT_LEFT].actorSteering.steeringStraight);
    }

    [Fact]
    public void SteeringNarrowsWithSpeedAndOneSteeringEndGetsARatio()
    {
        SetOnWheels(wheel =>
        {
            wheel.actorSteering.steeringSpeed = 600f;
            wheel.actorBrakes.brakeForce = 0f;
        });
        Body.velocity = new Vector3(0f, 0f, 20f);
        _vehicle.movementInput = new Vector3(0f, 1f, 0f);
        Build();
        Program.RunFrames(8);

        // At speed 20 the front wheels steer only 18, while the back wheels, not marked steerable
        // in this test, stay at zero with a zero multiplier.
        Assert.Equal(18f, Collider(FRONT_RIGHT).steerAngle, 3);
        Assert.Equal(0f, Collider(BACK_RIGHT).steerAngle);
        Assert.Equal(1.637f, _wheels[FRONT_RIGHT].actorSteering.maxSteeringMultiplier, 3);
        Assert.Equal(0f, _wheels[BACK_RIGHT].actorSteering.maxSteeringMultiplier);
    }

    [Fact]
    public void AVehicleWithoutALeftWheelSteersWithTheRatioAtOne()
    {
        _vehicle.movementInput = new Vector3(0f, 1f, 0f);
        Build(_vehicle, _wheels[FRONT_RIGHT], _wheels[BACK_RIGHT]);
        Program.RunFrames(4);

        Assert.True(Collider(FRONT_RIGHT).steerAngle > 0f);
        // With only right-side wheels built, the front wheel still steers and its multiplier is
        // expected to stay at 1.
        Assert.Equal(1f, _wheels[FRONT_RIGHT].actorSteering.maxSteeringMultiplier);
    }

    [Fact]
    public void CameraSteeringTakesTheCameraAngleWithinTheSettingsMaxAngle()
    {
        // Camera steering is on, with a 10-degree limit.
        _engine.Settings = new VehicleSettings(true, 10f);
        SetOnWheels(wheel => wheel.actorSteering.steeringSpeed = 600f);
        _vehicle.cameraSteering.angleToCamera = -45f;
        Build();
        Program.RunFrames(6);

        // A camera angle of -45 comes out as a steer angle of +10, capped at the limit and
        // opposite in sign.
        Assert.Equal(10f, Collider(FRONT_LEFT).steerAngle);
    }

    [Fact]
    public void CameraSteeringHasADeadZoneFlipsInReverseAndFreeSteeringPassesTheMaxAngle()
    {
        _engine.Settings = new VehicleSettings(true, 10f);
        SetOnWheels(wheel =>
        {
            wheel.actorSteering.steeringSpeed = 600f;
            wheel.actorBrakes.brakeForce = 0f;
        });
        _vehicle.cameraSteering.angleToCamera = 4.9f;
        _vehicle.movementInput = new Vector3(0f, 1f, 0f);
        Body.velocity = new Vector3(0f, 0f, -1f);
        Build();
        Program.RunFrames(6);

        // A camera angle of 4.9 falls inside the dead zone, so the wheel stays straight despite
        // the steering input.
        Assert.Equal(0f, Collider(FRONT_LEFT).steerAngle);

        _vehicle.cameraSteering.angleToCamera = -45f;
        _vehicle.cameraSteering.isFreeSteering = true;
        Program.RunFrames(6);

        // Free steering in reverse gives -29.4, past the 10-degree limit, and negative where
        // forward driving gave +10 for the same camera angle.
        Assert.Equal(-29.4f, Collider(FRONT_LEFT).steerAngle, 3);
    }

    [Fact]
    public void StabilityRollsAgainstUnevenTravelDampsPitchAndCountersSlides()
    {
        WheelCollider backRight = Collider(BACK_RIGHT);

        // Moves the back-right contact point so its suspension travel differs from its partner's.
        backRight.groundHit = new WheelHit {point = new Vector3(0.8f, -0.7f, -1.2f), normal = Vector3.up};
        SetOnWheels(wheel => wheel.actorBrakes.brakeForce = 0f);

        WheelHit slide = Collider(BACK_LEFT).groundHit.Value;

        // A sideways slip along +x on the back-left wheel, which the engine is expected to
        // counter.
        slide.sidewaysSlip = 0.5f;
        slide.sidewaysDir = new Vector3(1f, 0f, 0f);
        Collider(BACK_LEFT).groundHit = slide;
        Body.angularVelocity = new Vector3(1f, 0f, 0f);
        Build();
        Program.RunFrames(6);

        // Travel 1 against 0.5 on the back pair: 500 up and down, a roll of -800 x 0.02 / 1000 a step.
        Assert.True(Body.angularVelocity.z < -0.015f);
        Assert.True(_wheels[BACK_RIGHT].antiRoll.antiRollForceApplied);
        // A pitch rate of 1 is damped to exactly half.
        Assert.Equal(0.5f, Body.angularVelocity.x);
        // The slide is countered by pushing the body toward -x.
        Assert.True(Body.velocity.x < -0.49f);
        Assert.Equal(0f, Body.velocity.y, 4);
    }

    [Fact]
    public void AWheelWithoutAPartnerIsLeftOutOfTheAntiRollPairs()
    {
        Build(_vehicle, _wheels[FRONT_RIGHT], _wheels[BACK_LEFT], _wheels[BACK_RIGHT]);
        Program.RunFrames(3);

        // Back left pairs with back right, but front right has no front-left partner and gets no
        // anti-roll force.
        Assert.True(_wheels[BACK_LEFT].antiRoll.antiRollForceApplied);
        Assert.False(_wheels[FRONT_RIGHT].antiRoll.antiRollForceApplied);
    }

    [Fact]
    public void WheelFrictionStiffensWithSpeedForSimulatedWheelsOnly()
    {
        SetOnWheels(wheel => wheel.actorBrakes.brakeForce = 0f);
        // An owner group on the back-right wheel keeps it out of simulation, so its friction stays
        // at zero.
        _wheels[BACK_RIGHT].owner = new OwnerComponent {groupId = _vehicle.ID};
        Build();
        Program.RunFrames(3);

        // At rest a simulated wheel has sideways stiffness 2 and no motor torque.
        Assert.Equal(2f, Collider(FRONT_LEFT).sidewaysFriction.stiffness);
        Assert.Equal(0f, Collider(FRONT_LEFT).motorTorque);
        Assert.Equal(0f, Collider(BACK_RIGHT).sidewaysFriction.stiffness);

        Body.velocity = new Vector3(0f, 0f, 7f);
        Program.RunFrames(3);

        // At speed 7 the stiffness is 1 and a small nonzero motor torque appears.
        Assert.Equal(1f, Collider(FRONT_LEFT).sidewaysFriction.stiffness);
        Assert.Equal(1e-06f, Collider(FRONT_LEFT).motorTorque);
    }

    [Fact]
    public void ADisabledWheelIsStraightenedAndLeftOutUntilEnabled()
    {
        WheelNode frontLeft = _wheels[FRONT_LEFT];

        frontLeft.actorAcceleration.acceleration = 10f;
        _vehicle.movementInput = new Vector3(1f, 1f, 0f);
        Build();
        Program.RunFrames(4);

        // With all four wheels enabled, the vehicle's acceleration reads 4.
        Assert.Equal(4f, _vehicle.throttle.acceleration);

        // Disabling takes effect without a frame: the wheel is straightened and the vehicle is
        // flagged.
        frontLeft.wheelState.isPartDisabled.value = true;

        Assert.Equal(0f, frontLeft.actorSteering.currentSteeringAngle);
        Assert.Equal(0f, Collider(FRONT_LEFT).steerAngle);
        Assert.True(_vehicle.wheelsState.wheelsChanged);

        Program.RunFrames(4);

        // With one wheel left out, the acceleration falls to 2, and only the disabled wheel has no
        // pending force.
        Assert.Equal(2f, _vehicle.throttle.acceleration);
        Assert.Equal(0f, frontLeft.actorSteering.currentSteeringAngle);
        Assert.Equal(Vector3.zero, frontLeft.pendingForces.pendingForce);
        Assert.NotEqual(Vector3.zero, _wheels[FRONT_RIGHT].pendingForces.pendingForce);

        frontLeft.wheelState.isPartDisabled.value = false;
        Program.RunFrames(3);

        // Once the wheel is enabled again, it counts toward the acceleration once more.
        Assert.Equal(4f, _vehicle.throttle.acceleration);

        // With every wheel disabled there is no average to take; enabled again, the wheels drive.
        Body.angularVelocity = new Vector3(1f, 0f, 0f);
        SetOnWheels(wheel => wheel.wheelState.isPartDisabled.value = true);
        Program.RunFrames(3);
        SetOnWheels(wheel => wheel.wheelState.isPartDisabled.value = false);

        float speed = Body.velocity.z;

        Program.RunFrames(4);

        Assert.False(float.IsNaN(Body.angularVelocity.x));
        Assert.True(Body.velocity.z > speed);
    }
}
