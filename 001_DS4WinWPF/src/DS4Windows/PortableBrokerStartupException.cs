using System.IO.Pipes;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.TaskScheduler;
using static WindowsDeviceInterop;
using NAudio.CoreAudioApi;
using TerminalVelocity.BasicInputs;
using TerminalVelocity.Vibration;
using static TerminalVelocity.BasicInputs.XInputInterop;

namespace DS4Windows;

/// <summary>
/// Reports a broker startup failure. The second constructor keeps the underlying cause as
/// InnerException.
/// </summary>
internal sealed class PortableBrokerStartupException : Exception
{
    internal PortableBrokerStartupException(string message) : base(message) { }
    internal PortableBrokerStartupException(string message, Exception innerException) : base(message, innerException) { }
}
