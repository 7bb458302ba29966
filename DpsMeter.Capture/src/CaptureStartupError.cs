/*
 * Turns capture startup exceptions into user-facing text. A missing native pcap library becomes a
 * French install hint, and every other message passes through unchanged.
 */
using System;

namespace DpsMeter.Capture;

public static class CaptureStartupError
{
    public static bool IsNpcapMissing(Exception error)
    {
        // Walks the whole InnerException chain, so a DllNotFoundException wrapped inside other
        // exceptions is still recognised.
        for (var current = error; current is not null; current = current.InnerException)
            if (current is DllNotFoundException && (current.Message.Contains("wpcap", StringComparison.OrdinalIgnoreCase) || current.Message.Contains("libpcap", StringComparison.OrdinalIgnoreCase) || current.Message.Contains("Npcap", StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    public static string Describe(Exception error) => IsNpcapMissing(error)
        ? "Npcap est introuvable. Installez Npcap depuis https://npcap.com/#download, puis relancez Vae Meter."
        : error.Message;
}
