/*
 * Applies a constant or linearly fading force to a controller once per frame across a frame window
 * that starts at the spawn frame. The frame step passed to Update scales the force, so a step of
 * -1 negates it. The effect drops out when stepped with -1 to before its start, or with 1 to past
 * its end; in the second case it first calls the command handler's StopTimedForceEffect.
 */
using Microsoft.Xna.Framework;
using Common;
using Nemesis3D;


using EuphoriaGame.Player;

namespace EuphoriaGame.TimedGameEffects
{
    /// <summary>
    /// Tar in ett force som ska användas och skickar detta ett antal frames. Detta kan sedan 
    /// användas för att skapa nya effekter som stormen, kulan m.m.
    /// </summary>
    public class TimedForceEffect : TimedGameEffect
    {


        private EuphoriaGame.Player.Controller myController;
        private Vector3 myForce;
        private int myEndFrame;
        private int myStartFrame;
        private bool myHasfalloffFlag;
        private float myTime;
        public TimedForceEffect(EuphoriaGame.Player.Controller aController, Vector3 aForce, float aTime, bool aHasfalloffFlag,int aSpawnFrame)
        {
            myForce = aForce;
            myController = aController;
            myStartFrame = aSpawnFrame;
            // Converts the duration into a frame count: 2 seconds at a frame time of 1/60 gives an
            // end frame 120 frames after the spawn frame.
            myEndFrame = myStartFrame + (int)(aTime/Common.Root.Instance.myFrameTime);
            myHasfalloffFlag = aHasfalloffFlag;
            myTime = aTime;
        }

        public bool Update(int aElapsedframe)
        {
            // Returning false makes TimedGameEffectHandler remove the effect from its list.
            if (aElapsedframe == -1 && Common.Root.Instance.myCurrentFrame < myStartFrame)
            {
                return false;
            }
           
            if (aElapsedframe == 1 && Common.Root.Instance.myCurrentFrame > myEndFrame)
            {
                Root.Instance.myCommandHandler.StopTimedForceEffect(myController, myForce,myTime,myHasfalloffFlag, myStartFrame);
                return false;
            }
            
           
            if (!myHasfalloffFlag)
            {
               myController.AddInput(new EuphoriaGame.GameObjects.GameObjectInputForce(myForce * (float)aElapsedframe, false, true, "TimedEffect"));
            }
            else // Processing if falloff effect
            {
                // Falloff scales linearly from full force at the start frame to zero at the end
                // frame; 60 frames into a 120-frame window gives half the force.
                myController.AddInput(new EuphoriaGame.GameObjects.GameObjectInputForce(myForce * (float)aElapsedframe * (1.0f- ((float)(Common.Root.Instance.myCurrentFrame-myStartFrame)/(float)(myEndFrame-myStartFrame))), false, true, "TimedEffect"));
            }
            
            
            return true;
        }
    }
}
