namespace SdkWrapper.Dahua
{
    /// <summary>
    /// Stream kinds for RealPlayEx.
    /// </summary>
    public enum RealplayTypes
    {
        RealPlay = 0
    }

    /// <summary>
    /// Record kinds for the record search calls.
    /// </summary>
    public enum RecordFileTypes
    {
        All = 0
    }

    /// <summary>
    /// Commands of GetDevConfig and SetDevConfig.
    /// </summary>
    public enum DevConfigCommand : uint
    {
        /// <summary>
        /// The device clock, a NetTime, on channel -1.
        /// </summary>
        TimeConfig = 0x0008
    }

    /// <summary>
    /// Abilities asked for with QuerySystemInfo.
    /// </summary>
    public enum SystemAbilityTypes
    {
        /// <summary>
        /// Answers 4 bytes: watermark supported (1 = yes), what it marks (0 text, 1 image, 2 both).
        /// </summary>
        WatermarkConfig = 17
    }

    /// <summary>
    /// PTZ commands of DhPtzControlEx.
    /// </summary>
    public enum DhPtzCommands
    {
        Up = 0
    }
}
