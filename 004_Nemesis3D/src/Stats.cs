/*
 * Counters for draw calls, switches and drawn models. Update zeroes all three to start a new
 * counting period.
 */
namespace Nemesis3D
{
    public class Stats
    {
        public int myDrawCalls;
        public int myNrOfSwitches;
        public int myDrawnModels;

        public void Update()
        {
            myDrawCalls = 0;
            myDrawnModels = 0;
            myNrOfSwitches = 0;
        }
    }
}
