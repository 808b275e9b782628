/*
 * Holds one switch per gated player command (spawning clones, spawning clones in time edit,
 * entering and leaving time edit, and speed boost), each enabled by default. Each setter changes a
 * single switch, and Reset re-enables all of them, matching the field initialisers.
 */
namespace EuphoriaGame.Input
{
    public class AllowedInputs
    {
        public bool SpawnClone = true;
        public bool SpawnCloneInTimeEdit = true;
        public bool EnterTimeEdit = true;
        public bool ExitTimeEdit = true;
        public bool SpeedBoost = true;

        /// <summary>
        /// Resets all the commands to true
        /// </summary>
        public void Reset()
        {
            SpawnClone = true;
            SpawnCloneInTimeEdit = true;
            EnterTimeEdit = true;
            ExitTimeEdit = true;
            SpeedBoost = true;
        }

        public void SetSpawnClone(bool aValue)
        {
            SpawnClone = aValue;
        }
        public void SetSpawnCloneInTimeEdit(bool aValue)
        {
            SpawnCloneInTimeEdit = aValue;
        }
        public void SetEnterTimeEdit(bool aValue)
        {
            EnterTimeEdit = aValue;
        }
        public void SetExitTimeEdit(bool aValue)
        {
            ExitTimeEdit = aValue;
        }
        public void SetSpeedBoost(bool aValue)
        {
            SpeedBoost = aValue;
        }
    }
}
