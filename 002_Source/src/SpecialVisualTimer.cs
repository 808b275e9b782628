/*
 * Shows a countdown bar for a named TimeTrigger. The constructor looks up the trigger and loads
 * the bar textures. Each Update call then, only while the trigger is enabled, works out the time
 * left and draws the bar back, a pulsing caption and a front bar that fills as the time runs out.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Common;
using Common.Triggers;
using Nemesis3D;

namespace EuphoriaGame
{
    class SpecialVisualTimer
    {
        TimeTrigger myTrigger;
        Vector2 myRenderPosition;
        Vector2 myTextRenderPosition;
        string myText;

        SpriteFont myTimeFont;
        Texture2D myTimerBlock;
        Texture2D myTimerBlockFront;

        private Microsoft.Xna.Framework.Audio.Cue mySound;

        public SpecialVisualTimer(SpecialVisualTimerInit aInitData, SpriteFont aTimeFont)
        {
            // The as cast leaves myTrigger null when the trigger found is not a TimeTrigger.
            myTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aInitData.myName) as TimeTrigger;

            myTimerBlock = Common.Root.Instance.myContentManager.Load<Texture2D>("gfx\\gui\\UI\\ProgressBar_Back");
            myTimerBlockFront = Common.Root.Instance.myContentManager.Load<Texture2D>("gfx\\gui\\UI\\ProgressBar_Front");

            myText = aInitData.myText;

            Common.Root.Instance.AddGuiTexture(myTimerBlock);
            Common.Root.Instance.AddGuiTexture(myTimerBlockFront);

            // The init position is the bar's center; subtracting half the texture size (integer
            // division) gives the top-left corner used for drawing.
            myRenderPosition = aInitData.myRenderPosition - new Vector2(myTimerBlock.Width / 2, myTimerBlock.Height / 2);
            myTextRenderPosition = myRenderPosition + new Vector2(90.0f, 70.0f);
            myTimeFont = aTimeFont;
        }

        /// <summary>
        /// With myTimeToTrigger 10 and 7.5 left, the front bar is drawn at 1 - 0.75 = 0.25 of its
        /// width.
        /// </summary>
        private void Draw(float aCountDownTime)
        {
            //Temporary drawing code, this code really shouldn't go here.
            float tEndScaleX = 1.0f - (float)aCountDownTime/(float)myTrigger.myTimeToTrigger;
            Color tRedAlphaColor = Color.White;
            // Alpha follows |sin(time left x 360 degrees)|, pulsing twice per time unit: full at
            // 0.25 and 0.75 remaining, zero at 0 and 0.5.
            tRedAlphaColor.A = (byte)((float)tRedAlphaColor.A * (float)Math.Abs(Math.Sin(MathHelper.ToRadians(aCountDownTime * 360f))));
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                myRenderPosition,
                new Vector2(myTimerBlock.Bounds.Width, myTimerBlock.Bounds.Height),
                myTimerBlock,
                Color.White,
                0.0f,
                0);
            // The caption is centered horizontally over the bar and raised one and a half text
            // heights above its top.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderPosition - new Vector2(myTimeFont.MeasureString(myText).X/2.0f - myTimerBlock.Bounds.Width/2.0f, myTimeFont.MeasureString(myText).Y*1.5f),
                myText,
                myTimeFont,
                tRedAlphaColor);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                myRenderPosition,
                new Vector2(myTimerBlockFront.Bounds.Width * tEndScaleX, myTimerBlockFront.Bounds.Height),
                myTimerBlockFront,
                Color.White,
                0.0f,
                2);
        }

        public void Update()
        {
            //Only update if the owner trigger is active
            if (myTrigger.myActiveIsEnabledFlag == true)
            {
                Draw((myTrigger.GetEnableTime() + myTrigger.myTimeToTrigger) - Common.Root.Instance.myCurrentTime);
            }
        }
    }
}
