using System;

namespace App.Services;

/// <summary>
/// Genel uygulama istisna sınıfı.
/// </summary>
[Serializable]
public class AppFaultException : App.Records.AppException
{
    public AppFaultException() { }
    public AppFaultException(string f) : base(f) { }
    /// <summary>
    /// Wraps the original error as InnerException; a catch for AppException also catches this type.
    /// </summary>
    public AppFaultException(string f, Exception h) : base(f, h) { }
    protected AppFaultException(System.Runtime.Serialization.SerializationInfo f, System.Runtime.Serialization.StreamingContext h) : base(f, h) { }
}
