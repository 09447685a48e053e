// Stand-in for Xam.Plugin.SimpleAudioPlayer: the phone's speaker (the phone stand-in prints what plays).
using System.IO;
using Xamarin.Essentials;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);
        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new Speaker();

        class Speaker : ISimpleAudioPlayer
        {
            long loaded = -1;

            public bool Load(Stream audioStream)
            {
                if (audioStream == null)
                    return false;
                using (var copy = new MemoryStream())
                {
                    audioStream.CopyTo(copy);
                    loaded = copy.Length;
                }
                return true;
            }

            /// <summary>
            /// Unlike SimpleAudioPlayer, which plays the loaded audio, this only reports the loaded
            /// byte count.
            /// </summary>
            public void Play()
            {
                if (loaded >= 0)
                    Devices.Use("speaker", $"playing a sound of {loaded} bytes");
            }
        }
    }
}
