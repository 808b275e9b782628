// Stand-in for XNA's video playback device (Microsoft.Xna.Framework.Media.Video and VideoPlayer), which
// MonoGame DesktopGL does not implement. Compiled into the game's part, in the namespace of VideoMode, so that
// its names resolve here. A video is a placeholder that holds only its length and size; the player "plays" it
// for that length on the wall clock, hands out a blank frame, and reports Stopped at its end or on Stop().
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Nemesis3D;

namespace EuphoriaGame.Modes
{
    public class Video
    {
        public TimeSpan Duration;
        public int Width;
        public int Height;
    }

    // Reads a placeholder video: its length in milliseconds, then its width and height.
    public class VideoReader : ContentTypeReader<Video>
    {
        protected override Video Read(ContentReader aInput, Video aExistingInstance)
        {
            Video lVideo = new Video();
            lVideo.Duration = TimeSpan.FromMilliseconds(aInput.ReadInt32());
            lVideo.Width = aInput.ReadInt32();
            lVideo.Height = aInput.ReadInt32();
            return lVideo;
        }
    }

    public class VideoPlayer
    {
        Video myVideo;
        Texture2D myFrame;
        readonly Stopwatch myClock = new Stopwatch();
        bool myIsStopped = true;

        public MediaState State
        {
            get
            {
                if (myIsStopped || myClock.Elapsed >= myVideo.Duration)
                {
                    return MediaState.Stopped;
                }
                return MediaState.Playing;
            }
        }

        public void Play(Video aVideo)
        {
            myVideo = aVideo;
            myIsStopped = false;
            myClock.Restart();
        }

        public void Stop()
        {
            myIsStopped = true;
            myClock.Stop();
        }

        public Texture2D GetTexture()
        {
            if (myFrame == null)
            {
                myFrame = new Texture2D(Core.Instance.myDevice, myVideo.Width, myVideo.Height);
                Microsoft.Xna.Framework.Color[] lBlack = new Microsoft.Xna.Framework.Color[myVideo.Width * myVideo.Height];
                Array.Fill(lBlack, Microsoft.Xna.Framework.Color.Black);
                myFrame.SetData(lBlack);
            }
            return myFrame;
        }
    }
}
