/*
 * Names three voice levels, from whisper to shout, as bytes.
 */
namespace Net.Voice
{
    public enum Effort : byte
    {
        Whisper = 0,
        Talk = 1,
        Shout = 2,
    }
}
