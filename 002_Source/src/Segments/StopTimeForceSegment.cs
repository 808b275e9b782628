/*
 * Records a force applied to a controller, together with its timing. The segment is saved through
 * custom serialization: GetObjectData writes named values, and the matching constructor reads them
 * back under the same keys. On load, the controller is looked up again by name. The segment never
 * merges, and Truncate has no effect.
 */
using Microsoft.Xna.Framework;
using System;
using System.Runtime.Serialization;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class StopTimeForceSegment : Segment, ISerializable
    {
        public EuphoriaGame.Player.Controller myController;
        public Vector3 myForce;
        public bool myHasFalloffFlag;
        public float myTime;

        /// <summary>
        /// The frame the effect is given in the constructor, kept apart from myStartFrame, which is
        /// the frame the segment was recorded.
        /// </summary>
        public int myEffectStartframe;

        public StopTimeForceSegment(Player.Controller aController, Vector3 aForce, float aTime, bool aHasFalloffFlag, int aStartFrame)
        {
            myController = aController;
            myForce = aForce;
            myHasFalloffFlag = aHasFalloffFlag;
            myTime = aTime;
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = myStartFrame;
            myEffectStartframe = aStartFrame;
        }

        /// <summary>
        /// Each key read here must match a key written in GetObjectData. The controller is not
        /// restored directly; its saved form gives a name, and the entity registry resolves that
        /// name to a live controller.
        /// </summary>
        public StopTimeForceSegment(SerializationInfo someInfo, StreamingContext someContext)
        {
            myForce = (Vector3)someInfo.GetValue("Force", typeof(Vector3));
            Player.PlayerAvatar.SerializablePlayerAvatar tController = (Player.PlayerAvatar.SerializablePlayerAvatar)someInfo.GetValue("Controller", typeof(Player.PlayerAvatar.SerializablePlayerAvatar));
            myController = Root.Instance.myEntities.GetController(tController.myName, tController);
            myHasFalloffFlag = someInfo.GetBoolean("HasFalloffFlag");
            myTime = someInfo.GetSingle("Time");
            myEffectStartframe = someInfo.GetInt32("EffectStartframe");
            myStartFrame = someInfo.GetInt32("StartFrame");
            myElapsedFrames = someInfo.GetInt32("ElapsedFrames");
            myEndFrame = someInfo.GetInt32("myEndFrame");
        }


        /// <summary>
        /// Refusing every merge keeps each force as its own segment.
        /// </summary>
        public override bool Merge(Segment aSegment)
        {
            return false;
        }

        public override void Truncate(int aTime)
        {
        }

        /// <summary>
        /// The controller is cast to PlayerAvatar so that its serializable form can be stored. A
        /// controller of any other type makes this cast throw an InvalidCastException.
        /// </summary>
        public void GetObjectData(SerializationInfo someInfo, StreamingContext someContext)
        {
            someInfo.AddValue("Force", myForce);
            Player.PlayerAvatar tController = (Player.PlayerAvatar)(object)myController;
            someInfo.AddValue("Controller", tController.mySerializableVersion);
            someInfo.AddValue("HasFalloffFlag", myHasFalloffFlag);
            someInfo.AddValue("Time", myTime);
            someInfo.AddValue("EffectStartframe", myEffectStartframe);
            someInfo.AddValue("StartFrame", myStartFrame);
            someInfo.AddValue("ElapsedFrames", myElapsedFrames);
            someInfo.AddValue("myEndFrame", myEndFrame);
        }
    }
}
