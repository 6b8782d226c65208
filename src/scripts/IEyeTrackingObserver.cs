/// <summary>
/// Receives every gaze estimate of an EyeTrackingProducer it is registered with
/// </summary>
public interface IEyeTrackingObserver
{
    void OnEyeDataUpdate(EyeTrackingData data);
}
