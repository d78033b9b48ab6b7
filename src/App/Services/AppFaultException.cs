/*
 * Derives a serializable exception from AppException whose constructors pass their arguments
 * unchanged to the matching base constructors, so handlers catching AppException also catch this
 * type.
 */
using System;

namespace App.Services;

/// <summary>
/// Genel uygulama istisna sınıfı.
/// </summary>
[Serializable]
public class AppFaultException : App.Records.AppException
{
    public AppFaultException() { }
    public AppFaultException(string message) : base(message) { }
    public AppFaultException(string message, Exception innerException) : base(message, innerException) { }
    protected AppFaultException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}
