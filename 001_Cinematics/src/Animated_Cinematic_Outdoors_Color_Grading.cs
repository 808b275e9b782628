using Common.Animation;
using Nemesis3D;
using System.Collections.Generic;
using System.Linq;

namespace Cinematics
{
    /// <summary>
    /// Drives the tone mapper's LUT state over the clip's duration from key frames that are
    /// expected in ascending time order.
    /// </summary>
    public class AnimatedColorGrading
    {
        private float myElapsedTime;
        public List<ColorGradingKeyFrame> myKeyFrames;
        private float myDuration;
        public ToneMapper.State myOriginalState;

        public AnimatedColorGrading(float aDuration, List<ColorGradingKeyFrame> someKeyFrames)
        {
            myElapsedTime = 0.0f;
            myDuration = aDuration;
            myKeyFrames = someKeyFrames;
            // The state is captured once, at construction. Reset always restores this state, not
            // whatever was current when playback started.
            myOriginalState = ToneMapper.State.CurrentState(Core.Instance.myRenderer.myToneMapper);
        }

        public void Reset()
        {
            myOriginalState.Apply(Core.Instance.myRenderer.myToneMapper);
            myElapsedTime = 0.0f;
        }

        /// <returns>True when cinematic is done</returns>
        public bool Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;

            GetTonemapState().Apply(Core.Instance.myRenderer.myToneMapper);

            if (myElapsedTime >= myDuration)
                return true;

            return false;
        }

        private ToneMapper.State GetTonemapState()
        {
            // Starts at 1 because each segment needs a previous key frame. The first key frame
            // whose time is at or past the elapsed time ends the segment.
            for (int i = 1; i < myKeyFrames.Count; i++)
            {
                var actualKeyFrame = myKeyFrames[i];

                if (actualKeyFrame.myTime >= myElapsedTime)
                {
                    var previousKeyFrame = myKeyFrames[i - 1];
                    float previousBlendFactor = previousKeyFrame.myBlendFactor;
                    // A previous blend of 1.0 marks a finished blend, so the next segment ramps
                    // again from 0.
                    if (previousBlendFactor == 1.0f)
                        previousBlendFactor = 0.0f;
                    // Linear interpolation by time within the segment. For example, previous key
                    // frame at 2s with blend 0, current at 4s with blend 1, elapsed 3s gives 0.5.
                    previousBlendFactor = previousBlendFactor +
                    (float)((myElapsedTime - previousKeyFrame.myTime) / (actualKeyFrame.myTime - previousKeyFrame.myTime)) * ((float)actualKeyFrame.myBlendFactor - previousBlendFactor);


                    // Walks back to the nearest earlier key frame whose blend reached 1.0,
                    // stopping at index 0. That LUT is the one blended from.
                    int nextPreviousKeyFrame = 2;
                    while(previousKeyFrame.myBlendFactor != 1.0f && i - nextPreviousKeyFrame >= 0)
                    {
                        previousKeyFrame = myKeyFrames[i - nextPreviousKeyFrame];
                        nextPreviousKeyFrame++;
                    }
                    
                    if (actualKeyFrame.myTexture != null)
                    {
                        if (previousKeyFrame.myTexture != null)
                        {
                            // Both ends use the same LUT file, so no blend is needed.
                            if (previousKeyFrame.myTextureFile == actualKeyFrame.myTextureFile)
                            {
                                // Normal Color correction
                                return ToneMapper.State.NormalColorCorrection(actualKeyFrame.myTexture);
                            }
                            else
                            {
                                // 2 LUTs lerp
                                return ToneMapper.State.DualLerpColorCorrection(previousKeyFrame.myTexture, actualKeyFrame.myTexture, previousBlendFactor);
                            }
                        }
                        else
                        {
                            // Fade in from 0
                            return ToneMapper.State.SingleLerpColorCorrection(actualKeyFrame.myTexture, previousBlendFactor);
                        }
                    }
                    else
                    {
                        // This uses the immediate predecessor, not the key frame found by the walk
                        // back.
                        if (myKeyFrames[i - 1].myTexture != null)
                        {
                            // Fade out to 0
                            return ToneMapper.State.SingleLerpColorCorrection(myKeyFrames[i - 1].myTexture, 1.0f - previousBlendFactor);
                        }
                        else
                        {
                            // Don't fade out to anything, just default
                            return ToneMapper.State.Default();
                        }
                    }
                }
            }

            // Reached with fewer than two key frames or once the elapsed time is past the last key
            // frame.
            return ToneMapper.State.Default();
        }
    }
}
