/*
 * Runs a timed "Reset" post-process pass. Update counts a 3-second timer down and derives a
 * strength from it. Process writes that strength into the shared effectTime parameter and then
 * runs the pass.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;
using Common;
using Microsoft.Xna.Framework;

namespace Nemesis3D.Effects
{
    public class ResetEffect : Nemesis3D.Effects.PostEffect
    {
        private float myEffectStrength;
        private float myEffectTime = 3.0f;

        public ResetEffect()
        {

        }

        public bool Update(float aElapsedTime)
        {
            myEffectTime -= aElapsedTime;

            // Strength falls linearly to 0 over the first 0.12 s, then rises linearly to 1 as the
            // timer reaches 0; the square root below lifts the curve. Example: with 1.44 s left,
            // 1.44 / 2.88 = 0.5, which becomes about 0.707.
            if (myEffectTime > 2.88f)
            {
                myEffectStrength = myEffectTime - 2.88f;
            }
            else
            {
                float lTempEffectTime = System.Math.Abs(myEffectTime - 2.88f);
                myEffectStrength = lTempEffectTime / 2.88f;
            }

            myEffectStrength = (float)System.Math.Sqrt(myEffectStrength);

            if (myEffectTime > 0.0f)
            {
                return true;
            }
            return false;
        }

        public void Process(RenderTarget2D aTarget, RenderTarget2D aSource)
        {
            Core.Instance.myRenderer.myPostProcess.effectTime.SetValue(myEffectStrength);


            Core.Instance.myRenderer.myPostProcess.Process(aTarget, aSource, "Reset", false);
        }
    }
}
