using System;

namespace SdkWrapper
{
    /// <summary>
    /// A failure reported by a vendor's native library. Code is the vendor's error code, or 0
    /// where the failure carries none.
    /// </summary>
    public class JalteVikSdkWrapperException : Exception
    {
        public JalteVikSdkWrapperException(string message, Vendors vendor, int code) : base(message)
        {
            Vendor = vendor;
            Code = code;
        }

        public JalteVikSdkWrapperException(string message, Vendors vendor) : this(message, vendor, 0)
        {
        }

        public Vendors Vendor { get; }

        public int Code { get; }
    }

    /// <summary>
    /// The native library failed inside itself.
    /// </summary>
    public class JalteVikSdkWrapperSystemException : JalteVikSdkWrapperException
    {
        public JalteVikSdkWrapperSystemException(Vendors vendor, int code) : base($"{vendor} SDK system error ({code})", vendor, code)
        {
        }
    }

    /// <summary>
    /// The device could not be reached or the connection failed.
    /// </summary>
    public class JalteVikSdkWrapperNetworkException : JalteVikSdkWrapperException
    {
        public JalteVikSdkWrapperNetworkException(string message, Vendors vendor, int code) : base(message, vendor, code)
        {
        }

        public JalteVikSdkWrapperNetworkException(string message, Vendors vendor) : base(message, vendor)
        {
        }
    }

    /// <summary>
    /// The call was refused: a bad handle, channel or parameter.
    /// </summary>
    public class JalteVikSdkWrapperOperationException : JalteVikSdkWrapperException
    {
        public JalteVikSdkWrapperOperationException(string message, Vendors vendor, int code) : base(message, vendor, code)
        {
        }

        public JalteVikSdkWrapperOperationException(string message, Vendors vendor) : base(message, vendor)
        {
        }
    }

    /// <summary>
    /// The device refused the account.
    /// </summary>
    public class JalteVikSdkWrapperAuthenticationException : JalteVikSdkWrapperException
    {
        public JalteVikSdkWrapperAuthenticationException(string message, Vendors vendor) : base(message, vendor)
        {
        }
    }
}
