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
    }

    /// <summary>
    /// Commands of GetDevConfig and SetDevConfig.
    /// </summary>
    public enum DevConfigCommand : uint
    {
    }

    /// <summary>
    /// Abilities asked for with QuerySystemInfo.
    /// </summary>
    public enum SystemAbilityTypes
    {
    }

    /// <summary>
    /// PTZ commands of DhPtzControlEx.
    /// </summary>
    public enum DhPtzCommands
    {
    }
}
