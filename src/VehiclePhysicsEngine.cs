/*
 * Simulates wheeled vehicles in three stages that run on different schedulers. A coroutine on the
 * update loop copies each vehicle's transform, rigidbody, wheel ground hits and input into plain
 * state. It then hands a SimulationRunner to the multithread scheduler, which turns that state
 * into queued force, torque, friction and steer commands for steering, throttle, braking,
 * anti-roll, slide correction and pitch damping. A coroutine on the physics scheduler applies the
 * queued commands to the Rigidbody and WheelCollider objects at most once per frame. Wheels are
 * grouped per vehicle by their owner's group ID, and both coroutines run only while at least one
 * vehicle node is registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object=UnityEngine.Object;
using Svelto.DataStructures;
using Svelto.ECS;
using Svelto.IoC;
using Svelto.Tasks;

internal sealed class VehiclePhysicsEngine : IQueryableNodeEngine, ICallBackOnAddEngine, INodesEngine
{
    /// <summary>
    /// Sideways slip magnitude that splits gripping wheels from sliding ones. Wheels above it get
    /// slide correction in CheckAndApplyForcesToCache, and only wheels below it receive drive force
    /// in ApplyForceToWheels.
    /// </summary>
    private const float  ASYMPTOTE_SLIP_ANGLE           = 0.2f;
    /// <summary>
    /// Fraction of a wheel's max speed at which its sideways stiffness reaches the moving value.
    /// With maxSpeed 20, full moving stiffness is reached at 7.
    /// </summary>
    private const float  MOVING_FRICTION_SPEED_FRACTION = 0.35f;
    /// <summary>
    /// Tiny non-zero motor torque written to colliders while moving, or while pushing a resting
    /// body. Every other friction command writes 0.
    /// </summary>
    private const float  MIN_MOTOR_TORQUE               = 1e-06f;

    /// <summary>
    /// Scratch list reused for one vehicle at a time. It is filled by SortWheels and read right
    /// after by RearrangeSortedWheelsForAntiRoll in the same simulation.
    /// </summary>
    private FasterList<WheelNode>                                   _sortedWheels;
    /// <summary>
    /// Wheels per vehicle, keyed by the owner's groupId. The simulation looks these lists up with
    /// VehicleNode.ID, so the two must match for a vehicle's wheels to be found.
    /// </summary>
    private ThreadSafeDictionary<int, FasterList<WheelNode>>        _wheelsByVehicle;
    /// <summary>
    /// Per vehicle, wheels stored in consecutive pairs: the right wheel at an even index and the
    /// left wheel at the next odd index.
    /// </summary>
    private ThreadSafeDictionary<int, FasterList<WheelNode>>        _antiRollPairsByVehicle;
    private DistanceComparer                                        _distanceComparer;
    /// <summary>
    /// One input per gathered vehicle, in the same order as _gatheredVehicles. x is throttle and y
    /// is steering.
    /// </summary>
    private FasterListThreadSafe<Vector3>                           _vehicleInputs;
    private FasterList<VehicleNode>                                 _gatheredVehicles;
    /// <summary>
    /// Command lists filled by Simulate and read by ApplyPendingForcesToRB. They are only cleared
    /// at the start of the next simulation.
    /// </summary>
    private FasterList<ForceCommand>                                _pendingForces;
    private FasterList<ForceCommand>                                _pendingVelocityChanges;
    private FasterList<WheelFrictionCommand>                        _wheelFrictionCommands;
    private FasterList<TorqueCommand>                               _pendingTorques;
    private FasterList<SteerCommand>                                _steerCommands;
    private SimulationRunner                                        _simulationRunner;
    /// <summary>
    /// Vehicle nodes added minus vehicle nodes removed. The 0→1 and 1→0 transitions start and stop
    /// the routines.
    /// </summary>
    private int                                                     _numberOfVehicles;
    /// <summary>
    /// Wall-clock seconds between the last two UpdateRoutine iterations. It is written before the
    /// simulation is scheduled and read by SimulationRunner.
    /// </summary>
    private float                                                   _deltaTime;
    private ITaskRoutine                                            _applyForcesTask;
    private ITaskRoutine                                            _updateTask;
    /// <summary>
    /// Set only after Simulate has finished filling every command list, and cleared before they are
    /// refilled. Volatile so the physics routine sees the worker's write.
    /// </summary>
    private volatile bool                                           _forcesReady;

    private readonly WaitForFixedUpdate _waitForFixedUpdate = new WaitForFixedUpdate();
    /// <summary>
    /// Held while states are gathered and while Simulate runs, so the two never overlap on the
    /// shared node data.
    /// </summary>
    private readonly object             _simulationLock     = new object();
    /// <summary>
    /// Guards only _forcesReady against an apply that is already in progress.
    /// </summary>
    private readonly object             _commandsLock       = new object();

    [Inject]
    internal VehicleSettings Settings { private get; set; }

    public IEngineNodeDB nodesDB { private get; set; }

    /// <summary>
    /// Creates every container and allocates both task routines without starting them. Add starts
    /// them later, so this must run before any node is added.
    /// </summary>
    public void Ready()
    {
        _sortedWheels           = new FasterList<WheelNode>(20);
        _wheelsByVehicle        = new ThreadSafeDictionary<int, FasterList<WheelNode>>(20);
        _antiRollPairsByVehicle = new ThreadSafeDictionary<int, FasterList<WheelNode>>(20);
        _distanceComparer       = new DistanceComparer();
        _vehicleInputs          = new FasterListThreadSafe<Vector3>(new FasterList<Vector3>());
        _gatheredVehicles       = new FasterList<VehicleNode>();
        _pendingForces          = new FasterList<ForceCommand>(20);
        _pendingVelocityChanges = new FasterList<ForceCommand>(20);
        _wheelFrictionCommands  = new FasterList<WheelFrictionCommand>(20);
        _pendingTorques         = new FasterList<TorqueCommand>(20);
        _steerCommands          = new FasterList<SteerCommand>(20);
        _simulationRunner       = new SimulationRunner(this);

        // Forces are applied on the physics scheduler. The update routine keeps the runner's
        // default scheduler.
        _applyForcesTask = TaskRunner.Instance.AllocateNewTaskRoutine().SetEnumeratorProvider(ApplyForcesRoutine)
                                     .SetScheduler(StandardSchedulers.physicScheduler);
        _updateTask = TaskRunner.Instance.AllocateNewTaskRoutine().SetEnumeratorProvider(UpdateRoutine);
    }

    /// <summary>
    /// Called for each accepted node. A WheelNode joins its vehicle's wheel list, and any other
    /// node counts as a vehicle. Adding the first vehicle starts both routines.
    /// </summary>
    public void Add(INode node)
    {
        WheelNode wheelNode = node as WheelNode;

        if (null != wheelNode)
        {
            AddWheelNode(wheelNode);
        }
        else if (_numberOfVehicles++ == 0)
        {
            _applyForcesTask.ThreadSafeStart();
            _updateTask.ThreadSafeStart();
        }
    }

    /// <summary>
    /// Mirrors Add. Removing the last vehicle stops both routines, and removing a wheel detaches it
    /// from its vehicle.
    /// </summary>
    public void Remove(INode node)
    {
        WheelNode wheelNode = node as WheelNode;

        if (null != wheelNode)
        {
            RemoveWheelNode(wheelNode);
        }
        else if ((_numberOfVehicles -= 1) == 0)
        {
            _applyForcesTask.Stop();
            _updateTask.Stop();
        }
    }

    public Type[] AcceptedNodes()
    {
        return new[] {typeof (WheelNode), typeof (VehicleNode)};
    }

    /// <summary>
    /// The first wheel seen for a group creates both its wheel list and its anti-roll list. The
    /// vehicle is then flagged so the next simulation re-averages, re-sorts and re-pairs its
    /// wheels.
    /// </summary>
    private void AddWheelNode(WheelNode wheelNode)
    {
        int groupID = wheelNode.owner.groupId;

        if (_wheelsByVehicle.ContainsKey(groupID) == false)
        {
            _wheelsByVehicle[groupID] = new FasterList<WheelNode>();
            _antiRollPairsByVehicle[groupID] = new FasterList<WheelNode>();
        }

        _wheelsByVehicle[groupID].Add(wheelNode);

        MarkWheelsChanged(groupID);

        // WheelEnabled is called whenever the wheel's disabled value is set, and stays subscribed
        // until the wheel is removed.
        wheelNode.wheelState.isPartDisabled.NotifyOnValueSet(WheelEnabled);
    }

    /// <summary>
    /// Removal order in the list does not matter, because SortWheels rebuilds the order before it
    /// is used. An emptied wheel list is dropped from the dictionary.
    /// </summary>
    private void RemoveWheelNode(WheelNode wheelNode)
    {
        int groupID = wheelNode.owner.groupId;

        if (_wheelsByVehicle.ContainsKey(groupID))
        {
            _wheelsByVehicle[groupID].UnorderredRemove(wheelNode);

            if (_wheelsByVehicle[groupID].Count == 0)
            {
                _wheelsByVehicle.Remove(groupID);
            }
        }

        MarkWheelsChanged(groupID);

        wheelNode.wheelState.isPartDisabled.StopNotify(WheelEnabled);
    }

    /// <summary>
    /// Runs on whichever thread sets the disabled value. It finds the wheel by ID, flags its
    /// vehicle for recomputation and straightens the wheel in both its steering state and its
    /// collider.
    /// </summary>
    private void WheelEnabled(int ID, bool disabled)
    {
        WheelNode node;

        if (nodesDB.TryQueryNode(ID, out node))
        {
            int groupID = node.owner.groupId;

            MarkWheelsChanged(groupID);

            WheelCollider wc = node.wheelComponent.wheelColliderData.wheelCollider;

            if (wc != null)
            {
                node.actorSteering.currentSteeringAngle = 0;
                wc.steerAngle = 0;
            }
        }
    }

    /// <summary>
    /// Does nothing when no vehicle node with that ID exists, for example when a wheel outlives its
    /// vehicle.
    /// </summary>
    private void MarkWheelsChanged(int groupID)
    {
        VehicleNode node;

        if (nodesDB.TryQueryNode(groupID, out node))
        {
            node.wheelsState.wheelsChanged = true;
        }
    }

    /// <summary>
    /// One iteration per fixed update. It measures elapsed time, gathers states under the
    /// simulation lock and schedules one simulation on a worker. The first delta is near zero.
    /// </summary>
    [System.Diagnostics.DebuggerHidden]
    public IEnumerator UpdateRoutine()
    {
        var lastTime = DateTime.Now;

        while (true)
        {
            _deltaTime = (float) (DateTime.Now - lastTime).TotalSeconds;

            lastTime = DateTime.Now;

            // A simulation still running ends before the inputs and states that it reads are
            // gathered anew.
            lock (_simulationLock)
            {
                GatherVehicleStates();
            }

            // SimulationRunner.MoveNext returns false, so each scheduling runs Simulate exactly
            // once.
            TaskRunnerExtensions.ThreadSafeRunOnSchedule(_simulationRunner, StandardSchedulers.multiThreadScheduler);

            yield return _waitForFixedUpdate;
        }
    }

    [System.Diagnostics.DebuggerHidden]
    public IEnumerator ApplyForcesRoutine()
    {
        // Frame of the last apply. Equal frameCount values skip the apply, so several physics
        // ticks within one frame apply the commands only once.
        int lastFrame = 0;

        while (true)
        {
            // Makes the worker's writes to the command lists and to _forcesReady visible before
            // they are read here.
            MultiThreadRunner.MemoryBarrier();

            // Commands are applied at most once per frame, and only after a finished simulation
            // has published them. The lock keeps a new simulation from withdrawing them while they
            // are applied.
            lock (_commandsLock)
            {
                if (lastFrame != Time.frameCount && _forcesReady)
                {
                    lastFrame = Time.frameCount;

                    ApplyPendingForcesToRB();
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// Runs on the update routine. Both lists are cleared and refilled in the same order, which
    /// keeps _vehicleInputs[i] paired with _gatheredVehicles[i].
    /// </summary>
    private void GatherVehicleStates()
    {
        var vehicles = nodesDB.QueryNodes<VehicleNode>();

        _vehicleInputs.Clear();
        _gatheredVehicles.Clear();

        for (int i = 0; i < vehicles.Count; i++)
        {
            VehicleNode node = vehicles[i];

            _vehicleInputs.Add(GetVehicleInput(node));
            _gatheredVehicles.Add(node);

            // SetupState must come first: the wheel transforms it captures are what SortWheels and
            // ComputeSteeringRatios read later.
            SetupState(node);
            SetupAllWheelsState(node);
        }
    }

    /// <summary>
    /// Applies the queued commands in a fixed order: forces at points, forces at the centre,
    /// torques, friction, then steering. The Unity != null checks skip bodies and colliders
    /// destroyed since the simulation.
    /// </summary>
    private void ApplyPendingForcesToRB()
    {
        for (var index = 0; index < _pendingForces.Count; index++)
        {
            var forceCommand = _pendingForces[index];

            Rigidbody rb = forceCommand.body;

            if (rb != null)
            {
                rb.AddForceAtPosition(forceCommand.force, forceCommand.applyPoint, forceCommand.mode);
            }
        }

        for (var index = 0; index < _pendingVelocityChanges.Count; index++)
        {
            var forceCommand = _pendingVelocityChanges[index];

            var rb = forceCommand.body;

            if (rb != null)
            {
                rb.AddForce(forceCommand.force, forceCommand.mode);
            }
        }

        for (var index = 0; index < _pendingTorques.Count; index++)
        {
            var torqueCommand = _pendingTorques[index];

            var rb = torqueCommand.body;

            if (rb != null)
            {
                rb.AddTorque(torqueCommand.torque, ForceMode.VelocityChange);
            }
        }

        // A collider can have two friction commands in one simulation, one from
        // UpdateWheelFriction and one from AddWheelForces. The later one is applied last, so its
        // values win.
        for (var index = 0; index < _wheelFrictionCommands.Count; index++)
        {
            var wheelFrictionData = _wheelFrictionCommands[index];
            WheelCollider wc = wheelFrictionData.collider;

            if (wc != null)
            {
                // WheelFrictionCurve is a struct, so a copy is edited and written back. Only
                // stiffness changes, and the rest of the curve keeps its current settings.
                WheelFrictionCurve friction = wc.sidewaysFriction;

                friction.stiffness = wheelFrictionData.stiffness;

                wc.sidewaysFriction = friction;

                wc.motorTorque = wheelFrictionData.motorTorque;
            }
        }

        for (var index = 0; index < _steerCommands.Count; index++)
        {
            var steering = _steerCommands[index];

            WheelCollider wheelCollider = steering.collider;

            if (wheelCollider != null)
            {
                wheelCollider.steerAngle = steering.steeringAngle;
            }
        }
    }

    /// <summary>
    /// Copies transform and rigidbody values into plain state structs. The simulation then reads
    /// these snapshots instead of the Unity objects. The vehicle keeps local position, while each
    /// wheel also keeps its world position.
    /// </summary>
    private void SetupState(VehicleNode node)
    {
        Transform transform = node.transformComponent.T;
        Vector3 forward = transform.forward;
        Vector3 right = transform.right;
        Vector3 localPosition = transform.localPosition;

        node.transformState.TTS = new TransformState(forward, right, localPosition);

        var rb = node.rigidbodyComponent.rb;

        node.rigidbodyState.RBTS = new RigidbodyState(rb.worldCenterOfMass, rb.angularVelocity, rb.velocity, rb.mass);

        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) && wheels.Count > 0)
        {
            for (var index = 0; index < wheels.Count; index++)
            {
                WheelNode wheelNode = wheels[index];

                Transform t = wheelNode.transformComponent.T;
                Vector3 wheelForward = t.forward;
                Vector3 wheelRight = t.right;
                Vector3 wheelLocalPosition = t.localPosition;
                Vector3 wheelPosition = t.position;

                wheelNode.transformState.TTS = new TransformState(wheelForward, wheelRight, wheelLocalPosition, wheelPosition);
                // World position of the wheel's force point. UpdateForcePoint later adjusts its
                // height.
                wheelNode.forcePointState.forcePointComponentTS = wheelNode.actorForcePoint.forcePointTransform.position;
            }
        }
    }

    /// <summary>
    /// Reads each wheel collider's ground hit and stores slip, ground normal and a collider
    /// snapshot, then counts the grounded wheels.
    /// </summary>
    private void SetupAllWheelsState(VehicleNode node)
    {
        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels))
        {
            int groundedWheels = 0;

            for (var index = 0; index < wheels.Count; index++)
            {
                WheelNode wheelNode = wheels[index];

                WheelCollider wheelCollider = wheelNode.wheelComponent.wheelColliderData.wheelCollider;

                // Wheels without a collider are skipped: they are not counted, and they keep their
                // previous snapshot and ground state.
                if (wheelCollider == null) continue;

                WheelSnapshot snapshot = new WheelSnapshot();
                Transform colliderTransform = wheelCollider.transform;
                WheelSlipComponent slip = wheelNode.wheelSlip;
                WheelGroundComponent ground = wheelNode.ground;

                WheelHit hit;

                if (wheelCollider.GetGroundHit(out hit))
                {
                    // The hit point is stored in collider space, so ApplyAntiRollToWheels can read
                    // suspension travel from its y.
                    snapshot.localHitPoint = colliderTransform.InverseTransformPoint(hit.point);

                    slip.forwardSlip = hit.forwardSlip;
                    slip.sidewaysSlip = hit.sidewaysSlip;
                    slip.sidewaysDir = hit.sidewaysDir;

                    ground.hitNormal = hit.normal;
                    ground.grounded = true;

                    groundedWheels++;
                }
                else
                {
                    // An airborne wheel zeroes its slip, but keeps its previous sidewaysDir and
                    // hitNormal. The brake and anti-roll code may still read that normal.
                    slip.forwardSlip = 0f;
                    slip.sidewaysSlip = 0f;

                    ground.grounded = false;
                }

                snapshot.radius = wheelCollider.radius;
                snapshot.suspensionDistance = wheelCollider.suspensionDistance;
                snapshot.position = colliderTransform.position;
                snapshot.steerAngle = wheelCollider.steerAngle;

                wheelNode.wheelComponent.wheelColliderDataThreadSafe = snapshot;
            }

            // Zero grounded wheels skips throttle, anti-roll and slide correction for this
            // vehicle, and zeroes its throttle.
            node.groundedWheels.count = groundedWheels;
        }
    }

    /// <summary>
    /// Runs on a worker thread under the simulation lock. It rebuilds every command list from the
    /// states gathered last on the update loop.
    /// </summary>
    private void Simulate(float deltaTime)
    {
        // Withdrawn under the apply routine's lock, so an apply in progress ends first. The routine
        // then skips any frame while this is false, so it never reads the command lists while they
        // are being cleared and refilled.
        lock (_commandsLock)
        {
            _forcesReady = false;
        }

        // Makes the cleared flag visible before the lists are touched.
        MultiThreadRunner.MemoryBarrier();

        _wheelFrictionCommands.Clear();
        _pendingForces.Clear();
        _pendingVelocityChanges.Clear();
        _pendingTorques.Clear();
        _steerCommands.Clear();

        var vehicles = _gatheredVehicles;

        for (int i = 0; i < vehicles.Count; i++)
        {
            VehicleNode node = vehicles[i];
            FasterList<WheelNode> wheels;

            // Vehicles with no wheels contribute nothing, not even pitch damping or steering.
            if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) == false) continue;

            if (wheels.Count == 0) continue;

            // Order matters: sorting needs this gather's centre of mass and forward, pairing reads
            // the sorted list, and steering ratios read the wheel transforms.
            if (node.wheelsState.wheelsChanged)
            {
                CalculateAverageForWheels(node);
                SortWheels(node);
                RearrangeSortedWheelsForAntiRoll(node);
                ComputeSteeringRatios(node);

                node.wheelsState.wheelsChanged = false;
            }

            // Refreshes currentSpeed before steering and throttle read it.
            UpdateMovement(node);

            // Inputs were gathered on the main thread in the order of the gathered vehicles, so this
            // index matches even when vehicles are added or removed in between.
            Vector3 input = _vehicleInputs[i];

            UpdateSteering(node, input.y, deltaTime);
            UpdateThrottle(node, input.x, deltaTime);

            // ApplyThrottle resets each wheel's pending forces. It runs before AddWheelForces
            // reads them later in this loop.
            if (node.groundedWheels.count > 0)
            {
                ApplyThrottle(node, input, deltaTime);
                ApplyAntiRollToWheels(node);
                CheckAndApplyForcesToCache(node);
            }

            DampPitch(node);

            for (int index = 0; index < wheels.Count; index++)
            {
                WheelNode wheelNode = wheels[index];

                if (wheelNode.wheelComponent.wheelColliderData.wheelCollider == null) continue;

                // Friction, force point and wheel forces come only from wheels of the local player
                // or of locally simulated vehicles. Steering, anti-roll and slide correction above
                // are queued for every vehicle.
                if (wheelNode.owner.isLocalPlayer == false && wheelNode.owner.isLocallySimulated == false) continue;

                if (wheelNode.wheelState.disabled) continue;

                RigidbodyState rigidbodyState = node.rigidbodyState.RBTS;

                UpdateForcePoint(wheelNode, rigidbodyState);
                UpdateWheelFriction(wheelNode, rigidbodyState);
                AddWheelForces(rigidbodyState, wheelNode);
            }
        }

        // Published only after every vehicle is done. The barrier then makes the lists and the
        // flag visible to the physics routine.
        _forcesReady = true;
        MultiThreadRunner.MemoryBarrier();
    }

    /// <summary>
    /// Pitch rate is angular velocity about the vehicle's right axis. A grounded vehicle whose rate
    /// changed by more than 0.5 since the last simulation gets an opposing velocity-change torque.
    /// With rate 2, previous 1 and damping 0.1, the torque is -0.2 about right.
    /// </summary>
    private void DampPitch(VehicleNode node)
    {
        RigidbodyState rigidbodyState = node.rigidbodyState.RBTS;
        TransformState transformState = node.transformState.TTS;

        float pitchSpeed = Vector3.Dot(rigidbodyState.angularVelocity, transformState.right);

        if (node.groundedWheels.count > 0)
        {
            float pitchChange = pitchSpeed - node.rotationDamping.previousPitchSpeed;

            if (Mathf.Abs(pitchChange) > 0.5f)
            {
                Vector3 torque = transformState.right * (pitchSpeed * node.rotationDamping.angularDamping);

                _pendingTorques.Add(new TorqueCommand(node.rigidbodyComponent.rb, -torque));
            }
        }

        // Stored even while airborne, so the first grounded simulation compares against the
        // airborne rate.
        node.rotationDamping.previousPitchSpeed = pitchSpeed;
    }

    /// <summary>
    /// Only runs when the wheels changed and the recalculateSteering flag is set. The flag is
    /// cleared either way.
    /// </summary>
    private void ComputeSteeringRatios(VehicleNode node)
    {
        if (node.wheelsState.recalculateSteering)
        {
            FasterList<WheelNode> wheels;

            if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) && wheels.Count > 0)
            {
                WheelNode frontMost = null;
                WheelNode rearMost = null;

                for (var index = 0; index < wheels.Count; index++)
                {
                    WheelNode wheelNode = wheels[index];

                    // Only left wheels are scanned, and front or rear is decided by local z.
                    if (wheelNode.wheelLayout.xSide != WheelSide.Left) continue;

                    TransformState state = wheelNode.transformState.TTS;

                    if (frontMost == null || state.localPosition.z > frontMost.transformState.TTS.localPosition.z)
                    {
                        frontMost = wheelNode;
                    }

                    if (rearMost == null || state.localPosition.z < rearMost.transformState.TTS.localPosition.z)
                    {
                        rearMost = wheelNode;
                    }
                }

                float steeringRatio = 1f;

                // A ratio other than 1 is only computed when the front-most and rear-most left
                // wheels differ and exactly one of them steers. With both or neither steering, or
                // with no left wheel to scan, the ratio stays 1.
                if (frontMost != null && frontMost != rearMost && frontMost.actorSteering.steerable != rearMost.actorSteering.steerable)
                {
                    TransformState front = frontMost.transformState.TTS;
                    TransformState rear = rearMost.transformState.TTS;

                    // Positive because the front wheel has the larger z. With wheelBase 2 and a
                    // max angle of 30°, the turning radius is 2/tan30 ≈ 3.46 and half of it is
                    // 1.73. atan(2/1.73) ≈ 49.1°, so the ratio is about 1.64.
                    float wheelBase = front.localPosition.z - rear.localPosition.z;

                    WheelNode steeringWheel = frontMost.actorSteering.steerable ? frontMost : rearMost;

                    float turningRadius = wheelBase / Mathf.Tan(steeringWheel.actorSteering.maxSteeringAngle * Mathf.Deg2Rad);
                    float halfRadius = turningRadius * 0.5f;
                    float angle = Mathf.Atan(wheelBase / halfRadius) * Mathf.Rad2Deg;

                    steeringRatio = angle / steeringWheel.actorSteering.maxSteeringAngle;
                }

                for (var index = 0; index < wheels.Count; index++)
                {
                    WheelNode wheelNode = wheels[index];

                    // The ratio is written to every steerable wheel on the vehicle, including
                    // right wheels.
                    if (wheelNode.actorSteering.steerable)
                    {
                        wheelNode.actorSteering.maxSteeringMultiplier = steeringRatio;
                    }
                }
            }

            node.wheelsState.recalculateSteering = false;
        }
    }

    /// <summary>
    /// Pushes back against sideways sliding, separately for the front and rear ends. A wheel counts
    /// as sliding when it is grounded and its slip is beyond ASYMPTOTE_SLIP_ANGLE.
    /// </summary>
    private void CheckAndApplyForcesToCache(VehicleNode node)
    {
        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) && wheels.Count > 0)
        {
            // Scales the correction with the number of grounded wheels: 1 gives 0, 2 gives 1/3, 3
            // gives 2/3, and 4 or more give 1.
            var dampingMultiplier = Mathf.Clamp01((node.groundedWheels.count - 1) / 3f);

            var slidingRear = 0f;
            var forcePointSumRear = Vector3.zero;
            var slipSumRear = Vector3.zero;
            var slidingFront = 0f;
            var forcePointSumFront = Vector3.zero;
            var slipSumFront = Vector3.zero;

            for (var index = 0; index < wheels.Count; index++)
            {
                WheelNode wheelNode = wheels[index];

                if (wheelNode.ground.grounded == false) continue;

                var sidewaysSlip = wheelNode.wheelSlip.sidewaysSlip;

                if (Mathf.Abs(sidewaysSlip) <= ASYMPTOTE_SLIP_ANGLE) continue;

                // A negative distanceFactor means the wheel is behind the centre of mass, and zero
                // counts as front. The factor is set by SortWheels only when the wheels change.
                if (wheelNode.distanceFromCarCenter.distanceFactor < 0)
                {
                    slidingRear++;
                    // This force point was set by UpdateForcePoint in the previous simulation,
                    // because that call runs later in Simulate.
                    forcePointSumRear += wheelNode.actorForcePoint.forcePoint;
                    slipSumRear += wheelNode.wheelSlip.sidewaysSlip * wheelNode.wheelSlip.sidewaysDir;
                }
                else
                {
                    slidingFront++;
                    forcePointSumFront += wheelNode.actorForcePoint.forcePoint;
                    slipSumFront += wheelNode.wheelSlip.sidewaysSlip * wheelNode.wheelSlip.sidewaysDir;
                }
            }

            var rb = node.rigidbodyComponent.rb;

            if (slidingFront > 0)
            {
                // The opposing impulse is the average slip vector of that end times the damping
                // multiplier. It is applied at the mean force point of the sliding wheels.
                Vector3 correctionForce = -slipSumFront * (dampingMultiplier / slidingFront);
                Vector3 forcePoint = forcePointSumFront / slidingFront;

                if (correctionForce.sqrMagnitude > 0.001f)
                {
                    _pendingForces.Add(new ForceCommand(rb, correctionForce, forcePoint, ForceMode.VelocityChange));
                }
            }

            if (slidingRear > 0)
            {
                // Two rear wheels slipping 0.4 and 0.6 along one direction d, with 4 grounded
                // wheels, give a sum of 1.0·d and a correction of -0.5·d. Its squared magnitude of
                // 0.25 passes the threshold.
                Vector3 correctionForce = -slipSumRear * (dampingMultiplier / slidingRear);
                Vector3 forcePoint = forcePointSumRear / slidingRear;

                if (correctionForce.sqrMagnitude > 0.001f)
                {
                    _pendingForces.Add(new ForceCommand(rb, correctionForce, forcePoint, ForceMode.VelocityChange));
                }
            }
        }
    }

    /// <summary>
    /// Measures suspension travel for every paired wheel, then applies anti-roll to at most two
    /// pairs. The forward pass takes the first usable pair from the rear of the sorted order. The
    /// backward pass takes the first usable pair from the front, unless that pair was already
    /// handled.
    /// </summary>
    private void ApplyAntiRollToWheels(VehicleNode node)
    {
        FasterList<WheelNode> pairs;

        if (_antiRollPairsByVehicle.TryGetValue(node.ID, out pairs) && pairs.Count > 0)
        {
            for (var index = 0; index < pairs.Count; index++)
            {
                WheelNode wheelNode = pairs[index];

                // Cleared here so the flags only describe this simulation's passes.
                wheelNode.antiRoll.antiRollForceApplied = false;

                float travel = 1f;

                if (wheelNode.ground.grounded)
                {
                    WheelSnapshot snapshot = wheelNode.wheelComponent.wheelColliderDataThreadSafe;

                    // A hit y of -0.7, radius 0.4 and suspension 0.5 give (0.7-0.4)/0.5 = 0.6. The
                    // result is clamped to 0..1, and an airborne wheel counts as 1.
                    travel = (-snapshot.localHitPoint.y - snapshot.radius) / snapshot.suspensionDistance;
                    travel = Mathf.Clamp01(travel);
                }

                wheelNode.wheelComponent.travel = travel;
            }

            for (var index = 0; index < pairs.Count; index += 2)
            {
                WheelNode first = pairs[index];
                // Pairs are added two at a time, so index + 1 always exists here.
                WheelNode second = pairs[index + 1];

                Rigidbody rigidBody = node.rigidbodyComponent.rb;

                if (HandleSingleAntiRoll(node.rigidbodyState.RBTS.mass, rigidBody, first, second)) break;
            }

            for (var index = pairs.Count - 1; index >= 0; index -= 2)
            {
                WheelNode first = pairs[index - 1];
                WheelNode second = pairs[index];

                // The backward pass reached the pair the forward pass already used, which means
                // only one usable pair exists.
                if (second.antiRoll.antiRollForceApplied || first.antiRoll.antiRollForceApplied) break;

                Rigidbody rigidBody = node.rigidbodyComponent.rb;

                if (HandleSingleAntiRoll(node.rigidbodyState.RBTS.mass, rigidBody, first, second)) break;
            }
        }
    }

    /// <summary>
    /// n1 is the right wheel and n2 the left wheel of a pair. The travel difference times body mass
    /// pushes the two wheels in opposite directions along the ground normal. Returns true once
    /// either wheel with a collider was handled, even when its force was too small to queue.
    /// </summary>
    private bool HandleSingleAntiRoll(float bodyMass, Rigidbody rigidBody, WheelNode n1, WheelNode n2)
    {
        // With travel 0.6 against 0.2, mass 1000 and n1's coefficient 0.5, this is 400. The right
        // wheel gets -200 along the normal and the left wheel gets +400 times its own coefficient.
        float antiRollForce = (n1.wheelComponent.travel - n2.wheelComponent.travel) * bodyMass;

        if (n1.ground.grounded || n2.ground.grounded)
        {
            WheelCollider wc1 = n1.wheelComponent.wheelColliderData.wheelCollider;

            if (wc1 != null)
            {
                n1.antiRoll.antiRollForceApplied = true;

                // An airborne wheel borrows its partner's normal, since only one of the pair has
                // to be grounded.
                Vector3 groundedNormal =
                    n1.ground.grounded ? n1.ground.hitNormal : n2.ground.hitNormal;

                Vector3 wc1AntiRoll = groundedNormal * (-antiRollForce * n1.antiRoll.antirollForce);
                Vector3 wc1WheelPosition = n1.wheelComponent.wheelColliderDataThreadSafe.position;

                if (wc1AntiRoll.sqrMagnitude > 0.001f)
                {
                    _pendingForces.Add(new ForceCommand(rigidBody, wc1AntiRoll, wc1WheelPosition, ForceMode.Force));
                }
            }

            WheelCollider wc2 = n2.wheelComponent.wheelColliderData.wheelCollider;

            if (wc2 != null)
            {
                n2.antiRoll.antiRollForceApplied = true;

                Vector3 groundedNormal =
                    n2.ground.grounded ? n2.ground.hitNormal : n1.ground.hitNormal;

                Vector3 wc2AntiRoll = groundedNormal * (antiRollForce * n2.antiRoll.antirollForce);
                Vector3 wc2WheelPosition = n2.wheelComponent.wheelColliderDataThreadSafe.position;

                if (wc2AntiRoll.sqrMagnitude > 0.001f)
                {
                    _pendingForces.Add(new ForceCommand(rigidBody, wc2AntiRoll, wc2WheelPosition, ForceMode.Force));
                }
            }
        }

        return (n2.antiRoll.antiRollForceApplied || n1.antiRoll.antiRollForceApplied);
    }

    /// <summary>
    /// Rebuilds _sortedWheels from the enabled wheels, in ascending order of their offset along
    /// forward from the centre of mass, so rear wheels come first.
    /// </summary>
    private void SortWheels(VehicleNode node)
    {
        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) && wheels.Count > 0)
        {
            _sortedWheels.Clear();

            Vector3 center = node.rigidbodyState.RBTS.worldCenterOfMass;
            Vector3 forward = node.transformState.TTS.forward;

            for (var index = 0; index < wheels.Count; index++)
            {
                WheelNode wheelNode = wheels[index];

                if (wheelNode.wheelState.disabled) continue;

                // Rounded to two decimals so wheels on one axle compare equal: 1.234 and 1.2349
                // both become 1.23. Disabled wheels keep their previous factor.
                float distanceFactor =
                    (float) Math.Round(
                        Vector3.Dot(wheelNode.transformState.TTS.position - center, forward), 2);

                wheelNode.distanceFromCarCenter.distanceFactor = distanceFactor;

                _sortedWheels.Add(wheelNode);
            }

            _sortedWheels.Sort(_distanceComparer);
        }
    }

    /// <summary>
    /// Turns the sorted wheels into right/left pairs. A wheel pairs with the next sorted wheel only
    /// if that wheel is on the opposite side with the same grid y and cube level, and any side
    /// other than Right is taken as left.
    /// </summary>
    private void RearrangeSortedWheelsForAntiRoll(VehicleNode node)
    {
        FasterList<WheelNode> pairs;

        if (_antiRollPairsByVehicle.TryGetValue(node.ID, out pairs))
        {
            pairs.Clear();

            for (var index = 0; index < _sortedWheels.Count; index++)
            {
                WheelNode current = _sortedWheels[index];
                WheelNode rightWheel;
                WheelNode leftWheel;

                if (current.wheelLayout.xSide == WheelSide.Right)
                {
                    rightWheel = current;

                    if (index + 1 < _sortedWheels.Count)
                    {
                        index++;
                        current = _sortedWheels[index];

                        if (current.wheelLayout.xSide != WheelSide.Left ||
                            (current.gridPosition.gridPosition.y != rightWheel.gridPosition.gridPosition.y ||
                             current.cubeLevel.level != rightWheel.cubeLevel.level))
                        {
                            // Steps back so the unmatched wheel starts its own pairing attempt.
                            // For sorted R, R, L on one row, the first R is dropped and the second
                            // R pairs with L.
                            index -= 1;

                            continue;
                        }

                        leftWheel = current;
                    }
                    else
                    {
                        // A last wheel with no successor ends the pass unpaired.
                        break;
                    }
                }
                else
                {
                    leftWheel = current;

                    if (index + 1 < _sortedWheels.Count)
                    {
                        index++;
                        current = _sortedWheels[index];

                        if (current.wheelLayout.xSide != WheelSide.Right ||
                            (current.gridPosition.gridPosition.y != leftWheel.gridPosition.gridPosition.y ||
                             current.cubeLevel.level != leftWheel.cubeLevel.level))
                        {
                            index -= 1;

                            continue;
                        }

                        rightWheel = current;
                    }
                    else
                    {
                        break;
                    }
                }

                pairs.Add(rightWheel);
                pairs.Add(leftWheel);
            }
        }
    }

    /// <summary>
    /// currentSpeed is the absolute speed along forward. Reverse is only reported when moving
    /// backward faster than 0.2, so tiny drift never counts as reversing.
    /// </summary>
    private void UpdateMovement(VehicleNode node)
    {
        Vector3 velocity = node.rigidbodyState.RBTS.velocity;

        float forwardSpeed = Vector3.Dot(velocity, node.transformState.TTS.forward);

        float speedAbsValue = Mathf.Abs(forwardSpeed);

        node.movement.currentSpeed = speedAbsValue;

        bool isStationary = speedAbsValue < 0.2f;

        node.movement.goesInReverse = forwardSpeed < 0 && !isStationary;
    }

    /// <summary>
    /// Averages acceleration, brake force, time to max acceleration and angular damping over the
    /// enabled wheels. Enabled accelerations of 10 and 10, with a disabled 16, give 10.
    /// </summary>
    private void CalculateAverageForWheels(VehicleNode node)
    {
        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) && wheels.Count > 0)
        {
            float acceleration = 0;
            float enabledWheels = 0;
            float brakeForce = 0;
            float timeToMaxAcceleration = 0;
            float angularDamping = 0;

            for (int i = 0; i < wheels.Count; i++)
            {
                var wheelNode = wheels[i];

                if (wheelNode.wheelState.disabled) continue;

                acceleration += wheelNode.actorAcceleration.acceleration;
                timeToMaxAcceleration += wheelNode.actorAcceleration.timeToMaxAcceleration;
                brakeForce += wheelNode.actorBrakes.brakeForce;
                angularDamping += wheelNode.actorAngularDamping.angularDamping;
                enabledWheels += 1;
            }

            // The average excludes disabled wheels. With every wheel disabled there is none to
            // take, and the last averages stay.
            if (enabledWheels == 0) return;

            var inverseCount = 1 / enabledWheels;

            node.throttle.acceleration = acceleration * inverseCount;
            node.brakes.brakeForce = brakeForce * inverseCount;
            node.throttle.timeToMaxAcceleration = timeToMaxAcceleration * inverseCount;
            node.rotationDamping.angularDamping = angularDamping * inverseCount;
        }
    }

    /// <summary>
    /// Throttle input above 0.01 in either direction drives. Anything smaller brakes, whatever the
    /// steering.
    /// </summary>
    private void ApplyThrottle(VehicleNode node, Vector3 input, float deltaTime)
    {
        if (Mathf.Abs(input.x) > 0.01f)
        {
            ApplyForceToWheels(node, input.x);
        }
        else
        {
            ApplyBrakeToWheels(node, deltaTime);
        }
    }

    /// <summary>
    /// Removes up to brakeForce·dt per grounded wheel from the forward speed, never reversing it,
    /// and splits that change evenly over the grounded wheels. Speed 5, brakeForce 10, dt 0.02 and
    /// 4 grounded wheels remove 0.8, so each wheel gets -0.2. At speed 0.3 only 0.3 is removed.
    /// </summary>
    private void ApplyBrakeToWheels(VehicleNode node, float deltaTime)
    {
        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) && wheels.Count > 0)
        {
            RigidbodyState rigidbodyState = node.rigidbodyState.RBTS;
            TransformState transformState = node.transformState.TTS;

            float forwardSpeed = Vector3.Dot(rigidbodyState.velocity, transformState.forward);
            float speed = Math.Abs(forwardSpeed);
            float brakeSpeed = node.brakes.brakeForce * deltaTime * node.groundedWheels.count;
            float remainingSpeed = Mathf.Max(speed - brakeSpeed, 0f);
            // The caller only brakes when groundedWheels.count > 0.
            float velocityChange = (speed - remainingSpeed) * -Mathf.Sign(forwardSpeed) / node.groundedWheels.count;

            for (var i = 0; i < wheels.Count; i++)
            {
                var wheelNode = wheels[i];

                wheelNode.pendingForces.pendingForce = Vector3.zero;
                wheelNode.pendingForces.pendingVelocityChangeForce = Vector3.zero;
                // Every wheel's pending forces and load are reset first. Only usable wheels then
                // receive a velocity change, while disabled, inactive and collider-less wheels
                // stay at zero.
                wheelNode.wheelLoadComponent.wheelLoad = 0;

                if (wheelNode.wheelComponent.wheelColliderData.wheelCollider != null && !wheelNode.wheelState.disabled &&
                    wheelNode.wheelActivation.isEnabled)
                {
                    WheelSnapshot snapshot = wheelNode.wheelComponent.wheelColliderDataThreadSafe;

                    Vector3 hitNormal = wheelNode.ground.hitNormal;

                    // Forward in the ground plane, rotated about the normal by the wheel's steer
                    // angle.
                    Vector3 forward = Vector3.Cross(transformState.right, hitNormal);

                    Vector3 wheelForward = Quaternion.AngleAxis(snapshot.steerAngle, hitNormal) * forward;

                    wheelNode.pendingForces.pendingVelocityChangeForce += wheelForward * velocityChange;
                }
            }
        }
    }

    /// <summary>
    /// Each usable, gripping wheel gets a force of mass × averaged acceleration × eased throttle in
    /// the input's direction. With mass 1000 and acceleration 5 that is 5000 times the throttle,
    /// per wheel.
    /// </summary>
    private void ApplyForceToWheels(VehicleNode node, float throttleInput)
    {
        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels) && wheels.Count > 0)
        {
            RigidbodyState rigidbodyState = node.rigidbodyState.RBTS;
            TransformState transformState = node.transformState.TTS;

            float throttle = Easing.Interpolate(node.throttle.currentThrottle, 1f, InterpollationCurve.FastIncrease);
            float driveForce = rigidbodyState.mass * node.throttle.acceleration;
            float direction = Math.Sign(throttleInput);

            for (var i = 0; i < wheels.Count; i++)
            {
                var wheelNode = wheels[i];

                wheelNode.pendingForces.pendingForce = Vector3.zero;
                wheelNode.pendingForces.pendingVelocityChangeForce = Vector3.zero;

                if (wheelNode.wheelComponent.wheelColliderData.wheelCollider != null && !wheelNode.wheelState.disabled &&
                    wheelNode.wheelActivation.isEnabled && Math.Abs(wheelNode.wheelSlip.sidewaysSlip) < ASYMPTOTE_SLIP_ANGLE)
                {
                    WheelSnapshot snapshot = wheelNode.wheelComponent.wheelColliderDataThreadSafe;

                    var hitNormal = wheelNode.ground.hitNormal;

                    Vector3 forward = Vector3.Cross(transformState.right, hitNormal);

                    Vector3 wheelForward = Quaternion.AngleAxis(snapshot.steerAngle, hitNormal) * forward;

                    // Share of the wheel's max speed already reached, 0..1. The downward tilt of
                    // the force grows with it.
                    var percent = Mathf.Clamp01(node.movement.currentSpeed / wheelNode.actorMaxSpeed.maxSpeed);

                    float slopeAngle = wheelNode.wheelData.downAngleForce * percent * direction;

                    // Rotating about cross(normal, forward) tilts the force out of the ground
                    // plane by slopeAngle. The tilt's sign follows the throttle direction.
                    Quaternion slopeDirection = Quaternion.AngleAxis(slopeAngle, Vector3.Cross(hitNormal, wheelForward));

                    wheelForward = slopeDirection * wheelForward;

                    float forwardForce = driveForce * throttle * direction;
                    Vector3 forceToApply = wheelForward * forwardForce;

                    wheelNode.pendingForces.pendingForce += forceToApply;

                    // Since direction is ±1, this equals the eased throttle value.
                    wheelNode.wheelLoadComponent.wheelLoad = Mathf.Abs(forwardForce / driveForce);
                }
            }
        }
    }

    /// <summary>
    /// Ramps currentThrottle from 0 to 1 over timeToMaxAcceleration. With T 2 and dt 0.02 it moves
    /// 0.01 per simulation, so a full ramp takes 100 simulations.
    /// </summary>
    private void UpdateThrottle(VehicleNode node, float input, float deltaTime)
    {
        ThrottleState throttle = node.throttle;

        // Zero ramp time means the throttle is always full.
        if (throttle.timeToMaxAcceleration == 0f)
        {
            throttle.currentThrottle = 1f;

            return;
        }

        if (node.groundedWheels.count > 0)
        {
            if (input == 0f)
            {
                throttle.currentThrottle = Mathf.Clamp01(throttle.currentThrottle - deltaTime / throttle.timeToMaxAcceleration);
            }
            else if (node.throttleInput.previousInput == input)
            {
                throttle.currentThrottle = Mathf.Clamp01(throttle.currentThrottle + deltaTime / throttle.timeToMaxAcceleration);
            }
            else
            {
                throttle.currentThrottle = throttle.currentThrottle * 0.5f;
            }
        }
        else
        {
            // Airborne vehicles lose all throttle.
            throttle.currentThrottle = 0f;
        }

        node.throttleInput.previousInput = input;
    }

    /// <summary>
    /// Runs whether or not the vehicle is grounded, and queues a steer command for every enabled,
    /// steerable wheel with a collider.
    /// </summary>
    private void UpdateSteering(VehicleNode node, float steeringInput, float deltaTime)
    {
        FasterList<WheelNode> wheels;

        if (_wheelsByVehicle.TryGetValue(node.ID, out wheels))
        {
            for (var index = 0; index < wheels.Count; index++)
            {
                WheelNode wheelNode = wheels[index];
                SteeringData steering = wheelNode.actorSteering;

                if (!wheelNode.wheelState.disabled && steering.steerable)
                {
                    float speedPercent = Mathf.Clamp01(node.movement.currentSpeed / wheelNode.actorMaxSpeed.maxSpeed);
                    // Speed reduces the limit linearly. Reduction 0.5 at full speed gives a scale
                    // of 0.5, so a max of 30° becomes 15°.
                    float steeringScale = 1f - steering.maxSteeringReduction + steering.maxSteeringReduction * (1f - speedPercent);
                    float maxAngle = steering.maxSteeringAngle * steeringScale;

                    // Back-axle wheels steer opposite to the input.
                    float axleDirection = wheelNode.wheelLayout.zSide == WheelAxle.Back ? -1f : 1f;

                    if (Mathf.Abs(steeringInput) > 0.01f)
                    {
                        steering.currentSteeringAngle += steeringInput * steering.steeringSpeed * deltaTime * axleDirection;
                        steering.currentSteeringAngle = Mathf.Clamp(steering.currentSteeringAngle, -maxAngle, maxAngle);

                        if (Settings.IsCameraSteeringEnabled() && wheelNode.owner.isLocalPlayer &&
                            !node.cameraSteering.isFreeSteering)
                        {
                            float cameraMaxAngle = Mathf.Abs(Settings.GetCameraSteeringMaxAngle());

                            steering.currentSteeringAngle = Mathf.Clamp(steering.currentSteeringAngle, -cameraMaxAngle, cameraMaxAngle);
                        }

                        steering.steeringStraight = false;
                    }
                    else if (!steering.steeringStraight)
                    {
                        // With no input the angle moves toward zero by one step. When less than a
                        // step is left it snaps to exactly zero and stops: 3 with step 2 gives 1
                        // and then 0, while 0.5 gives -1.5 and then 0.
                        steering.currentSteeringAngle -= Mathf.Sign(steering.currentSteeringAngle) * steering.steeringSpeed * deltaTime;

                        if (steering.steeringSpeed * deltaTime > Mathf.Abs(steering.currentSteeringAngle))
                        {
                            steering.currentSteeringAngle = 0f;
                            steering.steeringStraight = true;
                        }
                    }

                    WheelCollider wheelCollider = wheelNode.wheelComponent.wheelColliderData.wheelCollider;

                    if (wheelCollider != null)
                    {
                        _steerCommands.Add(new SteerCommand(wheelCollider, steering.currentSteeringAngle));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the node's movement input. Camera steering replaces y for the local player and uses
    /// the previous simulation's reverse state.
    /// </summary>
    private Vector3 GetVehicleInput(VehicleNode node)
    {
        Vector3 input = node.movementInput;

        if (Settings.IsCameraSteeringEnabled() && node.owner.isLocalPlayer)
        {
            input.y = CameraSteeringInput(
                node.cameraSteering.angleToCamera,
                node.movement.goesInReverse);
        }

        return input;
    }

    /// <summary>
    /// A camera angle of -25° gives 25/45 ≈ 0.56, and while reversing that becomes -0.56.
    /// </summary>
    private float CameraSteeringInput(float startingAngle, bool isReverse)
    {
        float steeringInput = 0;
        float angle = Mathf.Abs(startingAngle);
        float fullInputAngle = 45f;

        // Camera angles within ±5° give no steering input. Beyond that the magnitude rises
        // linearly and reaches 1 at 45°. The sign is flipped while reversing, so the camera
        // direction keeps its meaning.
        if (Mathf.Abs(startingAngle) > 5f)
        {
            if (startingAngle < 0)
            {
                steeringInput = 1;
            }
            else if (startingAngle > 0)
            {
                steeringInput = -1;
            }

            float percentage = Mathf.Clamp01(angle / fullInputAngle);

            steeringInput *= percentage;

            if (isReverse)
            {
                steeringInput *= -1;
            }
        }

        return steeringInput;
    }

    /// <summary>
    /// Sideways stiffness blends from the stopped value toward the moving value as speed rises.
    /// With maxSpeed 20 the full blend is reached at 7, so speed 3.5 gives 0.5, and stiffnesses of
    /// 1 and 2 give 1.5.
    /// </summary>
    private void UpdateWheelFriction(WheelNode wheelNode, RigidbodyState rigidbodyState)
    {
        var stiffness = wheelNode.actorWheelFriction.stoppedFrictionStiffness;
        var motorTorque = 0f;

        var speed = rigidbodyState.velocity.magnitude / (wheelNode.actorMaxSpeed.maxSpeed * MOVING_FRICTION_SPEED_FRACTION);

        speed = Mathf.Clamp01(speed);

        // Below 5% of that speed the stopped stiffness and zero torque are used.
        if (speed > 0.05f)
        {
            var goingFasterDelta =
                wheelNode.actorWheelFriction.movingFrictionStiffness -
                wheelNode.actorWheelFriction.stoppedFrictionStiffness;

            goingFasterDelta *= speed;

            stiffness += goingFasterDelta;

            motorTorque = MIN_MOTOR_TORQUE;
        }

        WheelCollider wheelCollider = wheelNode.wheelComponent.wheelColliderData.wheelCollider;

        _wheelFrictionCommands.Add(new WheelFrictionCommand(stiffness, motorTorque, wheelCollider));
    }

    /// <summary>
    /// Moves the force point vertically toward the centre of mass, dropping x and z offsets. Upward
    /// moves are capped at 1, so a centre 1.5 above gives +1 and one 0.4 below gives -0.4.
    /// </summary>
    private void UpdateForcePoint(WheelNode wheelNode, RigidbodyState rigidbodyState)
    {
        Vector3 currentCenterOfMass = rigidbodyState.worldCenterOfMass;
        Vector3 wheelForcePoint = wheelNode.forcePointState.forcePointComponentTS;
        Vector3 offset = currentCenterOfMass - wheelForcePoint;

        Vector3 limitedOffset = new Vector3(0, Mathf.Min(offset.y, 1f), 0);

        wheelNode.actorForcePoint.forcePoint = wheelForcePoint + limitedOffset;
    }

    /// <summary>
    /// Scales the drive force by the angle between it and world up. Below angleWithMinFriction the
    /// scalar is minFrictionScalar, and from angleWithMaxFriction on it is 1. With 30 and 60, a min
    /// scalar of 0.2 and an angle of 45, t is 0.5 and the scalar is 0.6.
    /// </summary>
    private void UpdateSlopeScalar(WheelNode wheelNode)
    {
        float scalar = 1f;
        SlopeFrictionData slopeFriction = wheelNode.slopeFriction;

        float angle = Vector3.Angle(wheelNode.pendingForces.pendingForce, Vector3.up);

        if (angle < wheelNode.slopeFriction.angleWithMinFriction)
        {
            scalar = slopeFriction.minFrictionScalar;
        }
        else if (angle < wheelNode.slopeFriction.angleWithMaxFriction)
        {
            float maxFrictionAngle = slopeFriction.angleWithMaxFriction;
            float t = (angle - maxFrictionAngle) / (slopeFriction.angleWithMinFriction - maxFrictionAngle);

            scalar = t * slopeFriction.minFrictionScalar + (1f - t) * 1f;
        }

        wheelNode.slopeScalar.currentSlopeScalar = scalar;
    }

    /// <summary>
    /// Only grounded wheels queue anything. The slope-scaled drive force is applied at the wheel's
    /// force point, and the brake change is applied at the centre.
    /// </summary>
    private void AddWheelForces(RigidbodyState rigidbodyState, WheelNode wheelNode)
    {
        if (wheelNode.ground.grounded)
        {
            UpdateSlopeScalar(wheelNode);

            Vector3 force = wheelNode.pendingForces.pendingForce * wheelNode.slopeScalar.currentSlopeScalar;
            Rigidbody rb = wheelNode.rigidbodyComponent.rb;

            if (force.sqrMagnitude > 0.01f)
            {
                // A body nearly at rest gets zero stiffness and minimal torque. This command
                // follows UpdateWheelFriction's command for the same collider, so its values are
                // applied last.
                if (rigidbodyState.velocity.sqrMagnitude < 0.01f)
                {
                    WheelCollider wheelCollider = wheelNode.wheelComponent.wheelColliderData.wheelCollider;

                    _wheelFrictionCommands.Add(new WheelFrictionCommand(0f, MIN_MOTOR_TORQUE, wheelCollider));
                }

                if (force.sqrMagnitude > 0.001f)
                {
                    _pendingForces.Add(new ForceCommand(rb, force, wheelNode.actorForcePoint.forcePoint, ForceMode.Force));
                }
            }

            Vector3 velocityChange = wheelNode.pendingForces.pendingVelocityChangeForce;

            if (velocityChange.sqrMagnitude > 0.001f)
            {
                _pendingVelocityChanges.Add(new ForceCommand(rb, velocityChange, ForceMode.VelocityChange));
            }
        }
    }

    private struct SteerCommand
    {
        public WheelCollider collider;
        public float         steeringAngle;

        public SteerCommand(WheelCollider collider, float steeringAngle)
        {
            this.collider = collider;
            this.steeringAngle = steeringAngle;
        }
    }

    /// <summary>
    /// Ascending distanceFactor, so rear wheels sort first. Equal factors compare as 0, leaving
    /// their relative order to the sort.
    /// </summary>
    private sealed class DistanceComparer : IComparer<WheelNode>
    {
        public int Compare(WheelNode a, WheelNode b)
        {
            if (a.distanceFromCarCenter.distanceFactor < b.distanceFromCarCenter.distanceFactor)
            {
                return -1;
            }

            if (a.distanceFromCarCenter.distanceFactor > b.distanceFromCarCenter.distanceFactor)
            {
                return 1;
            }

            return 0;
        }
    }

    private struct WheelFrictionCommand
    {
        public float         motorTorque;
        public float         stiffness;
        public WheelCollider collider;

        public WheelFrictionCommand(float stiffness, float motorTorque, WheelCollider collider)
        {
            this.stiffness = stiffness;
            this.motorTorque = motorTorque;
            this.collider = collider;
        }
    }

    /// <summary>
    /// Adapts one simulation to the task scheduler. Each MoveNext simulates once under the
    /// simulation lock using the latest delta, then reports completion.
    /// </summary>
    private sealed class SimulationRunner : IEnumerator
    {
        private readonly VehiclePhysicsEngine _engine;

        public SimulationRunner(VehiclePhysicsEngine engine)
        {
            _engine = engine;
        }

        public bool MoveNext()
        {
            lock (_engine._simulationLock)
            {
                _engine.Simulate(_engine._deltaTime);
            }

            return false;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        public object Current
        {
            get { return null; }
        }
    }

    private struct ForceCommand
    {
        public Vector3   applyPoint;
        public Vector3   force;
        public Rigidbody body;
        public ForceMode mode;

        /// <summary>
        /// Used for velocity changes applied at the centre, so applyPoint stays zero and is not
        /// read for these.
        /// </summary>
        public ForceCommand(Rigidbody body, Vector3 force, ForceMode mode)
        {
            this.force = force;
            this.applyPoint = Vector3.zero;
            this.body = body;
            this.mode = mode;
        }

        public ForceCommand(Rigidbody body, Vector3 force, Vector3 applyPoint, ForceMode mode)
            : this(body, force, mode)
        {
            this.applyPoint = applyPoint;
        }
    }

    private struct TorqueCommand
    {
        public Rigidbody body;
        public Vector3   torque;

        public TorqueCommand(Rigidbody body, Vector3 torque)
        {
            this.body = body;
            this.torque = torque;
        }
    }
}
