using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using DpsMeter.Capture;
using Microsoft.Win32;

namespace DpsMeter.Desktop.Services;

/// <summary>
/// RestartRequired is a separate outcome from Installed.
/// </summary>
public enum NpcapInstallStatus { Installed, Cancelled, Failed, RestartRequired }
public enum NpcapInstallationState { Available, Missing, Unavailable }
