/*
 * Records game-state changes as segments on a frame timeline, applies them to the live objects,
 * and can rewind the world to the last reset point. Most command methods return at once while
 * mySegmentHandler.myTimeEditMode is set. Otherwise they store a segment describing the change in
 * mySegmentHandler and then apply the change to the trigger, platform, entity, instance, avatar or
 * bullet. Reset sets that flag while it steps frames backwards through Evaluate and the game
 * subsystems, so guarded commands reached during those passes add no new segments. After
 * rewinding, Reset cuts every recorded stream at the reached frame, which becomes the new furthest
 * frame. State is shared through the Root.Instance, Common.Root.Instance and Core.Instance
 * singletons rather than passed between methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using EuphoriaGame.TimedGameEffects;
using Common;
using EuphoriaGame.Modes;
using Common.Triggers;
using Nemesis3D.InstanceHierarchy;
using Nemesis3D;
using EuphoriaGame.Segments;
using EuphoriaGame.Player;

namespace EuphoriaGame.CommandHandler
{
    /// <summary>
    /// One instance is expected to be reachable as Root.Instance.myCommandHandler, because Reset
    /// reaches its own segment handler through that path as well as directly.
    /// </summary>
    public class CommandHandler
    {
        /// <summary>
        /// Texture cache keyed by image name with any direction suffix already removed, so AddImage
        /// and RemoveImage load and register a texture with the GUI only on its first use.
        /// </summary>
        private Dictionary<string, Texture2D> myImageTextures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Holds the recorded segment streams, the reset point list and the myTimeEditMode flag
        /// that gates recording; Clear swaps in a new handler, dropping everything recorded so far.
        /// </summary>
        public SegmentHandler mySegmentHandler = new SegmentHandler();
        /// <summary>
        /// The three scratch segments are refilled with Setup on each call and replaced by a new
        /// object only after the handler reports taking the current one, so a segment the handler
        /// reports storing is not refilled by a later Setup.
        /// </summary>
        private RotateInstancePartSegment rotateInstanceSegment = new RotateInstancePartSegment();
        private MovementSegment movementSegment = new MovementSegment();
        private ControllerSegment controllerSegment = new ControllerSegment();
        /// <summary>
        /// Starts null and must be assigned before Reset, PickUpInstance, PickUpInstanceTF,
        /// PickUpKey or PickUpKeyTF run, since they dereference it.
        /// </summary>
        public InGamePlayer myIngamePlayer = null;

        /// <summary>
        /// Only read by MessageIfCutTimeLines; nothing in this class writes it.
        /// </summary>
        public bool lastRewindCutTimeLines = false;

        /// <summary>
        /// Starts a BreatherTimeObserver for the given trigger name; it is neither gated by
        /// myTimeEditMode nor recorded as a segment.
        /// </summary>
        public void SpawnBreathHandler(string aTrigger)
        {
            Root.Instance.myTimedGameEffects.Add(new BreatherTimeObserver(aTrigger));
        }

        public void PlaySound(string aSound)
        {
            Root.Instance.myAudioManager.PlaySound(aSound);
        }

        /// <summary>
        /// Ends the run by pushing a DeathMode with a fixed asphyxiation message over the current
        /// mode; nothing is recorded.
        /// </summary>
        public void TerminateTimeLine()
        {
            Root.Instance.myModeStack.Push(new DeathMode(Root.Instance.thePlayer, "You died from asphyxiation"));
        }

        /// <summary>
        /// Not gated by myTimeEditMode, so a reset point can be added even while recording is
        /// otherwise blocked.
        /// </summary>
        public void AddResetPoint()
        {
            mySegmentHandler.AddResetSegment();
        }

        /// <summary>
        /// Precondition: the mode on top of the stack is a LevelMode; any other mode makes the
        /// as-cast yield null and the next call throw.
        /// </summary>
        public void DoReset()
        {
            LevelMode lLevelMode = Root.Instance.myModeStack.Peek() as LevelMode;

            lLevelMode.DoReset();
        }

        /// <summary>
        /// Rewinds to one frame after the start frame of the last segment in myResetPointSegments
        /// and returns true, or returns false with ResetFrames 0 when there are no reset points.
        /// ResetFrames is the number of frames undone: at current frame 500 with a reset point
        /// starting at 199, the target is frame 200 and ResetFrames is 300.
        /// </summary>
        public bool Reset(out int ResetFrames)
        {
            // Cleared first so the early false return leaves the resetting flag off.
            Common.Root.Instance.myIsResetingFlag = false;
            ResetFrames = 0;
            if (mySegmentHandler.myResetPointSegments.mySegments.Count == 0)
            {
                return false;
            }

            // Assumes the last reset point is a ResetTriggerSegment; any other type makes the
            // as-cast give null and the next line throw.
            ResetTriggerSegment lResetTriggerSegment = mySegmentHandler.myResetPointSegments.mySegments[mySegmentHandler.myResetPointSegments.mySegments.Count-1] as ResetTriggerSegment;

            int lEndFrame = lResetTriggerSegment.myStartFrame+1;

            ResetFrames = Common.Root.Instance.myCurrentFrame - lEndFrame;
            // Blocks recording in the guarded command methods while both passes below re-simulate
            // frames.
            Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = true;


            // Stays set through both passes and the span-wide updates after them, and is cleared
            // only once those have run.
            Common.Root.Instance.myIsResetingFlag = true;
            int lCurrentFrame = Common.Root.Instance.myCurrentFrame;

            // First pass: jump to the furthest frame ever reached and step down to the current
            // frame, evaluating only with aOnlyTFEvalFlag true and running just the map and
            // dynamic objects backwards. With furthest 650 and current 500 this evaluates frames
            // 649 down to 500, 150 steps; when furthest equals current the loop body never runs.
            Common.Root.Instance.myCurrentFrame = Common.Root.Instance.myCurrentFurthestFrame;
            while (Common.Root.Instance.myCurrentFrame > lCurrentFrame)
            {
                Common.Root.Instance.myCurrentFrame--;
                Evaluate(Common.Root.Instance.myCurrentFrame, false, true, true);
                Root.Instance.myMap.Update(-Common.Root.Instance.myFrameTime);
                Root.Instance.myGameObjects.ResolveDynamicInputs(-1);
                Root.Instance.myGameObjects.ResolveDynamic(Common.Root.Instance.myFrameTime * -1);
            }

            // Runs once between the passes over the span the first pass covered; the second pass
            // then restarts from the frame saved before the first pass.
            mySegmentHandler.FlipPlatforms(lCurrentFrame, Common.Root.Instance.myCurrentFurthestFrame);


            Common.Root.Instance.myCurrentFrame = lCurrentFrame;
            // Second pass: full backward simulation from the saved frame down to lEndFrame, one
            // frame per step. Each step evaluates segments for the new frame, then steps
            // platforms, player input, bullets, map, dynamic objects, timed game effects, triggers
            // and shooters with a negative frame time or -1. With saved frame 500 and lEndFrame
            // 200 this runs frames 499 down to 200.
            while (Common.Root.Instance.myCurrentFrame>lEndFrame)
            {
                Common.Root.Instance.myCurrentFrame--;
                Evaluate(Common.Root.Instance.myCurrentFrame, false, true, false);
                Root.Instance.myPlatformHandler.Update(-1f * Common.Root.Instance.myFrameTime, false);
                myIngamePlayer.CollectInput(Common.Root.Instance.myFrameTime, false);
                Root.Instance.myBulletManager.GatherInputs();
                Root.Instance.myMap.Update(-Common.Root.Instance.myFrameTime);
                Root.Instance.myGameObjects.ResolveDynamicInputs(-1);
                Root.Instance.myTimedGameEffects.Update(-1);
                Root.Instance.myBulletManager.ResolveInput();
                myIngamePlayer.ResolveInputs(Common.Root.Instance.myFrameTime * -1, false);
                Root.Instance.myGameObjects.ResolveDynamic(Common.Root.Instance.myFrameTime * -1);
                Root.Instance.myBulletManager.Resolve(-1);
                //Periodic update with this frame
                Common.Root.Instance.myTimeTriggerContainer.Update(Common.Root.Instance.myCurrentTime, false, false);
                myIngamePlayer.IntersectAreaTriggers(Common.Root.Instance.myCurrentTime, false, false);
                Root.Instance.myShooterManager.Update(-1);
            }

            // Recording is switched back on before the streams are truncated below.
            Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = false; 

            // These systems were not stepped per frame, so each is moved back once by the whole
            // span: 300 frames at a frame time of 0.02 gives one update of -6.
            Core.Instance.myLogicRenderer.Update(-ResetFrames * Common.Root.Instance.myFrameTime);
            Root.Instance.myTimers.Update();
            Root.Instance.myTimedEffects.Update(-ResetFrames * Common.Root.Instance.myFrameTime);
            Root.Instance.myGuiManager.Update(-ResetFrames * Common.Root.Instance.myFrameTime);
            //Needed since we are reversed in time
            Common.Root.Instance.myIsResetingFlag = false;

            // The second pass leaves the current frame at lEndFrame; making it the furthest frame
            // means the next first pass starts there, and every stream below is cut at the same
            // frame.
            Common.Root.Instance.myCurrentFurthestFrame = Common.Root.Instance.myCurrentFrame;

            Root.Instance.myCommandHandler.mySegmentHandler.TruncateTFStreams(Common.Root.Instance.myCurrentFrame);

            Root.Instance.myCommandHandler.TruncateTriggerAndAnimationStreams(Common.Root.Instance.myCurrentFrame);

            Root.Instance.myCommandHandler.mySegmentHandler.TruncateAvatar(myIngamePlayer.myPlayerAvatar.myAvatar.myName, Common.Root.Instance.myCurrentFrame);
            // The prefix passed is the avatar name without its last character, so an avatar named
            // Avatar2 gives Avatar; it goes in with myMaxCurrentAvatar and the reached frame.
            Root.Instance.myCommandHandler.mySegmentHandler.ClearFutureAvatars(myIngamePlayer.myPlayerAvatar.myAvatar.myName.Substring(0, myIngamePlayer.myPlayerAvatar.myAvatar.myName.Length - 1),
                myIngamePlayer.myMaxCurrentAvatar, Common.Root.Instance.myCurrentFrame);

            // Timed effects were already stepped back by the span above; clearing them afterwards
            // leaves none active once the reset returns.
            Root.Instance.myTimedEffects.Clear();
            
            return true;
        }

        /// <summary>
        /// Shows the message only when lastRewindCutTimeLines is set; otherwise it does nothing.
        /// </summary>
        public void MessageIfCutTimeLines(string aMessageId)
        {
            if (lastRewindCutTimeLines)
            {
                Root.Instance.myMessageBoxDatabase.Display(aMessageId);
            }
        }

        //--- ROTATION
        public void StartRotateFastCW(string aInstanceName)
        {
            // All eight rotation commands follow one pattern. Each Start first calls its matching
            // Stop, so a running rotation is stopped, and recorded as stopped if it was moving,
            // before the new one begins. It then starts rotating about the instance's current
            // translation at 0.075 (fast) or 0.05 along the Up axis, negated for CW. A
            // StartRotationSegment is recorded only when StartRotation reports it added the
            // rotation.
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            StopRotateFastCW(aInstanceName);
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
            bool lAdded = Root.Instance.myPlatformHandler.StartRotation(lRotTarget, -Vector3.Up *0.075f, lInstance.myOrientation.Translation, false);
            if (lAdded)
            {
                mySegmentHandler.AddInstanceSegment(lInstance, new StartRotationSegment(lRotTarget, -Vector3.Up * 0.075f));
            }
        }

        public void StopRotateFastCW(string aInstanceName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            // A StopRotationSegment is recorded only when StopRotation reports the target was
            // moving; the vector it stores is this method's own constant, whichever Start began
            // the motion.
            bool lIsMoving = Root.Instance.myPlatformHandler.StopRotation(lRotTarget);
            if (lIsMoving)
            {
                Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
                mySegmentHandler.AddInstanceSegment(lInstance, new StopRotationSegment(lRotTarget, -Vector3.Up * 0.075f));
            }
        }

        public void StartRotateFastCCW(string aInstanceName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            StopRotateFastCCW(aInstanceName);
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
            // Positive Up here, where the CW variants use negative Up, gives the opposite turning
            // direction at the same fast rate.
            bool lAdded = Root.Instance.myPlatformHandler.StartRotation(lRotTarget, Vector3.Up * 0.075f, lInstance.myOrientation.Translation, false);
            if (lAdded)
            {
                mySegmentHandler.AddInstanceSegment(lInstance, new StartRotationSegment(lRotTarget, Vector3.Up * 0.075f));
            }
        }

        public void StopRotateFastCCW(string aInstanceName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            bool lIsMoving = Root.Instance.myPlatformHandler.StopRotation(lRotTarget);
            if (lIsMoving)
            {
                Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
                mySegmentHandler.AddInstanceSegment(lInstance, new StopRotationSegment(lRotTarget, Vector3.Up * 0.075f));
            }
        }

        public void StartRotateCW(string aInstanceName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            StopRotateCW(aInstanceName);
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
            // The slow variants use 0.05 where the fast ones use 0.075; the sign rule is
            // unchanged.
            bool lAdded = Root.Instance.myPlatformHandler.StartRotation(lRotTarget, -Vector3.Up * 0.05f, lInstance.myOrientation.Translation, false);
            if (lAdded)
            {
                mySegmentHandler.AddInstanceSegment(lInstance, new StartRotationSegment(lRotTarget, -Vector3.Up * 0.05f));
            }
        }

        public void StopRotateCW(string aInstanceName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            bool lIsMoving = Root.Instance.myPlatformHandler.StopRotation(lRotTarget);
            if (lIsMoving) 
            {
                Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
                mySegmentHandler.AddInstanceSegment(lInstance, new StopRotationSegment(lRotTarget, -Vector3.Up * 0.05f));
            }
        }

        public void StartRotateCCW(string aInstanceName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            StopRotateCCW(aInstanceName);
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
            bool lAdded = Root.Instance.myPlatformHandler.StartRotation(lRotTarget, Vector3.Up * 0.05f, lInstance.myOrientation.Translation, false);
            if (lAdded)
            {
                mySegmentHandler.AddInstanceSegment(lInstance, new StartRotationSegment(lRotTarget, Vector3.Up * 0.05f));
            }
        }

        public void StopRotateCCW(string aInstanceName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            RotTarget lRotTarget = Root.Instance.myRotTargets.GetRotTarget(aInstanceName);
            bool lIsMoving = Root.Instance.myPlatformHandler.StopRotation(lRotTarget);
            if (lIsMoving)
            {
                Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
                mySegmentHandler.AddInstanceSegment(lInstance, new StopRotationSegment(lRotTarget, Vector3.Up * 0.05f));
            }
        }

        /// <summary>
        /// Applies the rotation target's current value as a Y-axis override on one named part and
        /// records it. X and Z are fixed at zero, and aRot only goes into the segment, so the live
        /// part turns about Y alone whatever aRot holds.
        /// </summary>
        public void RotateInstancePart(string aInstanceName, string aPartName, Vector3 aRot, RotTarget aRotTarget, Vector3 aRotDir)
        {
            if (mySegmentHandler.myTimeEditMode)
            { 
                return;
            }

            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceName);
            lInstance.SetOverRide(aPartName, Matrix.CreateRotationX(0) * Matrix.CreateRotationY(aRotTarget.myCurrentValue) * Matrix.CreateRotationZ(0));

            rotateInstanceSegment.Setup(aRot, aPartName, aRotTarget, aRotDir);

            // A fresh scratch segment is created only when the handler reports keeping this one;
            // otherwise the same object is refilled on the next call.
            if (mySegmentHandler.AddRotateInstanceSegment(lInstance, rotateInstanceSegment))
            {
                rotateInstanceSegment = new RotateInstancePartSegment();
            }
        }

        /// <summary>
        /// Drops every recorded segment, reset points included, by replacing the handler; a later
        /// Reset then returns false until AddResetPoint is called again.
        /// </summary>
        public void Clear()
        {
            mySegmentHandler = new SegmentHandler();
        }

        /// <summary>
        /// Used by both passes of Reset; it passes true where Update passes false as
        /// EvaluatePeriod's second argument, and forwards the direction, reset and TF-only flags
        /// unchanged.
        /// </summary>
        public void Evaluate(int aFrame, bool aIsForwardFlag, bool aIsResetFlag, bool aOnlyTFEvalFlag)
        {
            mySegmentHandler.EvaluatePeriod(aFrame, true, aIsForwardFlag, aIsResetFlag, aOnlyTFEvalFlag);
        }

        public void TruncateTriggerAndAnimationStreams(int aFrame)
        {
            mySegmentHandler.TruncateTriggerAndAnimationStreams(aFrame);
        }

        public void ClearTriggerAndAnimationStreams()
        {
            mySegmentHandler.ClearTriggerAndAnimationStreams();
        }

        /// <summary>
        /// Only records a SpawnNewTimelineSegment at the avatar's current position; nothing is
        /// spawned here.
        /// </summary>
        public void SpawnNewAvatar(InGamePlayer aInGamePlayer)
        {
            if (mySegmentHandler.myTimeEditMode)
            { 
                return;
            }
            mySegmentHandler.AddSpawnAvatarSegment(new SpawnNewTimelineSegment(aInGamePlayer, aInGamePlayer.myPlayerAvatar.myPosition));
        }

        /// <summary>
        /// Per-frame evaluation at the current frame, never in reset or TF-only mode.
        /// </summary>
        public void Update(bool aIsForwardFlag)
        {
            mySegmentHandler.EvaluatePeriod(Common.Root.Instance.myCurrentFrame, false, aIsForwardFlag, false, false);
        }

        public void IncreaseTrigger(string aTriggerName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Trigger lTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aTriggerName);
            DataTrigger lDataTrigger = lTrigger as DataTrigger;
            // Only DataTrigger instances are changed; any other trigger kind returns without a
            // segment. The segment is added before the value changes, and DecreaseTrigger follows
            // the same order.
            if (lDataTrigger != null)
            {
                mySegmentHandler.AddTriggerSegment(lDataTrigger, new IncreaseTriggerSegment());
                lDataTrigger.Increase();
            }
        }

        public void DecreaseTrigger(string aTriggerName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Trigger lTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aTriggerName);
            DataTrigger lDataTrigger = lTrigger as DataTrigger;
            if (lDataTrigger != null)
            {
                mySegmentHandler.AddTriggerSegment(lDataTrigger, new DecreaseTriggerSegment());
                lDataTrigger.Decrease();
            }
        }

        public void ResetTrigger(string aTriggerName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Trigger lTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aTriggerName);
            TimeTrigger lTimeTrigger = lTrigger as TimeTrigger;
            // Time and area triggers are handled in separate checks, each recording its own
            // ResetTriggerSegment; a trigger of neither kind is left unchanged and nothing is
            // recorded.
            if (lTimeTrigger != null)
            {
                mySegmentHandler.AddTriggerSegment(lTimeTrigger, new ResetTriggerSegment());
                lTimeTrigger.Reset();
            }
            AreaTrigger lAreaTrigger = lTrigger as AreaTrigger;
            if (lAreaTrigger != null) 
            {
                mySegmentHandler.AddTriggerSegment(lAreaTrigger, new ResetTriggerSegment());
                lAreaTrigger.Reset();
            }
        }

        public void EnableTrigger(string aTriggerName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Trigger lTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aTriggerName);
            AreaTrigger lAreaTrigger = lTrigger as AreaTrigger;
            TimeTrigger lTimeTrigger = lTrigger as TimeTrigger;

            // Area and time triggers flagged myWorksInTimeScale are enabled without a segment;
            // every other trigger gets an EnableTriggerSegment. Enable is applied in both cases.
            bool lAddSegment = true;

            if (lAreaTrigger != null && lAreaTrigger.myWorksInTimeScale)
            {
                lAddSegment = false;
            }
            if (lTimeTrigger != null && lTimeTrigger.myWorksInTimeScale)
            {
                lAddSegment = false;
            }

            if (lAddSegment)
            {
                mySegmentHandler.AddTriggerSegment(lTrigger, new EnableTriggerSegment());
            }
            lTrigger.Enable();
        }

        public void DisableTrigger(string aTriggerName)
        {
            // Uses the same rule as EnableTrigger for which triggers get a segment, but has no
            // myTimeEditMode check, so it disables and may record even while Reset has recording
            // blocked.
            Trigger lTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aTriggerName);
            AreaTrigger lAreaTrigger = lTrigger as AreaTrigger;
            TimeTrigger lTimeTrigger = lTrigger as TimeTrigger;

            bool lAddSegment = true;

            if (lAreaTrigger != null && lAreaTrigger.myWorksInTimeScale)
            {
                lAddSegment = false;
            }
            if (lTimeTrigger != null && lTimeTrigger.myWorksInTimeScale)
            {
                lAddSegment = false;
            }

            if (lAddSegment)
            {
                mySegmentHandler.AddTriggerSegment(lTrigger, new DisableTriggerSegment());
            }
            lTrigger.Disable();
        }

        public void PlayAnimation(string aEntityName)
        {
            if (mySegmentHandler.myTimeEditMode)
            { 
                return;
            }
            GameObject_Entity lEntityObject = Root.Instance.myEntities.GetEntity(aEntityName);
            // The segment is stored before the animation starts; its boolean is false here and
            // true in ReverseAnimation, which is the only difference between the two.
            mySegmentHandler.AddEntityAnimationSegment(lEntityObject, new PlayAnimationSegment(lEntityObject, false));
            lEntityObject.PlayAnimation();
        }

        public void ReverseAnimation(string aEntityName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            GameObject_Entity lEntityObject = Root.Instance.myEntities.GetEntity(aEntityName);
            mySegmentHandler.AddEntityAnimationSegment(lEntityObject, new PlayAnimationSegment(lEntityObject, true));
            lEntityObject.ReverseAnimation();
        }

        public void SpawnTimedForceEffect(Controller aController, Vector3 aForce, float aTime, bool aHasfalloffFlag)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }

            // Records the spawn and starts a TimedForceEffect whose start frame is the current
            // frame.
            mySegmentHandler.AddSpawnedForceSegment(aController, new SpawnTimedForceSegment(aController, aForce, aTime, aHasfalloffFlag));            
            Root.Instance.myTimedGameEffects.Add(new TimedForceEffect(aController, aForce, aTime, aHasfalloffFlag, Common.Root.Instance.myCurrentFrame));
        }

        public void DisableJournal(string aJournalName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }

            // Both journal commands record through AddDisableJournal; the boolean in
            // UpdateJournalSegment tells disable (false) from enable (true), matching the value
            // given to UpdateJournal.
            mySegmentHandler.AddDisableJournal(new UpdateJournalSegment(aJournalName, false));
            Root.Instance.myJournalManager.UpdateJournal(aJournalName, false);
        }

        public void EnableJournal(string aJournalName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }

            mySegmentHandler.AddDisableJournal(new UpdateJournalSegment(aJournalName, true));
            Root.Instance.myJournalManager.UpdateJournal(aJournalName, true);
        }

        public void StopTimedForceEffect(Controller aController, Vector3 aForce, float aTime, bool aHasfalloffFlag, int aStartFrame)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }

            // Only records the stop; no running effect is touched here.
            mySegmentHandler.AddStopForceSegment(aController, new StopTimeForceSegment(aController, aForce, aTime, aHasfalloffFlag, aStartFrame));
        }
        public void MoveGameObject(string aEntityName, Vector3 aDirection, bool asIsInAirFlag, float aElapsedTime)
        {
            GameObject_Entity lEntity = Root.Instance.myEntities.GetEntity(aEntityName);
            Vector3 lStartPosition = lEntity.myPosition;
            // The entity moves before the myTimeEditMode check, so it also moves while recording
            // is blocked; only the segment is skipped. Move takes the direction by ref, so the
            // segment stores the direction as Move left it, with the start and end positions.
            lEntity.Move(ref aDirection, Vector3.Zero, asIsInAirFlag, aElapsedTime);
            Vector3 lEndPosition = lEntity.myPosition;
            
            
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }

            movementSegment.Setup(aDirection, asIsInAirFlag, lStartPosition, lEndPosition);

            if (mySegmentHandler.AddEntityMovementSegment(lEntity, movementSegment))
            {
                movementSegment = new MovementSegment();
            }
        }

        public void MoveController(string aControllerName, string aEntityName, Vector3 aDirection, Vector3 aInputDirection, bool asIsInAirFlag, float aElapsedTime)
        {
            Controller lController = Root.Instance.myEntities.GetController(aControllerName, null);
            GameObject_Entity lEntity = Root.Instance.myEntities.GetEntity(aEntityName);
            Vector3 lStartPosition = lEntity.myPosition;

            // A zero direction skips the move and the angle update but still records a segment
            // unless recording is blocked.
            if (aDirection.LengthSquared() != 0)
            {
                lEntity.Move(ref aDirection, aInputDirection, asIsInAirFlag, aElapsedTime);
                lEntity.UpdateAngle(aInputDirection, aElapsedTime);
            }

            Vector3 lEndPosition = lEntity.myPosition;

            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }

            movementSegment.Setup(aDirection, asIsInAirFlag, lEndPosition, lEndPosition);

            // The segment is filed under the controller, not the entity, with the same scratch
            // reuse rule as MoveGameObject.
            if (mySegmentHandler.AddControllerMovementSegment(lController, movementSegment))
            {
                movementSegment = new MovementSegment();
            }
        }

        public void UpdateController(string aControllerName, Vector3 aVelocity, bool asIsInAirFlag, float aElapsedTime)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            controllerSegment.Setup(aVelocity, asIsInAirFlag);

            // The controller is looked up by name with a null second argument, as in
            // MoveController and ControllerActionUpdate.
            if (mySegmentHandler.AddControllerSegment(Root.Instance.myEntities.GetController(aControllerName, null), controllerSegment))
            {
                controllerSegment = new ControllerSegment();
            }
        }

        public void ControllerActionUpdate(string aControllerName)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            // A new segment each call, so the handler's return value is not needed to decide on
            // reuse.
            mySegmentHandler.AddControllerSegment(Root.Instance.myEntities.GetController(aControllerName, null), new ControllerActionSegment());
        }

        public void StartPlatformMovement(string aPlatforim)
        {
            PlatformInstance lPlatformInstance = Root.Instance.myPlatformHandler.GetPlatform(aPlatforim);
            // Platforms whose game object is locked in time pass this guard even while recording
            // is blocked; all others return as the other guarded commands do.
            if (!lPlatformInstance.myGameObject.myLockedInTime && mySegmentHandler.myTimeEditMode)
            {
                return;
            }

            // An already moving platform is left alone, so a second start is never recorded for
            // it.
            if (lPlatformInstance.IsMoving())
            {
                return;
            }

            mySegmentHandler.AddPlatformSegment(lPlatformInstance, new StartPlatformSegment());
            lPlatformInstance.Start();
        }

        public void UpdateTimePoints(Controller aController, float aNewDelta)
        {
            if (mySegmentHandler.myTimeEditMode)
            { 
                return;
            }
            mySegmentHandler.AddTimePointSegment(aController, new TimePointSegment(aNewDelta));
        }

        /// <summary>
        /// Not gated by myTimeEditMode, so it cuts the controller's time points even while
        /// recording is blocked.
        /// </summary>
        public void TruncateTimePoints(Controller aController, int aFrame)
        {
            mySegmentHandler.TruncateTimePoints(aController, aFrame);
        }

        public void StopPlatformMovement(string aPlatforim)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            PlatformInstance lPlatformInstance = Root.Instance.myPlatformHandler.GetPlatform(aPlatforim);
            // Records and stops even when the platform is not moving; StopPlatformIfMoving adds
            // that check.
            mySegmentHandler.AddPlatformSegment(lPlatformInstance, new StopPlatformSegment());
            lPlatformInstance.Stop();
        }

        public void StopPlatformIfMoving(string aPlatforim)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            PlatformInstance lPlatformInstance = Root.Instance.myPlatformHandler.GetPlatform(aPlatforim);
            if (lPlatformInstance.IsMoving())
            {
                mySegmentHandler.AddPlatformSegment(lPlatformInstance, new StopPlatformSegment());
                lPlatformInstance.Stop();
            }
        }

        public void AddImage(string aImageName)
        {
            float lOrientation = 0.0f;
            // A trailing direction word, matched without regard to case, sets the orientation and
            // is cut off the name: up 270, down 90, right 0, left 180 degrees. The checks are not
            // exclusive, so each sees the already trimmed name: ArrowLeftUp loses Up (270), then
            // Left, ending as Arrow at 180.
            if (aImageName.ToLower().EndsWith("up", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(270f);
                aImageName = aImageName.Substring(0, aImageName.Length - 2);
            }
            if (aImageName.ToLower().EndsWith("down", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(90f);
                aImageName = aImageName.Substring(0, aImageName.Length - 4);
            }
            if (aImageName.ToLower().EndsWith("right", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(0f);
                aImageName = aImageName.Substring(0, aImageName.Length - 5);
            }
            if (aImageName.ToLower().EndsWith("left", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(180f);
                aImageName = aImageName.Substring(0, aImageName.Length - 4);
            }


            // The first use of a trimmed name loads the texture and registers it with the GUI;
            // later uses take the cached one.
            if (!myImageTextures.ContainsKey(aImageName))
            {
                myImageTextures[aImageName] = Root.Instance.myContentManager.Load<Texture2D>(aImageName);
                Common.Root.Instance.AddGuiTexture(myImageTextures[aImageName]);
            }
            // Not gated by myTimeEditMode; the true flag marks an added image, while RemoveImage
            // sends the same segment type with false.
            mySegmentHandler.AddImageSegment(new ImageSegment(myImageTextures[aImageName], lOrientation, true));
        }

        public void RemoveImage(string aImageName)
        {
            // Parses the name exactly as AddImage does, and still loads and caches the texture
            // when the image was never added.
            float lOrientation = 0.0f;
            if (aImageName.ToLower().EndsWith("up", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(270f);
                aImageName = aImageName.Substring(0, aImageName.Length - 2);
            }
            if (aImageName.ToLower().EndsWith("down", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(90f);
                aImageName = aImageName.Substring(0, aImageName.Length - 4);
            }
            if (aImageName.ToLower().EndsWith("right", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(0f);
                aImageName = aImageName.Substring(0, aImageName.Length - 5);
            }
            if (aImageName.ToLower().EndsWith("left", StringComparison.Ordinal))
            {
                lOrientation = MathHelper.ToRadians(180f);
                aImageName = aImageName.Substring(0, aImageName.Length - 4);
            }


            if (!myImageTextures.ContainsKey(aImageName))
            {
                myImageTextures[aImageName] = Root.Instance.myContentManager.Load<Texture2D>(aImageName);
                Common.Root.Instance.AddGuiTexture(myImageTextures[aImageName]);
            }
            mySegmentHandler.AddImageSegment(new ImageSegment(myImageTextures[aImageName], lOrientation, false));
        }

        public void DisableInstance(string aInstanceID)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceID);
            mySegmentHandler.AddInstanceSegment(lInstance, new DisableInstanceSegment());
            lInstance.Disable();
        }

        public void DisableInstanceTF(string aInstanceID)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceID);
            // The same change as DisableInstance, recorded through AddInstanceSegmentTF instead of
            // AddInstanceSegment.
            mySegmentHandler.AddInstanceSegmentTF(lInstance, new DisableInstanceSegment());
            lInstance.Disable();
        }

        public void EnableInstance(string aInstanceID)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceID);
            // The segment is recorded before the instance is enabled, the same order as
            // DisableInstance.
            mySegmentHandler.AddInstanceSegment(lInstance, new EnableInstanceSegment());
            lInstance.Enable();
        }

        public void PickUpInstance(string aInstanceID)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceID);

            // Records the attach on the player's avatar before attaching the instance;
            // PickUpInstanceTF differs only in recording through AddAttachSegmentTF.
            mySegmentHandler.AddAttachSegment(myIngamePlayer.myPlayerAvatar, new AttachInstanceSegment(lInstance));
            myIngamePlayer.myPlayerAvatar.AttachInstance(49, lInstance);
        }

        public void PickUpInstanceTF(string aInstanceID)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            Instance lInstance = Core.Instance.myLogicRenderer.myScene.GetInstance(aInstanceID);

            mySegmentHandler.AddAttachSegmentTF(myIngamePlayer.myPlayerAvatar, new AttachInstanceSegment(lInstance));
            myIngamePlayer.myPlayerAvatar.AttachInstance(49, lInstance);
        }

        public void PickUpKey(string aKey)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            // The key is recorded before it is added to the avatar; PickUpKeyTF differs only in
            // recording through AddPickUpKeySegmentTF.
            mySegmentHandler.AddPickUpKeySegment(myIngamePlayer.myPlayerAvatar, new PickupKeySegment(aKey));
            myIngamePlayer.myPlayerAvatar.AddKey(aKey);
        }

        public void PickUpKeyTF(string aKey)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            mySegmentHandler.AddPickUpKeySegmentTF(myIngamePlayer.myPlayerAvatar, new PickupKeySegment(aKey));
            myIngamePlayer.myPlayerAvatar.AddKey(aKey);
        }


        public void SpawnBullet(Vector3 aPosition, Vector3 aDirection, int aBulletType, int aSpawnFrame, int someFramesToLive )
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            // The bullet is spawned before the segment is recorded, the reverse of DestroyBullet's
            // order, which records first.
            Root.Instance.myBulletManager.SpawnBullet(aPosition, aDirection, aBulletType, aSpawnFrame, someFramesToLive);

            mySegmentHandler.AddSpawnBullet(aPosition, aDirection, aBulletType, aSpawnFrame, someFramesToLive);
        }

        public void DestroyBullet(Vector3 aPosition, Vector3 aDirection, int aBulletType, int aSpawnFrame, int someFramesToLive)
        {
            if (mySegmentHandler.myTimeEditMode)
            {
                return;
            }
            
            // Records the destruction with the bullet's spawn parameters; a hit particle effect is
            // placed only when the bullet type has hit effect data.
            mySegmentHandler.AddDestroyBullet(aPosition, aDirection, aBulletType, aSpawnFrame, someFramesToLive);
            ParticleSystemInstance lParticleSystemInstance = null;
            if (Root.Instance.myBulletManager.myBulletTypes[aBulletType].myParticleHitEffectData != null)
            {
                // Hit point: the spawn position moved along the direction by the distance flown
                // since the spawn frame, less 0.4. With speed 10, 30 frames elapsed and a frame
                // time of 0.02, that is 10 × 30 × 0.02 − 0.4 = 5.6 units from the spawn position.
                Vector3 lPosition = aPosition + (aDirection * (Root.Instance.myBulletManager.myBulletTypes[aBulletType].myBulletTypeData.mySpeed  * (Common.Root.Instance.myCurrentFrame - aSpawnFrame)*Common.Root.Instance.myFrameTime - 0.4f));
                // Inverting the look-at view matrix gives a world transform at the hit point
                // facing along the bullet direction, used to orient the effect.
                lParticleSystemInstance = new ParticleSystemInstance(Root.Instance.myBulletManager.myBulletTypes[aBulletType].myParticleHitEffectData
                    , Core.Instance.myLogicRenderer.myScene.GetCameraInstance().myCamera.myZFar,
                    Core.Instance.myRenderer.myPostProcess.myFullScreenHelper.halfPixel, Matrix.Invert(Matrix.CreateLookAt(lPosition, lPosition+ aDirection, Vector3.Up)), false);
                Core.Instance.myLogicRenderer.myScene.myParticles.Add(lParticleSystemInstance);
            }
        }
    }
}
