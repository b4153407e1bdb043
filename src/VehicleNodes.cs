/*
 * Defines the two node types the engine receives: a vehicle body and a wheel, each a bundle of
 * component instances plus an ID fixed at construction. Every component field starts with its own
 * new instance, so nodes share nothing until the host assigns shared ones, as the example does
 * with a wheel's owner and rigidbody component. WheelNode's constructor also creates the wheel's
 * DispatchOnSet with the wheel's ID, so listeners of its disabled state learn which wheel changed.
 */
using Svelto.ECS;
using UnityEngine;

/// <summary>
/// The body of a vehicle, whose wheels are the WheelNodes with its ID as their owner.groupId.
/// </summary>
public sealed class VehicleNode : INode
{
    public OwnerComponent           owner              = new OwnerComponent();
    public TransformComponent       transformComponent = new TransformComponent();
    public TransformStateComponent  transformState     = new TransformStateComponent();
    public RigidbodyComponent       rigidbodyComponent = new RigidbodyComponent();
    public WheelsStateComponent     wheelsState        = new WheelsStateComponent();
    public RigidbodyStateComponent  rigidbodyState     = new RigidbodyStateComponent();
    public GroundedWheelsComponent  groundedWheels     = new GroundedWheelsComponent();
    public RotationDampingComponent rotationDamping    = new RotationDampingComponent();
    public MovementComponent        movement           = new MovementComponent();
    public ThrottleState            throttle           = new ThrottleState();
    public BrakesComponent          brakes             = new BrakesComponent();
    public ThrottleInputComponent   throttleInput      = new ThrottleInputComponent();
    public CameraSteeringComponent  cameraSteering     = new CameraSteeringComponent();

    /// <summary>
    /// x is the throttle, y the steering; z is passed on with them.
    /// </summary>
    public Vector3                  movementInput;

    /// <summary>
    /// The ID cannot change afterwards; the stub root's TryQueryNode matches nodes by it and by
    /// type.
    /// </summary>
    public VehicleNode(int ID)
    {
        this.ID = ID;
    }

    public int ID { get; private set; }
}

public sealed class WheelNode : INode
{
    /// <summary>
    /// A wheel gets its own owner here; the example replaces it with its vehicle's, which carries
    /// the groupId that links the two.
    /// </summary>
    public OwnerComponent               owner                 = new OwnerComponent();
    public TransformComponent           transformComponent    = new TransformComponent();
    public TransformStateComponent      transformState        = new TransformStateComponent();
    /// <summary>
    /// Starts as its own empty component, so rb is null until it is shared with the vehicle's or
    /// set.
    /// </summary>
    public RigidbodyComponent           rigidbodyComponent    = new RigidbodyComponent();
    public WheelStateComponent          wheelState            = new WheelStateComponent();
    public WheelComponent               wheelComponent        = new WheelComponent();
    public SteeringData                 actorSteering         = new SteeringData();
    public ForcePointStateComponent     forcePointState       = new ForcePointStateComponent();
    public ForcePointComponent          actorForcePoint       = new ForcePointComponent();
    public WheelSlipComponent           wheelSlip             = new WheelSlipComponent();
    public WheelGroundComponent         ground                = new WheelGroundComponent();
    public WheelLayoutComponent         wheelLayout           = new WheelLayoutComponent();
    public DistanceFromCenterComponent  distanceFromCarCenter = new DistanceFromCenterComponent();
    public AntiRollComponent            antiRoll              = new AntiRollComponent();
    public GridPositionComponent        gridPosition          = new GridPositionComponent();
    public CubeLevelComponent           cubeLevel             = new CubeLevelComponent();
    public AccelerationComponent        actorAcceleration     = new AccelerationComponent();
    public BrakesComponent              actorBrakes           = new BrakesComponent();
    public AngularDampingComponent      actorAngularDamping   = new AngularDampingComponent();
    public PendingForcesComponent       pendingForces         = new PendingForcesComponent();
    public WheelLoadComponent           wheelLoadComponent    = new WheelLoadComponent();
    public WheelActivationComponent     wheelActivation       = new WheelActivationComponent();
    public MaxSpeedComponent            actorMaxSpeed         = new MaxSpeedComponent();
    public WheelDataComponent           wheelData             = new WheelDataComponent();
    public WheelFrictionComponent       actorWheelFriction    = new WheelFrictionComponent();
    /// <summary>
    /// A struct with no initialiser: all zeros until the host assigns it.
    /// </summary>
    public SlopeFrictionData            slopeFriction;
    public SlopeScalarComponent         slopeScalar           = new SlopeScalarComponent();

    public WheelNode(int ID)
    {
        this.ID = ID;

        // Must happen here, since WheelStateComponent leaves isPartDisabled null and its disabled
        // property reads through it; assigning a new instance later would not carry over listeners
        // added to this one.
        wheelState.isPartDisabled = new DispatchOnSet<bool>(ID);
    }

    public int ID { get; private set; }
}
