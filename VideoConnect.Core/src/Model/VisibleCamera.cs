namespace VideoConnect.Core.Model
{
    /// <summary>Показываемая камера магазина вместе с её устройством.</summary>
    public sealed class VisibleCamera
    {
        public CameraConfig Camera { get; set; }

        public DeviceConfig Device { get; set; }
    }
}
