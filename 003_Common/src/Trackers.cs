/*
 * Plain data classes with public fields and no behavior: node trackers with per-axis angle limits,
 * linear timers and oscillators, each grouped in a list wrapper.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Common
{
    public class TrackerDataList
    {
        public List<TrackerData> myTrackers;
    }

    public class DataTrackingAxis
    {
        public float myMinAngle;
        public float myMaxAngle;
    }

    public class TrackerData
    {
        public string myNodeName;
        public float myTrackingSpeed;
        /// <summary>
        /// Each tracked axis pairs an enable flag with its own DataTrackingAxis holding minimum and
        /// maximum angles.
        /// </summary>
        public bool myTrackAroundXFlag;
        public DataTrackingAxis myXDataTracking;
        public bool myTrackAroundYFlag;
        public DataTrackingAxis myYDataTracking;
    }

    public class LinearTimerDataList
    {
        public List<LinearTimeData> myLinearTimers;
    }
    public class LinearTimeData
    {
        public float myTimeToTrigger;
    }

    public class OscilliatorDataList
    {
        public List<OscilliatorData> myOsciliators;
        
    }
    public class OscilliatorData
    {
        public string myNodeName;
        public float myMaxAngle;
        public float myMinAngle;
        public float myStartAngle;
        public float myRotationSpeed;
        public int myStartDirection; 
        
    }
}
