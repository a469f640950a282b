// Placeholder: the original sound is missing art. This is one second of silence in the format
// that MainWindow.playing() reads (headerless PCM, 48 kHz, 8-bit, mono, where 128 is silence).
using System.Linq;

namespace SoundTrigger
{
    public static class PunkFile
    {
        /// <summary>
        /// The array length sets the loop period: 48000 one-byte samples at 48 kHz last one second
        /// per pass.
        /// </summary>
        public static byte[] punk = Enumerable.Repeat((byte)128, 48000).ToArray();
    }
}
