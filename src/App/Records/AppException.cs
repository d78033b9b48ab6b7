using System;

namespace App.Records;

[Serializable]
public class AppException : Exception
{
    public AppException() { }
    public AppException(string r) : base(r) { }
    /// <summary>
    /// Keeps the underlying cause as InnerException for callers to inspect.
    /// </summary>
    public AppException(string r, Exception s) : base(r, s) { }
    protected AppException(System.Runtime.Serialization.SerializationInfo r, System.Runtime.Serialization.StreamingContext s) { }
}
