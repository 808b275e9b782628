// SoundTests: the placeholder sound in the started program: a cue of the XACT sound bank played through
// AudioManager (and one in 3D), a cue name the bank lacks, and a song set through SongHandler. The collection's
// StartedGame starts the program.
using EuphoriaGame;
using EuphoriaGame.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Euphoria.Tests
{
    [Collection(StartedGame.ourCollection)]
    public class SoundTests
    {
        [Fact]
        public void ACuePlaysThroughAudioManagerAndASongThroughSongHandler()
        {
            // Root.Instance is the program the collection's StartedGame has started, so the sound
            // bank and MediaPlayer are live here.
            AudioManager lAudio = Root.Instance.myAudioManager;
            Assert.True(lAudio.IsValid());
            lAudio.UpdateSoundLevel();
            Cue lCue = lAudio.PlayAndGetSound("PlayerInputSound");
            Assert.True(lCue.IsPlaying);
            Assert.True(lAudio.PlaySound3D("Jump", Vector3.One).IsPlaying());
            // A cue name the bank lacks gives null here rather than throwing, and PlaySound with
            // it must return without an exception.
            Assert.Null(lAudio.PlayAndGetSound("No Such Cue"));
            lAudio.PlaySound("No Such Cue");
            lAudio.Update(0.1f);

            // A new song comes in halfway through SongHandler's crossfade: the end credits' song, then back to the
            // menu song, as the credits do.
            Root.Instance.mySongHandler.SetSong("Audio\\Music\\PT_13_end_credis");
            // The handler's Update takes seconds, so these 2.5 s move its crossfade on without
            // running any frames.
            Root.Instance.mySongHandler.Update(2.5f);
            Assert.Equal("PT_13_end_credis", MediaPlayer.Queue.ActiveSong.Name);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            Root.Instance.mySongHandler.SetSong("Audio\\Music\\PT_01_fate_horizon");
            Root.Instance.mySongHandler.Update(2.5f);
            Assert.Equal("PT_01_fate_horizon", MediaPlayer.Queue.ActiveSong.Name);
            Root.Instance.mySongHandler.Update(2f);
        }
    }
}
