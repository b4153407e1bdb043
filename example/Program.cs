/*
 * Drives one vehicle from standard input: each line of throttle, steering and a frame count sets
 * the vehicle's movement input, runs that many fixed steps of the stub frame loop, then prints the
 * forward speed and each wheel's collider values. The engine goes into the root before any node is
 * built, since BuildNode hands a node only to engines already added. The wheels share the
 * vehicle's owner and rigidbody component objects, so they carry its groupId and push on one
 * Rigidbody.
 */
using System;
using System.Globalization;
using System.Threading;
using Svelto.ECS;
using Svelto.Tasks;
using UnityEngine;

/// <summary>
/// Does the host's part for the vehicle physics engine: builds one four-wheeled vehicle, feeds it
/// the input read from standard input and runs the frame loop of the stand-ins in stubs/.
/// </summary>
public static class Program
{
    /// <summary>
    /// Matches the 0.02 s step that the stub Rigidbody scales forces by, so a run of frames takes
    /// at least as long in wall time as it simulates.
    /// </summary>
    public const int FIXED_STEP_MILLISECONDS = 20;

    public static void Main()
    {
        EnginesRoot root = new EnginesRoot();

        root.AddEngine(new VehiclePhysicsEngine {Settings = new VehicleSettings(false, 0f)});

        VehicleNode vehicle = MakeVehicle(1);
        WheelNode[] wheels = MakeWheels(vehicle);

        root.BuildNode(vehicle);

        foreach (WheelNode wheel in wheels) root.BuildNode(wheel);

        string line;

        while ((line = Console.ReadLine()) != null)
        {
            // Splits on any white space and drops empty pieces, so "1  0.5 50" gives three words:
            // throttle 1, steering 0.5 and 50 frames.
            string[] words = line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
            float throttle = 0f;
            float steering = 0f;
            int frames = 0;

            // Floats are read with the invariant culture, so the decimal point is always a dot;
            // frames use the current culture's integer rules.
            if (words.Length != 3 ||
                !float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out throttle) ||
                !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out steering) ||
                !int.TryParse(words[2], out frames))
            {
                Console.WriteLine("cannot read \"{0}\": a line is throttle steering frames", line);

                continue;
            }

            vehicle.movementInput = new Vector3(throttle, steering, 0f);

            // A frame count of zero or below runs no step but still prints the current state.
            RunFrames(frames);

            Rigidbody rb = vehicle.rigidbodyComponent.rb;

            // The velocity's component along the body's forward axis, negative when it moves
            // backwards.
            Console.WriteLine("speed {0:F2}", Vector3.Dot(rb.velocity, vehicle.transformComponent.T.forward));

            foreach (WheelNode wheel in wheels)
            {
                WheelCollider wc = wheel.wheelComponent.wheelColliderData.wheelCollider;

                Console.WriteLine("  {0,-5} {1,-5} steerAngle {2,6:F2} stiffness {3:F2} motorTorque {4}",
                                  wheel.wheelLayout.zSide, wheel.wheelLayout.xSide, wc.steerAngle,
                                  wc.sidewaysFriction.stiffness, wc.motorTorque);
            }
        }

        // Nodes leave in the reverse of the order they were built.
        foreach (WheelNode wheel in wheels) root.RemoveNode(wheel);

        root.RemoveNode(vehicle);
    }

    public static void RunFrames(int frames)
    {
        for (int frame = 0; frame < frames; frame++)
        {
            StandardSchedulers.RunFixedStep();

            Thread.Sleep(FIXED_STEP_MILLISECONDS);
        }
    }

    public static VehicleNode MakeVehicle(int ID)
    {
        VehicleNode vehicle = new VehicleNode(ID);

        vehicle.owner.groupId = ID;
        vehicle.owner.isLocalPlayer = true;
        vehicle.transformComponent.T = new Transform();
        // With the stub Rigidbody, a force F in ForceMode.Force changes the velocity by F / 1000 *
        // 0.02 per call.
        vehicle.rigidbodyComponent.rb = new Rigidbody {mass = 1000f};

        return vehicle;
    }

    /// <summary>
    /// Front and back, left and right wheels of the vehicle, 1.6 apart and 2.4 from axle to axle
    /// around its centre, the front pair steerable, each touching flat ground 0.55 below it.
    /// </summary>
    public static WheelNode[] MakeWheels(VehicleNode vehicle)
    {
        WheelNode[] wheels = new WheelNode[4];

        for (int index = 0; index < wheels.Length; index++)
        {
            // Wheel IDs follow the vehicle's: for vehicle 1 they are 2, 3, 4 and 5.
            WheelNode wheel = new WheelNode(vehicle.ID + 1 + index);
            bool left = index % 2 == 0;
            bool front = index < 2;
            // Index 0 is front left at (-0.8, 0, 1.2), 1 front right at (0.8, 0, 1.2), 2 back left
            // and 3 back right at (0.8, 0, -1.2).
            Vector3 position = new Vector3(left ? -0.8f : 0.8f, 0f, front ? 1.2f : -1.2f);
            Transform transform = new Transform {position = position, localPosition = position};

            WheelCollider wheelCollider = new WheelCollider {transform = transform, radius = 0.4f, suspensionDistance = 0.3f};

            // A non-null groundHit makes GetGroundHit report contact on every step; 0.55 equals
            // the 0.4 radius plus half the 0.3 suspension distance.
            wheelCollider.groundHit = new WheelHit {point = position - new Vector3(0f, 0.55f, 0f), normal = Vector3.up};

            wheel.owner = vehicle.owner;
            wheel.rigidbodyComponent = vehicle.rigidbodyComponent;
            wheel.transformComponent.T = transform;
            // One Transform serves as the wheel's transform, its force point and its collider's
            // transform.
            wheel.actorForcePoint.forcePointTransform = transform;
            wheel.wheelComponent.wheelColliderData.wheelCollider = wheelCollider;
            wheel.wheelLayout.xSide = left ? WheelSide.Left : WheelSide.Right;
            wheel.wheelLayout.zSide = front ? WheelAxle.Front : WheelAxle.Back;
            wheel.actorSteering.steerable = front;
            wheel.actorSteering.maxSteeringAngle = 30f;
            wheel.actorSteering.maxSteeringReduction = 0.4f;
            wheel.actorSteering.steeringSpeed = 60f;
            wheel.actorAcceleration.acceleration = 2f;
            wheel.actorAcceleration.timeToMaxAcceleration = 0.5f;
            wheel.actorBrakes.brakeForce = 5f;
            wheel.actorAngularDamping.angularDamping = 0.5f;
            wheel.actorMaxSpeed.maxSpeed = 20f;
            wheel.actorWheelFriction.stoppedFrictionStiffness = 2f;
            wheel.actorWheelFriction.movingFrictionStiffness = 1f;
            wheel.slopeFriction = new SlopeFrictionData {angleWithMinFriction = 30f, angleWithMaxFriction = 60f, minFrictionScalar = 0.5f};
            wheel.antiRoll.antirollForce = 1f;

            wheels[index] = wheel;
        }

        return wheels;
    }
}
