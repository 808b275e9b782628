/*
 * Plays looping background music through the XNA MediaPlayer and crossfades between tracks. If
 * nothing is playing, SetSong starts the song at once; otherwise it queues the song and begins a
 * change. Update must then be called every frame with the elapsed time to run the fade-out, the
 * switch and the fade-in. Update also has a separate timed stop path, controlled by
 * isStoppingSongs. Stop and StopSong cut the music immediately.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Media;

namespace EuphoriaGame
{
    public class SongHandler
    {
        private string mySong;
        private string myNextSong;

        private bool isChangingSongs;
        private bool isStoppingSongs;

        private float StopTimer;
        private float ChangeTimer;

        public SongHandler(){}

        public void Stop()
        {
            if (Root.Instance.myAudioManager.IsValid())
                MediaPlayer.Stop();

            mySong = null;
        }

        public void Update(float aElapsedTime)
        {
            if (isStoppingSongs)
            {
                // The absolute value makes the timer advance even when the elapsed time given is
                // negative.
                StopTimer += Math.Abs(aElapsedTime);

                if (MediaPlayer.State == MediaState.Playing)
                    MediaPlayer.Volume = Math.Max((2 - StopTimer - 0.05f) / 2 * Root.Instance.GlobalOptionsData.myMusicLevel, 0);

                if (StopTimer >= 2)
                {
                    MediaPlayer.Stop();
                    mySong = null;

                    // The volume is restored to the music level after the stop, so whatever plays
                    // next is not left silent.
                    MediaPlayer.Volume = Root.Instance.GlobalOptionsData.myMusicLevel;

                    isStoppingSongs = false;
                }
            }

            if (isChangingSongs)
            {
                ChangeTimer += Math.Abs(aElapsedTime);

                // A change lasts 4 s. The first 2 s fade out the old track, just after 2 s the
                // queued song starts, and the next 2 s fade it in. At 4 s the volume is set to the
                // music level and the change ends.
                if (ChangeTimer < 2)
                    if (MediaPlayer.State == MediaState.Playing)
                        MediaPlayer.Volume = Math.Max((2 - ChangeTimer - 0.05f) / 2 * Root.Instance.GlobalOptionsData.myMusicLevel, 0);

                if (ChangeTimer >= 2 + 2)
                {
                    MediaPlayer.Volume = Root.Instance.GlobalOptionsData.myMusicLevel;
                    isChangingSongs = false;
                }
                else if (ChangeTimer > 2)
                {
                    if (MediaPlayer.State == MediaState.Playing)
                        MediaPlayer.Volume = Math.Max((ChangeTimer - 2 - 0.05f) / 2 * Root.Instance.GlobalOptionsData.myMusicLevel, 0);

                    // Setting myNextSong to the empty string marks the queued song as started, so
                    // the switch happens only once during the fade-in window.
                    if (myNextSong != "")
                    {
                        mySong = myNextSong;
                        myNextSong = "";

                        MediaPlayer.Stop();
                        if (mySong != null)
                        {
                            MediaPlayer.Play(Root.Instance.myContentManager.Load<Song>(mySong));
                            MediaPlayer.IsRepeating = true;
                        }
                        myNextSong = "";
                    }
                }
            }
        }

        public void StopSong()
        {
            MediaPlayer.Stop();
            mySong = null;
        }

        public void SetVolume(float aVolume)
        {
            MediaPlayer.Volume = aVolume;
        }

        public void SetSong(string aSong)
        {
            if (Root.Instance.myAudioManager.IsValid())
            {
                // Asking for the song that is already current does nothing here, although the
                // volume below is still reset.
                if ((mySong == null || mySong != aSong))
                {
                    if (mySong != null)
                    {
                        myNextSong = aSong;

                        isChangingSongs = true;
                        ChangeTimer = 0;
                    }
                    else
                    {
                        mySong = aSong;

                        MediaPlayer.Stop();
                        if (mySong != null)
                        {
                            MediaPlayer.Play(Root.Instance.myContentManager.Load<Song>(mySong));
                            MediaPlayer.IsRepeating = true;
                        }
                    }
                }
            }
            // This runs on every call, even when audio is invalid or the song is unchanged. During
            // a change, Update lowers the volume again while the old track fades out.
            MediaPlayer.Volume = Root.Instance.GlobalOptionsData.myMusicLevel;
        }
    }
}
