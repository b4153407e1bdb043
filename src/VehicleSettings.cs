/// <summary>
/// Holds the camera steering switch and its maximum angle, fixed at construction and only read
/// through the two getters; the example passes false and 0.
/// </summary>
public sealed class VehicleSettings
{
    private readonly bool  _cameraSteeringEnabled;
    private readonly float _cameraSteeringMaxAngle;

    public VehicleSettings(bool cameraSteeringEnabled, float cameraSteeringMaxAngle)
    {
        _cameraSteeringEnabled = cameraSteeringEnabled;
        _cameraSteeringMaxAngle = cameraSteeringMaxAngle;
    }

    public bool IsCameraSteeringEnabled()
    {
        return _cameraSteeringEnabled;
    }

    public float GetCameraSteeringMaxAngle()
    {
        return _cameraSteeringMaxAngle;
    }
}
