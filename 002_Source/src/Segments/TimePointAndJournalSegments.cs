/*
 * Defines two instantaneous segment kinds: one holds a time-point amount and the other holds a
 * journal name with a flag. Each is stamped with the current frame as both start and end, with
 * zero elapsed frames. Merge always returns false and Truncate does nothing, so neither is
 * combined with other segments or shortened. UpdateJournalSegment writes its own serialization
 * data; TimePointSegment relies on the [Serializable] attribute.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using Common;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class TimePointSegment : Segment
    {
        public float myTimePoints;

        public TimePointSegment(float someTimePoints) : base()
        {
            // Start and end are the same frame and no frames elapse, so the segment marks a single
            // moment.
            this.myStartFrame = Common.Root.Instance.myCurrentFrame;
            this.myElapsedFrames = 0;
            this.myEndFrame = Common.Root.Instance.myCurrentFrame;
            this.myTimePoints = someTimePoints;
        }

        public override bool Merge(Segment aSegment)
        {
            return false;
        }

        public override void Truncate(int aTime)
        {
        }
    }

    [Serializable]
    class UpdateJournalSegment : Segment, ISerializable
    {
        public string myJournalName;
        public bool myFlag;

        public UpdateJournalSegment(string aName, bool aFlag) : base()
        {
            this.myJournalName = aName;
            this.myStartFrame = Common.Root.Instance.myCurrentFrame;
            this.myElapsedFrames = 0;
            this.myEndFrame = this.myStartFrame;
            this.myFlag = aFlag;
        }

        /// <summary>
        /// Deserialization constructor. The keys must match GetObjectData exactly, including
        /// "StartFrame" and "ElapsedFrames", which do not follow the field names. Renaming any of
        /// them makes previously serialized data unreadable.
        /// </summary>
        public UpdateJournalSegment(SerializationInfo someInfo, StreamingContext someContext)
        {
            this.myJournalName = someInfo.GetString("myJournalName");
             this.myStartFrame = someInfo.GetInt32("StartFrame");
             this.myElapsedFrames = someInfo.GetInt32("ElapsedFrames");
             this.myEndFrame = someInfo.GetInt32("myEndFrame");
             this.myFlag = someInfo.GetBoolean("myFlag");
        }

        public override bool Merge(Segment aSegment)
        {
            return false;
        }

        public override void Truncate(int aTime)
        {
        }
        #region ISerializable Members

        /// <summary>
        /// Writes all five fields under the keys the deserialization constructor reads. A new field
        /// has to be added in both places.
        /// </summary>
        public void GetObjectData(SerializationInfo someInfo, StreamingContext someContext)
        {
            someInfo.AddValue("myJournalName", this.myJournalName);
            someInfo.AddValue("StartFrame", this.myStartFrame);
            someInfo.AddValue("ElapsedFrames", this.myElapsedFrames);
             someInfo.AddValue("myEndFrame", this.myEndFrame);
             someInfo.AddValue("myFlag", this.myFlag);
        }

        #endregion
    }

 }
