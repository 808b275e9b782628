/*
 * Loads three decorator data lists through the shared content manager, then builds LinearTimer,
 * Osciliator and Tracker objects from entries of those lists picked by index. LoadDatabase must
 * run before any Get call, because the lists stay null until it does. Each Get call constructs a
 * new object around the indexed entry.
 */
using Common;
using Cinematics;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace EuphoriaGame.GameObjects
{
    public class DecoratorManager
    {
        private LinearTimerDataList myLinearTimeDecorators;
        private OscilliatorDataList myOsciliatorDecorators;
        private TrackerDataList myTrackerDecorators;

        public DecoratorManager()
        {

        }

        public void LoadDatabase()
        {
            myLinearTimeDecorators = Root.Instance.myContentManager.Load<LinearTimerDataList>("database//LinearTimerDeco");
            myOsciliatorDecorators = Root.Instance.myContentManager.Load<OscilliatorDataList>("database//OscilliatorrDeco");
            myTrackerDecorators = Root.Instance.myContentManager.Load<TrackerDataList>("database//TrackerDeco");
        }

        public LinearTimer GetTime(int aNumber)
        {
            return new LinearTimer(myLinearTimeDecorators.myLinearTimers[aNumber]);
        }

        public Osciliator GetMovement(int aNumber)
        {
            return new Osciliator(myOsciliatorDecorators.myOsciliators[aNumber]);
        }

        /// <summary>
        /// Unlike the other two getters, the Tracker is also given the GameObject it is built for.
        /// </summary>
        public Tracker GetTracker(int aNumber, GameObject aObject)
        {
            return new Tracker(myTrackerDecorators.myTrackers[aNumber], aObject);
        }
    }
}
