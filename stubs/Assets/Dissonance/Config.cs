// Plain stand-in for Dissonance's settings namespace (Dissonance.Config), which the program imports.
namespace Dissonance.Config
{
    // the voice settings of Dissonance; the stand-in has none to change
    public static class VoiceSettings
    {
    }
}
