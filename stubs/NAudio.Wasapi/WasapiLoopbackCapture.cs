// Stands in for Windows' WASAPI loopback capture (NAudio.Wave.WasapiLoopbackCapture): what a render
// endpoint plays is the *.wav files queued in its folder.
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiLoopbackCapture(MMDevice captureDevice) : WasapiCapture(captureDevice);
