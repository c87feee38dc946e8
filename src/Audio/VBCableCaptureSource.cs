using NAudio.CoreAudioApi;

namespace AirClip.Audio;

/// <summary>
/// The VB-CABLE output is an input device, captured in shared mode as a microphone is; the engine
/// plays it on to the monitor device.
/// </summary>
internal sealed class VBCableCaptureSource(MMDevice device) : MicrophoneCaptureSource(device);
