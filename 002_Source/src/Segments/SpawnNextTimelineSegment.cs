/*
 * Records a zero-length segment at the current frame that holds a spawn position and a player.
 * Custom serialization writes only the position and the three frame fields, not the player.
 */
using System;
using Microsoft.Xna.Framework;
using System.Runtime.Serialization;
using Microsoft.Xna.Framework.Input;

namespace EuphoriaGame.Segments
{
    [Serializable()]
    class SpawnNewTimelineSegment : Segment, ISerializable
    {
        public Vector3 mySpawnPosition;
        public Player.InGamePlayer myInGamePlayer;

        public SpawnNewTimelineSegment(Player.InGamePlayer aPlayer, Vector3 aSpawnPosition)
        {
            myInGamePlayer = aPlayer;
            mySpawnPosition = aSpawnPosition;

            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
        }

        /// <summary>
        /// This is the deserialization constructor. Because the player is not saved, it is
        /// reattached from the command handler's current in-game player. The key names must match
        /// those written in GetObjectData.
        /// </summary>
        public SpawnNewTimelineSegment(SerializationInfo someInfo, StreamingContext someContext)
        {
            mySpawnPosition = (Vector3)someInfo.GetValue("SpawnPosition", typeof(Vector3));
            myInGamePlayer = Root.Instance.myCommandHandler.myIngamePlayer;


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

        /// <summary>
        /// Writes exactly the four keys that the deserialization constructor reads back; the player
        /// reference is left out.
        /// </summary>
        public void GetObjectData(SerializationInfo someInfo, StreamingContext someContext)
        {
            someInfo.AddValue("SpawnPosition", mySpawnPosition);

            someInfo.AddValue("StartFrame", myStartFrame);
            someInfo.AddValue("ElapsedFrames", myElapsedFrames);
            someInfo.AddValue("myEndFrame", myEndFrame);
        }

        #endregion
    }
}
