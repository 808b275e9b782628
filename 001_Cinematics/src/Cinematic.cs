using Common.Animation;
using Nemesis3D;
using System;
using System.Collections.Generic;

namespace Cinematics
{
    public class Cinematic
    {
        public AnimatedCamera myCamera;
        public AnimatedFOV myFOV;
        public AnimatedColorGrading myColorGrading;
        public AnimatedScript myScripts;
        public bool myIsPlaying;
        public List<AnimatedShaderVariable> myShaderVariables = new List<AnimatedShaderVariable>();

        public Cinematic(CinematicClipData someData, CameraInstance aCamera)
        {
            // Must run first, because it fills myGeneratedKeyFrames, which the camera path below
            // is built from.
            someData.GenerateData();

            TimeSpan totalTime = someData.myDuration;

            TransformationNode camera = new TransformationNodeKeyFramedLookAtCurved(totalTime, someData.myGeneratedKeyFrames);
            
            myCamera = new AnimatedCamera(camera, aCamera);
            myFOV = new AnimatedFOV(someData.myFOV.myAnimation, aCamera);
            myColorGrading = new AnimatedColorGrading((float)totalTime.TotalSeconds, someData.myColorGrading.myKeyFrames);
            // Color grading and scripts end at the clip's total duration. FOV and shader variables
            // end at their own curve durations.
            myScripts = new AnimatedScript((float)totalTime.TotalSeconds, someData.myScripts.myKeyframes);

            foreach (var item in someData.myShaderVariables)
            {
                myShaderVariables.Add(new AnimatedShaderVariable(item.Value.myAnimation, item.Value.myVariableName));
            }
        }

        /// <summary>
        /// Reset and Play both rewind every track. They differ only in the depth-of-field flag and
        /// myIsPlaying.
        /// </summary>
        public void Reset()
        {
            // Update never touches this flag, so it stays on after the camera finishes until Reset
            // clears it.
            Core.Instance.myRenderer.myUseDepthOfField = false;
            myIsPlaying = false;
            myCamera.Reset();
            myFOV.Reset();
            myColorGrading.Reset();
            myScripts.Reset();
            foreach (AnimatedShaderVariable item in myShaderVariables)
                item.Reset();
        }
        public void Play()
        {
            Core.Instance.myRenderer.myUseDepthOfField = true;
            myIsPlaying = true;
            myCamera.Reset();
            myFOV.Reset();
            myColorGrading.Reset();
            myScripts.Reset();
            foreach (AnimatedShaderVariable item in myShaderVariables)
                item.Reset();
        }

        public void Update(float anElapsedTime)
        {
            // Only the camera track decides when playback stops. The other tracks' done results
            // are ignored.
            myIsPlaying = !myCamera.Update(anElapsedTime);
            myFOV.Update(anElapsedTime);
            myColorGrading.Update(anElapsedTime);
            myScripts.Update(anElapsedTime);
            
            foreach (AnimatedShaderVariable item in myShaderVariables)
                item.Update(anElapsedTime);
        }
    }
}
