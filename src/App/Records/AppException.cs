/*
 * Defines a serializable exception base type whose public constructors pass an optional message
 * and inner exception on to Exception.
 */
using System;

namespace App.Records;

[Serializable]
public class AppException : Exception
{
    public AppException() { }
    public AppException(string message) : base(message) { }
    public AppException(string message, Exception innerException) : base(message, innerException) { }
    protected AppException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { }
}
