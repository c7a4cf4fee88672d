namespace SdkWrapper
{
    /// <summary>
    /// Device makers whose native libraries the wrapper family covers. An exception names the one
    /// whose library failed.
    /// </summary>
    public enum Vendors
    {
        Dahua
    }
}
