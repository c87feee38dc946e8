/*
 * Selects whether audio is captured through loopback or through VB-CABLE.
 */
namespace AirClip.Config;

internal enum CaptureMode
{
    Loopback,
    VBCable
}
