/*
 * Plain data containers describing a level: the files and settings it loads, where the player
 * starts, and the timing thresholds shown at its end. None of them holds any logic.
 */
using Microsoft.Xna.Framework;

namespace Common
{
    /// <summary>
    /// The empty constructor leaves every field at its default: a null name and zero times and
    /// count.
    /// </summary>
    public class RunSet
    {
        public string aName;

        public float aTime;

        public int aCloneCount;

        public float aTimePointLeft;

        public RunSet()
        {
            
        }
    }
    /// <summary>
    /// The three RunSet fields have no initializer and stay null until assigned.
    /// </summary>
    public class LevelEndScreenData
    {
        public string myLevelName;
        
        public float my1StarLimit;
        public float my2StarLimit;
        public float my3StarLimit;
        public float my4StarLimit;
        public float my5StarLimit;

        public RunSet myParTime;
        public RunSet myHardCoreTime;
        public RunSet myEliteTime;

    }
    /// <summary>
    /// Most members are names of content or data files. myEnData has no initializer and stays null
    /// until set.
    /// </summary>
    public class LevelWrapper
    {
        public string myLevelFileName;
        public string myMessageBoxFileName;
        public string myTimerFileName;
        public string myParticleFileName;
        public string myPortalsFileName;
        public string myEnvironmentsFileName;
        public string myWalkingPlaneFileName;
        public string myPlatformFileName;
        public string myPlatformAreaFileName;
        public string mySoundTrack;
        public string mySpeedRunSoundTrack;
        public string myCutScene;
        public string mySelectionImage;
        public string myLoadingImage;
        public string myShooterFiles;
        public string myMovementDecoraterList;

        public string myJournalFile;

        public string myColorGradingFile;
        
        // autoexposureadjustment
        public float myAutoExposureAdjustment;

        public Vector3 myStartPoint;
        public Vector3 myLookDirection;

        public LevelEndScreenData myEnData;

        public string myEntityData;
        public string myAreaTriggerData;
        public string myTimeTriggerData;
        public string myDataTriggerData;

        public string myPropsData;

        
    }
}
