/*
 * Plays a video full screen and pops itself from the mode stack when playback stops, either at the
 * end of the video or when a gamepad holds A. Update runs at most once per Render. It grabs the
 * current video frame into one of two alternating slots and draws it through the debug renderer.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using Nemesis3D;

namespace EuphoriaGame.Modes
{
    public class VideoMode : Mode
    {
        Video video;
        VideoPlayer player;
        SpriteBatch mySpriteBatch;
        Rectangle screen;
        /// <summary>
        /// Slot of videoTexture that this Update writes and draws. It toggles between 0 and 1 on
        /// every call that gets past the stop check.
        /// </summary>
        int myCurrentFrame = 0;

        bool myHasUpdatedFlag = false;

        Texture2D[] videoTexture = new Texture2D[2];
        
        public VideoMode(string aVideo)
        {
            mySpriteBatch = new SpriteBatch(Core.Instance.myDevice);
            video = Root.Instance.myContentManager.Load<Video>(aVideo);
            player = new VideoPlayer();

            screen = new Rectangle(Core.Instance.myDevice.Viewport.X,
                                             Core.Instance.myDevice.Viewport.Y,
                                              Core.Instance.myDevice.Viewport.Width,
                                              Core.Instance.myDevice.Viewport.Height);

            player.Play(video);
        }

        public void Render(GameTime gameTime)
        {
            float timeElapsed = ((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);
            Core.Instance.myLogicRenderer.RenderFrame(null, null, timeElapsed, RenderingType.MENU, CullingType.PORTALS);

            myHasUpdatedFlag = false;
        }

        public void Update(GameTime gameTime)
        {
            if (myHasUpdatedFlag) return;
            myHasUpdatedFlag = true;

            // Pads are checked in order from one to four, and checking stops at the first pad
            // holding A.
            GamePadState state = GamePad.GetState(PlayerIndex.One);

            if (state.IsButtonDown(Buttons.A))
            {
                player.Stop();
            }
            else
            {
                GamePadState state2 = GamePad.GetState(PlayerIndex.Two);

                if (state2.IsButtonDown(Buttons.A))
                {
                    player.Stop();
                }
                else
                {
                    GamePadState state3 = GamePad.GetState(PlayerIndex.Three);

                    if (state3.IsButtonDown(Buttons.A))
                    {
                        player.Stop();
                    }
                    else
                    {
                        GamePadState state4 = GamePad.GetState(PlayerIndex.Four);

                        if (state4.IsButtonDown(Buttons.A))
                        {
                            player.Stop();
                        }
                    }
                }
            }

            if (player.State == MediaState.Stopped)
            {
                ModeFinished();
                return;
            }


            if (player.State != MediaState.Stopped)
            {
                // Each frame's texture goes into the slot the previous call did not use.
                videoTexture[myCurrentFrame] = player.GetTexture();
            }

            if (videoTexture[myCurrentFrame] != null)
            {
                // Draws at a fixed 1920 by 1080 from the top-left corner, not at the viewport
                // size.
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaqueScaleFixed(Vector2.Zero, new Vector2(1920, 1080), videoTexture[myCurrentFrame], Color.White);
            }

            if (myCurrentFrame == 0)
                myCurrentFrame = 1;
            else
                myCurrentFrame = 0;
        }

        /// <summary>
        /// Pops the mode and disposes the sprite batch created in the constructor.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
            mySpriteBatch.Dispose();
            mySpriteBatch = null;
        }
    }
}
