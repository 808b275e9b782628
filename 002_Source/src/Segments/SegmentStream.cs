/*
 * Keeps a list of Segment objects in frame order, and through ISerializable stores and restores
 * only that list, under the key "Segments". Add and AddSpecial append at the end, letting the last
 * segment absorb the new one when its Merge accepts it; Insert places a segment by its start
 * frame. Truncate cuts the list back to a frame. Contained locates the run of segments that covers
 * a frame by scanning backwards, starting either at the end or at an index found by binary search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Runtime.Serialization;

namespace EuphoriaGame.Segments
{
    [Serializable()]
    public class SegmentStream : ISerializable
    {
        public List<Segment> mySegments;
        public SegmentStream()
        {
            mySegments = new List<Segment>();
        }

        public SegmentStream(SerializationInfo someInfo, StreamingContext someContext)
        {
            mySegments = (List<Segment>)someInfo.GetValue("Segments", typeof(List<Segment>));
        }

        public bool IsActive()
        {
            // Inactive when the list is empty or the last segment has already ended: a last end
            // frame of 10 counts as active at frame 10 and inactive from frame 11.
            if(mySegments.Count == 0 || mySegments[mySegments.Count - 1].myEndFrame + 1 <= Common.Root.Instance.myCurrentFrame)
            {
                return false;
            }
            return true;
        }

        public void Clear()
        {
            mySegments.Clear();
        }

        /// <summary>
        /// Returns false when the last segment absorbed aSegment through Merge, and true when
        /// aSegment was appended as a new entry.
        /// </summary>
        public bool Add(Segment aSegment)
        {
            if (mySegments.Count > 0)
            {
                if (mySegments[mySegments.Count - 1].Merge(aSegment))
                {
                    return false;
                }
            }
            mySegments.Add(aSegment);
            return true;
        }

        public bool Insert(Segment aSegment)
        {
            if (mySegments.Count > 0)
            {
                for (int i = 0; i < mySegments.Count; i++)
                {
                    // Goes before the first segment that starts later, with no merge attempt; an
                    // equal start frame goes after the existing segment. Only when no segment
                    // starts later is a merge into the last one tried.
                    if (aSegment.myStartFrame < mySegments[i].myStartFrame)
                    {
                        mySegments.Insert(i, aSegment);
                        return true;
                    }
                }
                if (mySegments[mySegments.Count - 1].Merge(aSegment))
                {
                    return false;
                }
            }
            mySegments.Add(aSegment);
            return true;
        }

        /// <summary>
        /// Its steps match Add exactly.
        /// </summary>
        public bool AddSpecial(Segment aSegment)
        {
            if (mySegments.Count > 0)
            {
                if (mySegments[mySegments.Count - 1].Merge(aSegment))
                {
                    return false;
                }
            }
            mySegments.Add(aSegment);
            return true;
        }

        public void Truncate(int aFrame)
        {
            // Iterates backwards so RemoveAt cannot shift entries not yet visited. With aFrame 20,
            // a segment spanning 25..30 is removed, one spanning 15..25 is shortened by
            // Segment.Truncate, and one spanning 5..12 is kept.
            for(int i = mySegments.Count - 1; i >= 0; i--)
            {
                if(mySegments[i].myStartFrame >= aFrame)
                {
                    mySegments.RemoveAt(i);
                }
                else if(mySegments[i].myEndFrame > aFrame)
                {
                    mySegments[i].Truncate(aFrame);
                }
            }
        }

        /// <summary>
        /// Its steps match Truncate.
        /// </summary>
        public void TruncateMovement(int aFrame)
        {
            for (int i = mySegments.Count - 1; i >= 0; i--)
            {
                if (mySegments[i].myStartFrame >= aFrame)
                {
                    mySegments.RemoveAt(i);
                }
                else if (mySegments[i].myEndFrame > aFrame)
                {
                    mySegments[i].Truncate(aFrame);
                }
            }
        }

        /// <summary>
        /// Recursive binary search on start frames, which assumes they are in ascending order. It
        /// returns an index next to the boundary where start frames pass aFrame. With starts
        /// 0,10,20 and aFrame 12, avg 1 (start 10 &lt;= 12) recurses on (2,2) and returns 2. A
        /// crossed range returns aStart + 1, which can exceed the last index.
        /// </summary>
        private int findIndex(int aStart, int aEnd, int aFrame)
        {
            if (aStart == aEnd)
            {
                return aStart;
            }
            if(aStart >= aEnd)
            {
                return aStart + 1;
            }
            int avg = (aStart + aEnd) / 2;

            if (mySegments[avg].myStartFrame <= aFrame)
            {
                return findIndex(avg + 1, aEnd, aFrame);
            }
            else
            {
                return findIndex(aStart, avg - 1, aFrame);
            }
        }

        /// <summary>
        /// Walks back from startIndex and collects the contiguous run of segments that contain
        /// aFrame: aEndIndex is the highest index in the run and aStartIndex the lowest. For
        /// example, with segments 0..5, 3..9 and 8..12, aFrame 8 and start 2, the walk yields
        /// indices 1 to 2 and stops at 0..5 because it ends before frame 8.
        /// </summary>
        public bool Search(int startIndex, int aFrame, out int aStartIndex, out int aEndIndex)
        {
            aStartIndex = -1;
            aEndIndex = -1;
            for (int i = startIndex; i >= 0; i--)
            {
                if (mySegments[i].myEndFrame < aFrame)
                {
                    if (aStartIndex != -1)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                if (mySegments[i].Contained(aFrame))
                {
                    if (aEndIndex == -1)
                    {
                        aEndIndex = i;
                    }
                    aStartIndex = i;
                }
                else if (aStartIndex != -1)
                {
                    return true;
                }
            }
            // Reached only when the walk passed index 0; an empty run leaves both outputs at -1.
            if (aEndIndex == -1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts segments whose start frame lies in the inclusive range, whatever their end frame.
        /// </summary>
        public int Count(int aStartFrame, int aEndFrame)
        {
            int count = 0;
            for(int i = 0; i < mySegments.Count;i++)
            {
                if (mySegments[i].myStartFrame >= aStartFrame && mySegments[i].myStartFrame <= aEndFrame)
                {
                    count++;
                }
            }
            return count;
        }

        public bool Contained(int aFrame, out int aStartIndex, out int aEndIndex, bool aSearchFlag)
        {
            aStartIndex = -1;
            aEndIndex = -1;
            int start = 0;
            int tempStart = -1;
            int tempEnd = -1;


            int addEnd;
            // Without the flag, the scan starts at the last segment. With it, the scan starts at
            // the binary-search result clamped to the last index. An empty list gives -1 either
            // way, so Search returns false.
            if (!aSearchFlag)
            {
                start = mySegments.Count - 1;
                addEnd = start;
            }
            else
            {
                start = mySegments.Count - 1;
                int index = findIndex(0, mySegments.Count - 1, aFrame);
                addEnd = Math.Min(index, mySegments.Count - 1);
            }

            bool ret = Search(addEnd, aFrame, out tempStart, out tempEnd);
            aStartIndex = tempStart;
            aEndIndex = tempEnd;
            return ret;
        }

        public void GetObjectData(SerializationInfo someInfo, StreamingContext someContext)
        {
            someInfo.AddValue("Segments", mySegments);
        }
    }
}
