/*
 * Fades a post-process colour-correction lookup texture in or out over a fixed time. The
 * constructor loads the 3D texture and builds a curve from 0 to aTime, whose duration is the only
 * part of it that is used. On the first Update the texture is bound and the tone map index is set
 * to 37. Each call then writes a lerp factor, elapsed time over duration, reversed when inverted.
 * Update returns true once the time exceeds the duration, and an inverted fade sets the index to
 * 32 at that point.
 */
using System.Collections.Generic;
using Common.Animation;

namespace EuphoriaGame.TimedEffects
{
    public class ToneMappingFader : TimedEffect
    {
        private AnimationCurve myCurve;
        private bool myFirst = true;
        private float myElapsedTime;
        private bool myIsInversedFlag;
        private Microsoft.Xna.Framework.Graphics.Texture3D myTexture;

        public ToneMappingFader(float aTime, string aToneMappingFile, bool aIsInversedFlag)
        {
            List<ValueKeyFrame> lKeyframeList = new List<ValueKeyFrame>();
            // Keyframes at 0 and aTime; only myCurve.myDuration is read later, never the curve
            // values.
            lKeyframeList.Add(new ValueKeyFrame(0d, 0.0f));
            lKeyframeList.Add(new ValueKeyFrame((double)aTime, 1.0f));
            
            myCurve = new AnimationCurve(lKeyframeList);
            myIsInversedFlag = aIsInversedFlag;
            myTexture = Root.Instance.myContentManager.Load<Microsoft.Xna.Framework.Graphics.Texture3D>(aToneMappingFile);
        }

        #region TimedEffect Members

        public bool IsParalell()
        {
            return false;
        }

        public bool Update(float aElapsedTime)
        {
            // The LUT and tone map index are set once, on the first Update and not in the
            // constructor, so the renderer is not touched until the effect runs.
            if (myFirst)
            {
                myFirst = false;
                Nemesis3D.Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["TargetColorCorrectionLUT"].SetValue(myTexture);
                Nemesis3D.Core.Instance.myRenderer.myToneMapper.myToneMapIndex = 37;
            }
            myElapsedTime += aElapsedTime;

            // Example: duration 2 and 0.5 s elapsed give a lerp value of 0.25, or 0.75 when
            // inverted.
            if (myIsInversedFlag)
            {
                Nemesis3D.Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["lerpValue"].SetValue
                    (1-myElapsedTime / myCurve.myDuration);
            }
            else
            {
                Nemesis3D.Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["lerpValue"].SetValue
                    (myElapsedTime / myCurve.myDuration);
            }
           
            // Uses strict less-than, so the frame that finishes the fade writes a lerp value
            // computed from a time past the duration. For example, 2.1 over 2 gives 1.05.
            if (myCurve.myDuration < myElapsedTime)
            {
                if (myIsInversedFlag)
                {
                    Nemesis3D.Core.Instance.myRenderer.myToneMapper.myToneMapIndex = 32;
                }
                
                return true;
            }
            return false;
        }

        public bool ShouldClear()
        {
            return false; 
        }

        public void Clear()
        {
        }

        #endregion
    }
}
