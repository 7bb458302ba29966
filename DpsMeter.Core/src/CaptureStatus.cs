namespace DpsMeter.Core;

/// <summary>
/// State of the capture service; each change of a live capture's state is reported once as text.
/// </summary>
public enum CaptureStatus
{
    Stopped,
    WaitingForGame,
    Capturing
}
