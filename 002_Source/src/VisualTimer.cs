/*
 * Draws an on-screen countdown for a TimeTrigger looked up by name and keeps a ticking sound going
 * while that trigger is active. The constructor loads a back and a front block texture and centres
 * them on the given position. On each Update while the trigger is active, it works out the time
 * left from the trigger's enable time, its delay and the current time, and draws it. Once the
 * trigger is inactive it stops and disposes the sound.
 */
using Common;
using Common.Triggers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using System;

namespace EuphoriaGame {
    class VisualTimer {
        private TimeTrigger myTrigger;
        private Vector2 myRenderPosition;
        private Vector2 myTextRenderPosition;
        private SpriteFont myTimeFont;
        private Texture2D myTimerBlock;
        private Texture2D myTimerBlockFront;
        private Cue mySound = null;

        public VisualTimer(VisualTimerInit aInitData, SpriteFont aTimeFont) {

            myTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aInitData.myName) as TimeTrigger;

            myTimerBlock = Root.Instance.myContentManager.Load<Texture2D>(@"gfx\gui\UI\Timer\timerblock2");
            myTimerBlockFront = Root.Instance.myContentManager.Load<Texture2D>(@"gfx\gui\UI\Timer\timerblock2_front");

            Common.Root.Instance.AddGuiTexture(myTimerBlock);
            Common.Root.Instance.AddGuiTexture(myTimerBlockFront);

            // Centres the block on the init position; the text sits 90 by 70 pixels in from its
            // top-left corner.
            myRenderPosition = aInitData.myRenderPosition - new Vector2(myTimerBlock.Width / 2, myTimerBlock.Height / 2);
            myTextRenderPosition = myRenderPosition + new Vector2(90, 70);

            myTimeFont = aTimeFont;
        }

        /// <summary>
        /// Formats seconds and hundredths, e.g. 4.257 gives sec 4, fract 25 and "04:25".
        /// </summary>
        private void Draw(float aCountDownTime) {
            int sec = (int)aCountDownTime;
            int fract = (int)((aCountDownTime - sec) * 100);
            string time = string.Format("{0:00}:{1:00}", sec, fract);
            Color color = Color.White;
            if (aCountDownTime < 3) {
                color = Color.Red;
            }

            // Below 6 s alpha pulses with |sin(t * 360°)|, which repeats every half second, e.g.
            // 5.5 s gives 0 and 5.25 s full alpha; below 3 s the text is also red.
            if (aCountDownTime < 6) {
                color.A = (byte)(color.A * Math.Abs(Math.Sin(MathHelper.ToRadians((aCountDownTime) * 360))));
            }

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderPosition, new Vector2(myTimerBlock.Bounds.Width, myTimerBlock.Bounds.Height), myTimerBlock, Color.White, 0.0f);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myTextRenderPosition, time, myTimeFont, color);
            // The front texture is drawn after the text so it overlays it.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderPosition, new Vector2(myTimerBlockFront.Bounds.Width, myTimerBlockFront.Bounds.Height), myTimerBlockFront, Color.White, 0.0f);
        }

        public void Update() {
            if (myTrigger.myActiveIsEnabledFlag) {

                // Fetching and playing only when no cue is held, and dropping a stopped cue below,
                // restarts the tick on the next Update so it keeps looping.
                if (mySound == null) {
                    mySound = Root.Instance.myAudioManager.GetSound("TickingSoundForTimer");
                    mySound.Play();
                }

                if (mySound != null && mySound.IsStopped) {
                    mySound.Dispose();
                    mySound = null;
                }

                // Time left, e.g. enabled at 10 s with 8 s to trigger shows 3 at 15 s.
                Draw(myTrigger.GetEnableTime() + myTrigger.myTimeToTrigger - Common.Root.Instance.myCurrentTime);
            }
            else {
                if (mySound != null) {
                    mySound.Stop(AudioStopOptions.AsAuthored);
                    mySound.Dispose();
                    mySound = null;
                }
            }

        }
    }
}
