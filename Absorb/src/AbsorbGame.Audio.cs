using SFML.Audio;
using SFML.Game.Framework;

namespace Absorb;

public sealed partial class AbsorbGame : Game
{
    private readonly List<Music> backgroundSongs = new();
    private Sound? uiNavigateSound, uiConfirmSound, uiBackSound;
    private int currentSongIndex;
    private bool songStarted;
    private bool musicStoppedByPlayer;

    private void LoadAudio()
    {
        uiNavigateSound = new Sound(Content.LoadSoundBuffer("Sounds/ui_navigate.wav"));
        uiConfirmSound = new Sound(Content.LoadSoundBuffer("Sounds/ui_confirm.wav"));
        uiBackSound = new Sound(Content.LoadSoundBuffer("Sounds/ui_back.wav"));
        var songFolder = Path.Combine(Content.RootDirectory, "Songs");
        if (Directory.Exists(songFolder))
        {
            foreach (var file in Directory.GetFiles(songFolder).Order())
            {
                var song = Content.LoadMusic("Songs/" + Path.GetFileName(file));
                // Looping is off so a finished song reaches Stopped, which is what lets
                // UpdateBackgroundSongPlayback move on to the next one.
                song.Loop = false;
                backgroundSongs.Add(song);
            }
        }

        // Settings are applied before the first song starts, so it opens at the configured volume.
        ApplyAudioSettings();
        UpdateBackgroundSongPlayback();
    }

    public void PlayUiNavigateSound() => PlayUiSound(uiNavigateSound);

    public void PlayUiConfirmSound() => PlayUiSound(uiConfirmSound);

    public void PlayUiBackSound() => PlayUiSound(uiBackSound);

    private void PlayUiSound(Sound? sound)
    {
        if (sound == null)
        {
            return;
        }

        // Volume is reapplied on every play so a changed SFX setting takes effect at once; the 0–1
        // setting becomes SFML's 0–100 scale.
        sound.Volume = ConfiguredSfxVolume * 100f;
        sound.Play();
    }

    private void UpdateMusicKeys()
    {
        // Music keys do nothing with no songs, no scene, or a popup on top, so popup input can't
        // also skip or stop songs.
        if (backgroundSongs.Count == 0 || SceneSystem.Scenes.Count == 0 || SceneSystem.Scenes[^1].IsPopup)
        {
            return;
        }

        if (IsControlPressed(ControlAction.MusicPlay))
        {
            musicStoppedByPlayer = false;
        }
        else if (IsControlPressed(ControlAction.MusicStop))
        {
            musicStoppedByPlayer = true;
        }
        else if (IsControlPressed(ControlAction.MusicPrevious) || IsControlPressed(ControlAction.MusicNext))
        {
            backgroundSongs[currentSongIndex].Stop();
            var step = IsControlPressed(ControlAction.MusicNext) ? 1 : -1;
            // Adding Count before the modulo keeps the index non-negative: with 3 songs, index 0
            // and step -1 give (0 - 1 + 3) % 3 = 2.
            currentSongIndex = (currentSongIndex + step + backgroundSongs.Count) % backgroundSongs.Count;
            // Clearing songStarted makes the next playback pass play this index rather than
            // advance past it.
            songStarted = false;
            musicStoppedByPlayer = false;
        }
    }

    private void UpdateBackgroundSongPlayback()
    {
        if (backgroundSongs.Count == 0)
        {
            return;
        }

        var song = backgroundSongs[currentSongIndex];
        if (!ConfiguredBackgroundSongs || musicStoppedByPlayer)
        {
            if (song.Status != SoundStatus.Stopped)
            {
                song.Stop();
            }

            songStarted = false;
            return;
        }

        if (song.Status != SoundStatus.Stopped)
        {
            return;
        }

        // songStarted tells a song that ended by itself (advance to the next) from one never
        // started or stopped here (play the same index again).
        if (songStarted)
        {
            currentSongIndex = (currentSongIndex + 1) % backgroundSongs.Count;
            song = backgroundSongs[currentSongIndex];
        }

        song.Play();
        songStarted = true;
    }
}
