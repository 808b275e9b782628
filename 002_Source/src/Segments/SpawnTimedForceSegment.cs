/*
 * Holds a force, a duration and a falloff flag for one controller as a segment that starts and
 * ends on the frame it is created. Binary serialization writes the force, the controller's
 * serializable avatar data and the frame counters; the serialization constructor rebuilds the
 * controller by name through the entity registry. Merge always refuses and Truncate does nothing.
 */
using Common;
using Microsoft.Xna.Framework;
using EuphoriaGame.Player;
using System;
using System.Runtime.Serialization;

namespace EuphoriaGame.Segments
{
    [Serializable]
    internal class SpawnTimedForceSegment: Segment, ISerializable
    {
        public float myTime;
        public bool myHasFalloffFlag;

        public Controller myController;
        public Vector3 myForce;

        public SpawnTimedForceSegment(Controller aController, Vector3 aForce, float aTime, bool aHasFalloffFlag)
        {
            myController = aController;
            myForce = aForce;
            myHasFalloffFlag = aHasFalloffFlag;
            myTime = aTime;
            // Start and end are both the current frame with zero elapsed frames, so a new segment
            // spans a single frame.
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = myStartFrame;
        }

        public SpawnTimedForceSegment(SerializationInfo someInfo, StreamingContext someContext)
        {
            myForce = (Vector3)(someInfo.GetValue("Force", typeof(Vector3)));   
            // The controller is stored as its serializable avatar form and looked up again by
            // name, passing that data along.
            PlayerAvatar.SerializablePlayerAvatar tempCharacter = (PlayerAvatar.SerializablePlayerAvatar)(someInfo.GetValue("Controller", typeof(PlayerAvatar.SerializablePlayerAvatar)));
            myController = Root.Instance.myEntities.GetController(tempCharacter.myName, tempCharacter);
            myStartFrame = someInfo.GetInt32("StartFrame");
            myElapsedFrames = someInfo.GetInt32("ElapsedFrames");
            // Key strings must match those written in GetObjectData exactly, including this one's
            // prefix.
            myEndFrame = someInfo.GetInt32("myEndFrame");
        }

        public override bool Merge(Segment aSegment)
        {
            // Always false, so this segment is never combined with another.
            return false;
        }

        public override void Truncate(int aTime)
        {
           
        }

        public void GetObjectData(SerializationInfo someInfo, StreamingContext someContext)
        {
            someInfo.AddValue("Force", myForce);
            // The cast means the controller must be a PlayerAvatar; any other Controller throws
            // InvalidCastException here.
            PlayerAvatar tempCharacter = (PlayerAvatar)myController;
            // Time and falloff flag are not among the written keys.
            someInfo.AddValue("Controller", tempCharacter.mySerializableVersion);
            someInfo.AddValue("StartFrame", myStartFrame);
            someInfo.AddValue("ElapsedFrames", myElapsedFrames);
            someInfo.AddValue("myEndFrame", myEndFrame);
        }
    }
}
