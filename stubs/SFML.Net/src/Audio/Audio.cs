// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-audio): listener, sounds and streamed music.
using System.Runtime.InteropServices;

namespace SFML.Audio
{
    public enum SoundStatus
    {
        Stopped,
        Paused,
        Playing,
    }

    /// <summary>Whether CSFML could open an audio device; without one, playing is skipped instead of failing on every call.</summary>
    internal static class AudioDevice
    {
        /// <summary>
        /// Checks for a current OpenAL context. SFML.Net has no such check, but in this stub Play,
        /// Stop and Pause on Sound and Music, and their Volume setters, skip the native call when
        /// no context is current, and Status then reports Stopped.
        /// </summary>
        internal static bool IsOpen => alcGetCurrentContext() != IntPtr.Zero;

        [DllImport("libopenal.so.1")] private static extern IntPtr alcGetCurrentContext();
    }

    /// <summary>The listener of every sound; its global volume scales them all.</summary>
    public static class Listener
    {
        /// <summary>Global volume of all sounds, 0 to 100.</summary>
        public static float GlobalVolume
        {
            get => sfListener_getGlobalVolume();
            set => sfListener_setGlobalVolume(value);
        }

        [DllImport("libcsfml-audio.so.2.5")] private static extern void sfListener_setGlobalVolume(float volume);
        [DllImport("libcsfml-audio.so.2.5")] private static extern float sfListener_getGlobalVolume();
    }

    /// <summary>Audio samples loaded in memory.</summary>
    public class SoundBuffer : ObjectBase
    {
        public SoundBuffer(string filename) : base(sfSoundBuffer_createFromFile(filename)) { }

        protected override void Destroy(bool disposing) => sfSoundBuffer_destroy(CPointer);

        [DllImport("libcsfml-audio.so.2.5")] private static extern IntPtr sfSoundBuffer_createFromFile(string filename);
        [DllImport("libcsfml-audio.so.2.5")] private static extern void sfSoundBuffer_destroy(IntPtr buffer);
    }

    /// <summary>A sound playing a sound buffer.</summary>
    public class Sound : ObjectBase
    {
        private const string Lib = "libcsfml-audio.so.2.5";
        private readonly SoundBuffer buffer;
        private float volume = 100f;

        public Sound(SoundBuffer buffer) : base(sfSound_create())
        {
            this.buffer = buffer;
            sfSound_setBuffer(CPointer, buffer.CPointer);
        }

        /// <summary>Volume, 0 to 100.</summary>
        public float Volume
        {
            // Returns the value last stored by the setter instead of asking CSFML, as SFML.Net
            // does; it changes even when no context is current and the native call is skipped.
            get => volume;
            set { volume = value; if (AudioDevice.IsOpen) sfSound_setVolume(CPointer, value); }
        }

        public SoundStatus Status => AudioDevice.IsOpen ? sfSound_getStatus(CPointer) : SoundStatus.Stopped;

        public void Play() { if (AudioDevice.IsOpen) sfSound_play(CPointer); }

        public void Stop() { if (AudioDevice.IsOpen) sfSound_stop(CPointer); }

        protected override void Destroy(bool disposing) => sfSound_destroy(CPointer);

        [DllImport(Lib)] private static extern IntPtr sfSound_create();
        [DllImport(Lib)] private static extern void sfSound_destroy(IntPtr sound);
        [DllImport(Lib)] private static extern void sfSound_setBuffer(IntPtr sound, IntPtr buffer);
        [DllImport(Lib)] private static extern void sfSound_play(IntPtr sound);
        [DllImport(Lib)] private static extern void sfSound_stop(IntPtr sound);
        [DllImport(Lib)] private static extern SoundStatus sfSound_getStatus(IntPtr sound);
        [DllImport(Lib)] private static extern void sfSound_setVolume(IntPtr sound, float volume);
    }

    /// <summary>Music streamed from a file.</summary>
    public class Music : ObjectBase
    {
        private const string Lib = "libcsfml-audio.so.2.5";
        private float volume = 100f;

        public Music(string filename) : base(sfMusic_createFromFile(filename)) { }

        /// <summary>Volume, 0 to 100.</summary>
        public float Volume
        {
            get => volume;
            set { volume = value; if (AudioDevice.IsOpen) sfMusic_setVolume(CPointer, value); }
        }

        public bool Loop
        {
            get => sfMusic_getLoop(CPointer);
            set => sfMusic_setLoop(CPointer, value);
        }

        public SoundStatus Status => AudioDevice.IsOpen ? sfMusic_getStatus(CPointer) : SoundStatus.Stopped;

        public void Play() { if (AudioDevice.IsOpen) sfMusic_play(CPointer); }

        public void Pause() { if (AudioDevice.IsOpen) sfMusic_pause(CPointer); }

        public void Stop() { if (AudioDevice.IsOpen) sfMusic_stop(CPointer); }

        protected override void Destroy(bool disposing) => sfMusic_destroy(CPointer);

        [DllImport(Lib)] private static extern IntPtr sfMusic_createFromFile(string filename);
        [DllImport(Lib)] private static extern void sfMusic_destroy(IntPtr music);
        [DllImport(Lib)] private static extern void sfMusic_play(IntPtr music);
        [DllImport(Lib)] private static extern void sfMusic_pause(IntPtr music);
        [DllImport(Lib)] private static extern void sfMusic_stop(IntPtr music);
        [DllImport(Lib)] private static extern SoundStatus sfMusic_getStatus(IntPtr music);
        [DllImport(Lib)] private static extern void sfMusic_setVolume(IntPtr music, float volume);
        [DllImport(Lib)] private static extern void sfMusic_setLoop(IntPtr music, bool loop);
        [DllImport(Lib)] private static extern bool sfMusic_getLoop(IntPtr music);
    }
}
