/*
 * Defines an exception that carries a message and, optionally, the exception that caused it; both
 * go unchanged to the base Exception.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace DS4Windows;

internal sealed class PortableBrokerStartupException : Exception
{
    internal PortableBrokerStartupException(string message) : base(message) { }
    internal PortableBrokerStartupException(string message, Exception innerException) : base(message, innerException) { }
}
