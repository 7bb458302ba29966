using System.Net.Http.Json;
using System.Text.Json.Serialization;
using DpsMeter.Core;

namespace DpsMeter.Desktop.Services.Updates;

/// <summary>
/// UpToDate is the zero default of this status.
/// </summary>
public enum UpdateCheckStatus { UpToDate, Available, Unavailable }
