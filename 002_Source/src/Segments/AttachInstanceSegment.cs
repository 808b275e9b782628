/*
 * Records an instance and its orientation at the current frame as a segment that starts and ends
 * on that frame. It serializes the instance by name and, when read back, looks it up in the
 * current scene, so that scene must already contain it. Merge always refuses and Truncate does
 * nothing.
 */
using System;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Common;
using System.Runtime.Serialization;
using Nemesis3D;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class AttachInstanceSegment : Segment, ISerializable
    {
        public Instance myInstance;
        public Matrix myOriginalPos;

        /// <summary>
        /// Start and end are both the current frame, so the segment has zero length.
        /// </summary>
        public AttachInstanceSegment(Instance aInstance)
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;

            myOriginalPos = aInstance.myOrientation;
            myInstance = aInstance;
        }

        /// <summary>
        /// The keys read here must match those written in GetObjectData.
        /// </summary>
        public AttachInstanceSegment(SerializationInfo someInfo, StreamingContext someContext)
        {
            myOriginalPos = (Matrix)someInfo.GetValue("myOriginalPos", typeof(Matrix));
            string instanceName = someInfo.GetString("myInstance");
            myInstance = Nemesis3D.Core.Instance.myCurrentScene.GetInstance(instanceName);

            myStartFrame = someInfo.GetInt32("StartFrame");
            myElapsedFrames = someInfo.GetInt32("ElapsedFrames");
            myEndFrame = someInfo.GetInt32("myEndFrame");
        }

        public override bool Merge(Segment aSegment)
        {
            return false;
        }

        public override void Truncate(int aTime)
        {

        }

        #region ISerializable Members

        public void GetObjectData(SerializationInfo someInfo, StreamingContext someContext)
        {
            someInfo.AddValue("myOriginalPos", myOriginalPos);
            // Only the instance name is stored, not the instance itself.
            someInfo.AddValue("myInstance", myInstance.myInstanceName);
            
            someInfo.AddValue("StartFrame", myStartFrame);
            someInfo.AddValue("ElapsedFrames", myElapsedFrames);
            someInfo.AddValue("myEndFrame", myEndFrame);
        }

        #endregion
    }

}
