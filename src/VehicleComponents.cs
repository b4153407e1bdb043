/*
 * Defines the data the vehicle and wheel nodes carry: small classes, each holding the fields of
 * one concern, and value structs. A class component is a reference, so two nodes can hold one
 * instance and see each other's writes, as the example's wheels do with their vehicle's owner and
 * rigidbody component. The structs SlopeFrictionData, TransformState, RigidbodyState and
 * WheelSnapshot are copied on every assignment, so a copy does not follow later changes of its
 * source.
 */
using Svelto.ECS;
using UnityEngine;

public enum WheelSide
{
    Left,
    Right
}

public enum WheelAxle
{
    Front,
    Back
}

/// <summary>
/// In the example one instance is shared by a vehicle and its wheels, so groupId holds the
/// vehicle's ID for all of them.
/// </summary>
public class OwnerComponent
{
    public int  groupId;
    public bool isLocalPlayer;
    public bool isLocallySimulated;
}

public class TransformComponent
{
    public Transform T;
}

public class TransformStateComponent
{
    /// <summary>
    /// TTS is a field, not a property, so its members can be set in place through the component;
    /// copying it to a local takes a snapshot instead.
    /// </summary>
    public TransformState TTS;
}

public class RigidbodyComponent
{
    public Rigidbody rb;
}

public class BrakesComponent
{
    public float brakeForce;
}

public class WheelsStateComponent
{
    // True from the start, so a new vehicle's first step computes its wheels' averages, order,
    // anti-roll pairs and steering ratio whichever of its nodes was built first.
    public bool wheelsChanged       = true;
    public bool recalculateSteering = true;
}

public class RigidbodyStateComponent
{
    public RigidbodyState RBTS;
}

public class GroundedWheelsComponent
{
    public int count;
}

public class RotationDampingComponent
{
    public float previousPitchSpeed;
    public float angularDamping;
}

public class MovementComponent
{
    public float currentSpeed;
    public bool  goesInReverse;
}

public class ThrottleState
{
    public float acceleration;
    public float timeToMaxAcceleration;
    public float currentThrottle;
}

public class ThrottleInputComponent
{
    public float previousInput;
}

public class CameraSteeringComponent
{
    public bool  isFreeSteering;
    public float angleToCamera;
}

public class WheelStateComponent
{
    /// <summary>
    /// Setting value calls each listener with the sender ID given at construction, the wheel's ID
    /// in WheelNode; it is null until assigned, and disabled reads through it.
    /// </summary>
    public DispatchOnSet<bool> isPartDisabled;

    public bool disabled
    {
        get { return isPartDisabled.value; }
    }
}

public class WheelComponent
{
    /// <summary>
    /// Created up front, so a host only has to assign wheelCollider; the snapshot beside it is all
    /// zeros until filled.
    /// </summary>
    public WheelColliderData wheelColliderData = new WheelColliderData();
    public WheelSnapshot     wheelColliderDataThreadSafe;
    public float             travel;
}

public class WheelColliderData
{
    public WheelCollider wheelCollider;
}

public class SteeringData
{
    public bool  steerable;
    public float currentSteeringAngle;
    public float maxSteeringAngle;
    public float maxSteeringMultiplier;
    public float maxSteeringReduction;
    public float steeringSpeed;
    public bool  steeringStraight;
}

public class ForcePointStateComponent
{
    public Vector3 forcePointComponentTS;
}

public class ForcePointComponent
{
    public Transform forcePointTransform;
    public Vector3   forcePoint;
}

public class WheelSlipComponent
{
    public float   forwardSlip;
    public float   sidewaysSlip;
    public Vector3 sidewaysDir;
}

public class WheelGroundComponent
{
    public Vector3 hitNormal;
    public bool    grounded;
}

public class WheelLayoutComponent
{
    public WheelSide xSide;
    public WheelAxle zSide;
}

public class DistanceFromCenterComponent
{
    public float distanceFactor;
}

public class AntiRollComponent
{
    public bool  antiRollForceApplied;
    public float antirollForce;
}

public class GridPositionComponent
{
    public Vector3 gridPosition;
}

public class CubeLevelComponent
{
    public int level;
}

public class AccelerationComponent
{
    public float acceleration;
    public float timeToMaxAcceleration;
}

public class AngularDampingComponent
{
    public float angularDamping;
}

public class PendingForcesComponent
{
    public Vector3 pendingForce;
    public Vector3 pendingVelocityChangeForce;
}

public class WheelLoadComponent
{
    public float wheelLoad;
}

public class WheelActivationComponent
{
    /// <summary>
    /// A new component has isEnabled true until something clears it.
    /// </summary>
    public bool isEnabled = true;
}

public class MaxSpeedComponent
{
    public float maxSpeed;
}

public class WheelDataComponent
{
    public float downAngleForce;
}

public class WheelFrictionComponent
{
    public float stoppedFrictionStiffness;
    public float movingFrictionStiffness;
}

public class SlopeScalarComponent
{
    public float currentSlopeScalar;
}

/// <summary>
/// Held by value in WheelNode, so the example assigns all three fields at once; an unset instance
/// is all zeros.
/// </summary>
public struct SlopeFrictionData
{
    public float angleWithMinFriction;
    public float angleWithMaxFriction;
    public float minFrictionScalar;
}

public struct TransformState
{
    public Vector3 forward;
    public Vector3 right;
    public Vector3 localPosition;
    public Vector3 position;

    /// <summary>
    /// Leaves position at Vector3.zero.
    /// </summary>
    public TransformState(Vector3 forward, Vector3 right, Vector3 localPosition)
        : this(forward, right, localPosition, Vector3.zero)
    {
    }

    public TransformState(Vector3 forward, Vector3 right, Vector3 localPosition, Vector3 position)
    {
        this.forward = forward;
        this.right = right;
        this.localPosition = localPosition;
        this.position = position;
    }
}

public struct RigidbodyState
{
    public Vector3 worldCenterOfMass;
    public Vector3 angularVelocity;
    public Vector3 velocity;
    public float   mass;

    public RigidbodyState(Vector3 worldCenterOfMass, Vector3 angularVelocity, Vector3 velocity, float mass)
    {
        this.worldCenterOfMass = worldCenterOfMass;
        this.angularVelocity = angularVelocity;
        this.velocity = velocity;
        this.mass = mass;
    }
}

/// <summary>
/// A copy of a wheel collider's values, taken on the main thread for the simulation's thread.
/// </summary>
public struct WheelSnapshot
{
    public Vector3 localHitPoint;
    public float   radius;
    public float   suspensionDistance;
    public Vector3 position;
    public float   steerAngle;
}
