/*
 * Records gameplay events as frame-stamped segments in per-object streams and replays or reverses
 * them as game time moves forward or backward. Recording goes through the Add methods, which
 * create a stream for an entity, controller, trigger, platform or scene instance the first time it
 * is used. EvaluatePeriod asks each stream which segments cover a frame through Contained. It
 * hands each of those segments to a private Evaluate method that applies it going forward or
 * undoes it going backward. Objects flagged myLockedInTime are split off: normal evaluation skips
 * them, and the TF-only pass, reset passes, TruncateTFStreams and FlipPlatforms handle them, while
 * TruncateTriggerAndAnimationStreams cuts the rest. Two constructors rebuild the streams from
 * recording data or serialization info by looking up live world objects from stored keys, so the
 * world must already contain those objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using EuphoriaGame.GameObjects;
using EuphoriaGame.Player;
using static EuphoriaGame.Player.PlayerAvatar;
using EuphoriaGame.TimedGameEffects;
using Microsoft.Xna.Framework;
using Common;
using Nemesis3D;
using Common.Triggers;


namespace EuphoriaGame.Segments
{
    /// <summary>
    /// Every world object is reached through the Root.Instance and Core.Instance singletons. Frames
    /// are turned into seconds by multiplying by Root.Instance.myFrameTime, both in the time
    /// getters and in the movement and animation evaluation.
    /// </summary>
    public class SegmentHandler
    {
        /// <summary>
        /// Passed as the last argument to StartRotation when a StartRotationSegment plays forward.
        /// When a StopRotationSegment is undone backward, the rotation restarts with false instead
        /// of this value.
        /// </summary>
        public bool myTimeEditMode = false;
        /// <summary>
        /// A full EvaluatePeriod pass sets this to false, then sets it to true only when evaluating
        /// backward over a frame covered by myResetPointSegments. Read it right after that call. A
        /// TF-only pass returns before reaching this step, so the previous value stays.
        /// </summary>
        public bool ExecuteReset = false;

        /// <summary>
        /// Converts the first frame of the controller's stream to seconds, capped at the current
        /// frame. Example: first segment starts at frame 120, current frame is 90, frame time is
        /// 1/60, so Min gives 90 and the result is 1.5 seconds. Returns 0 when the controller has
        /// no stream.
        /// </summary>
        public float GetStartTimeForAvatar(Controller aAvatar)
        {
            float playertime = 0;
            SegmentStream segStream;
            if (myControllerSegmentStreams.TryGetValue(aAvatar, out segStream))
            {
                // Index 0 is read directly, so a stream that exists must hold at least one
                // segment. Math.Min works on the two integer frames before the float multiply.
                playertime = Math.Min(segStream.mySegments[0].myStartFrame, Common.Root.Instance.myCurrentFrame) * Common.Root.Instance.myFrameTime;
            }
            return playertime;
        }

        /// <summary>
        /// Same conversion as GetStartTimeForAvatar, but uses the myEndFrame of the stream's last
        /// segment. Example: last segment ends at frame 300, current frame is 240, frame time is
        /// 1/60, so the result is 4 seconds. A stream that exists must not be empty, because Count
        /// - 1 is indexed.
        /// </summary>
        public float GetEndTimeForAvatar(Controller aAvatar)
        {
            float playertime = 0;
            SegmentStream segStream;
            if (myControllerSegmentStreams.TryGetValue(aAvatar, out segStream))
            {
                playertime = Math.Min(segStream.mySegments[segStream.mySegments.Count - 1].myEndFrame, Common.Root.Instance.myCurrentFrame)
                             * Common.Root.Instance.myFrameTime;
            }
            return playertime;
        }

        /// <summary>
        /// Returns the start frame of each spawn segment in stream order, or an empty list when
        /// none was recorded. Unlike the two time getters above, these values are raw frames and
        /// are not converted to seconds.
        /// </summary>
        public List<int> GetAvatarSpawnTimes()
        {
            List<int> retList = new List<int>();
            for (int i = 0; i < mySpawnSegments.mySegments.Count; i++)
            {
                retList.Add(mySpawnSegments.mySegments[i].myStartFrame);
            }
            return retList;
        }

        /// <summary>
        /// The field initializers still create every stream and dictionary empty, so a handler
        /// built this way is ready for the Add methods.
        /// </summary>
        public SegmentHandler()
        {
        }

        /// <summary>
        /// Rebuilds the handler from in-memory recording data. The seven unkeyed streams are
        /// assigned straight from someData. Each keyed collection is rebuilt by turning its stored
        /// key into the live world object: an entity by name, a controller by name plus its
        /// SerializablePlayerAvatar, a trigger through the trigger dictionary, and a platform or
        /// scene instance by key. myResetPointSegments and both TF dictionaries are not taken from
        /// someData and stay empty.
        /// </summary>
        public SegmentHandler(RecordingManager.RecordingData someData)
        {
            mySpawnSegments = someData.mySpawnSegments;
            myImageSegments = someData.myImageSegments;
            mySpawnedBulletSegments = someData.mySpawnedBulletSegments;
            myDestroyedBulletSegments = someData.myDestroyedBulletSegments;
            mySpawnedForceSegmentStreams = someData.mySpawnedForceSegmentStreams;
            myStopedForceSegmentStreams = someData.myStopedForceSegmentStreams;
            myHealthChangeSegments = someData.myHealthChangeSegments;

            foreach (var pair in someData.myEntityAnimationSegmentStreams)
            {
                // Dictionary.Add throws when two stored keys resolve to the same live entity. The
                // resolved object, not the stored name, becomes the dictionary key.
                myEntityAnimationSegmentStreams.Add(Root.Instance.myEntities.GetEntity(pair.Key), pair.Value);
            }

            foreach (var pair in someData.myEntityMovementSegmentStreams)
            {
                myEntityMovementSegmentStreams.Add(Root.Instance.myEntities.GetEntity(pair.Key), pair.Value);
            }

            foreach (var pair in someData.myControllerSegmentStreams)
            {
                // Controllers are looked up by the avatar's myName, with the whole serialized
                // avatar also passed to GetController.
                myControllerSegmentStreams.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }

            foreach (var pair in someData.myControllerMovementSegmentStreams)
            {
                myControllerMovementSegmentStreams.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }

            foreach (var pair in someData.myControllerDataSegmentStreams)
            {
                myControllerDataSegmentStreams.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }
            foreach (var pair in someData.myTimePointSegments)
            {
                myTimePointSegments.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }
            foreach (var pair in someData.myTriggerSegmentStreams)
            {
                // The myTriggers indexer throws KeyNotFoundException when a stored trigger key is
                // not in the live trigger dictionary, so every recorded trigger must exist in the
                // loaded level.
                myTriggerSegmentStreams.Add(Common.Root.Instance.myTriggerDictionary.myTriggers[pair.Key], pair.Value);
            }
            foreach (var pair in someData.myPlatformSegmentStreams)
            {
                myPlatformSegmentStreams.Add(Root.Instance.myPlatformHandler.GetPlatform(pair.Key), pair.Value);
            }
            foreach (var pair in someData.myInstanceSegmentStreams)
            {
                // Instance streams resolve their keys against the logic renderer's scene, so the
                // scene must already be loaded before this constructor runs.
                myInstanceSegmentStreams.Add(Core.Instance.myLogicRenderer.myScene.GetInstance(pair.Key), pair.Value);
            }
            foreach (var pair in someData.myRotateInstanceSegmentStreams)
            {
                myRotateInstanceSegmentStreams.Add(Core.Instance.myLogicRenderer.myScene.GetInstance(pair.Key), pair.Value);
            }
        }

        /// <summary>
        /// Deserializing constructor. Each value is read from SerializationInfo under a fixed name,
        /// so the names must match the ones used when the data was stored, and a missing name makes
        /// GetValue throw. As in the recording-data constructor, string or avatar keys are resolved
        /// to live objects. The reset-point stream and the TF dictionaries are not read and stay
        /// empty.
        /// </summary>
        public SegmentHandler(SerializationInfo someInfo, StreamingContext someContext)
        {
            // The seven unkeyed streams need no key resolution and are cast straight from the
            // stored values.
            mySpawnSegments = (SegmentStream) someInfo.GetValue("SpawnSegments", typeof (SegmentStream));
            myImageSegments = (SegmentStream) someInfo.GetValue("ImageSegments", typeof (SegmentStream));
            mySpawnedBulletSegments = (SegmentStream) someInfo.GetValue("SpawnedBulletSegments", typeof (SegmentStream));
            myDestroyedBulletSegments = (SegmentStream) someInfo.GetValue("DestroyedBulletSegments",
                                                                          typeof (SegmentStream));
            mySpawnedForceSegmentStreams = (SegmentStream) someInfo.GetValue("SpawnedForceSegmentStreams",
                                                                             typeof (SegmentStream));
            myStopedForceSegmentStreams = (SegmentStream) someInfo.GetValue("StopedForceSegmentStreams",
                                                                            typeof (SegmentStream));
            myHealthChangeSegments = (SegmentStream) someInfo.GetValue("HealthChangeSegments", typeof (SegmentStream));

            Dictionary<string, SegmentStream> temp_dict =
                (Dictionary<string, SegmentStream>) someInfo.GetValue("EntityAnimationSegmentStreams", typeof (Dictionary<string, SegmentStream>));
            // Field initializers run before the constructor body, so this dictionary is already
            // empty here. Clearing it first means each Add below starts from a known state.
            myEntityAnimationSegmentStreams.Clear();
            foreach (KeyValuePair<string, SegmentStream> pair in temp_dict)
            {
                myEntityAnimationSegmentStreams.Add(Root.Instance.myEntities.GetEntity(pair.Key), pair.Value);
            }

            temp_dict =
                (Dictionary<string, SegmentStream>)
                someInfo.GetValue("EntityMovementSegmentStreams", typeof (Dictionary<string, SegmentStream>));
            myEntityMovementSegmentStreams.Clear();
            foreach (KeyValuePair<string, SegmentStream> pair in temp_dict)
            {
                myEntityMovementSegmentStreams.Add(Root.Instance.myEntities.GetEntity(pair.Key), pair.Value);
            }

            // Controller-keyed groups are stored with SerializablePlayerAvatar keys, which carry
            // the myName used for the controller lookup.
            Dictionary<SerializablePlayerAvatar, SegmentStream> temp_dict2 =
                (Dictionary<SerializablePlayerAvatar, SegmentStream>)
                someInfo.GetValue("ControllerSegmentStreams",
                                  typeof (Dictionary<SerializablePlayerAvatar, SegmentStream>));
            myControllerSegmentStreams.Clear();
            foreach (KeyValuePair<SerializablePlayerAvatar, SegmentStream> pair in temp_dict2)
            {
                myControllerSegmentStreams.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }

            temp_dict2 =
                (Dictionary<SerializablePlayerAvatar, SegmentStream>)
                someInfo.GetValue("ControllerMovementSegmentStreams",
                                  typeof (Dictionary<SerializablePlayerAvatar, SegmentStream>));
            myControllerMovementSegmentStreams.Clear();
            foreach (KeyValuePair<SerializablePlayerAvatar, SegmentStream> pair in temp_dict2)
            {
                myControllerMovementSegmentStreams.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }

            temp_dict2 =
                (Dictionary<SerializablePlayerAvatar, SegmentStream>)
                someInfo.GetValue("ControllerDataSegmentStreams",
                                  typeof (Dictionary<SerializablePlayerAvatar, SegmentStream>));
            myControllerDataSegmentStreams.Clear();
            foreach (KeyValuePair<SerializablePlayerAvatar, SegmentStream> pair in temp_dict2)
            {
                myControllerDataSegmentStreams.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }

            // Time-point streams follow the same avatar-keyed pattern, so CalclateTimeScoreDelta
            // works on a restored handler.
            temp_dict2 =
                            (Dictionary<SerializablePlayerAvatar, SegmentStream>)
                            someInfo.GetValue("TimePointSegments",
                                              typeof(Dictionary<SerializablePlayerAvatar, SegmentStream>));
            myTimePointSegments.Clear();
            foreach (KeyValuePair<SerializablePlayerAvatar, SegmentStream> pair in temp_dict2)
            {
                myTimePointSegments.Add(Root.Instance.myEntities.GetController(pair.Key.myName, pair.Key), pair.Value);
            }

            
            // The remaining groups (triggers, platforms, scene instances and rotating instances)
            // are stored with string keys and resolved the same way as in the recording-data
            // constructor.
            temp_dict = (Dictionary<string, SegmentStream>)someInfo.GetValue("TriggerSegmentStreams", typeof(Dictionary<string, SegmentStream>));
            myTriggerSegmentStreams.Clear();
            foreach (KeyValuePair<string, SegmentStream> pair in temp_dict)
            {
                myTriggerSegmentStreams.Add(Common.Root.Instance.myTriggerDictionary.myTriggers[pair.Key], pair.Value);
            }

            temp_dict = (Dictionary<string, SegmentStream>)someInfo.GetValue("PlatformSegmentStreams", typeof(Dictionary<string, SegmentStream>));
            myPlatformSegmentStreams.Clear();
            foreach (KeyValuePair<string, SegmentStream> pair in temp_dict)
            {
                myPlatformSegmentStreams.Add(Root.Instance.myPlatformHandler.GetPlatform(pair.Key), pair.Value);
            }

            temp_dict = (Dictionary<string, SegmentStream>)someInfo.GetValue("InstanceSegmentStreams", typeof(Dictionary<string, SegmentStream>));
            myInstanceSegmentStreams.Clear();
            foreach (KeyValuePair<string, SegmentStream> pair in temp_dict)
            {
                myInstanceSegmentStreams.Add(Core.Instance.myLogicRenderer.myScene.GetInstance(pair.Key), pair.Value);
            }

            temp_dict = (Dictionary<string, SegmentStream>)someInfo.GetValue("RotateInstanceSegmentStreams", typeof(Dictionary<string, SegmentStream>));
            myRotateInstanceSegmentStreams.Clear();
            foreach (KeyValuePair<string, SegmentStream> pair in temp_dict)
            {
                myRotateInstanceSegmentStreams.Add(Core.Instance.myLogicRenderer.myScene.GetInstance(pair.Key), pair.Value);
            }
        }

        /// <summary>
        /// Empties only the trigger and entity animation dictionaries. Movement, controller,
        /// platform, instance and unkeyed streams keep their segments, and the emptied dictionaries
        /// are refilled on demand by AddTriggerSegment and AddEntityAnimationSegment.
        /// </summary>
        public void ClearTriggerAndAnimationStreams()
        {
            myTriggerSegmentStreams.Clear();
            myEntityAnimationSegmentStreams.Clear();
        }

        /// <summary>
        /// Cuts one controller's time-point stream at aFrame, which changes what
        /// CalclateTimeScoreDelta later sums. Controllers without such a stream are skipped. Which
        /// segments Truncate keeps at the boundary is decided inside SegmentStream.
        /// </summary>
        public void TruncateTimePoints(Controller aController, int aFrame)
        {
            SegmentStream stream;
            if (myTimePointSegments.TryGetValue(aController, out stream))
            {
                stream.Truncate(aFrame);
            }
        }

        /// <summary>
        /// Cuts the streams that belong to objects locked in time. Both TF dictionaries are cut for
        /// every key. Entity animation and platform streams are cut only when the object is locked,
        /// and entity movement only when the entity is locked and not controlled.
        /// TruncateTriggerAndAnimationStreams handles the unlocked side of the same filters.
        /// Neither method touches controlled entities' movement, myControllerSegmentStreams or
        /// myTimePointSegments; TruncateAvatar and TruncateTimePoints cut those per avatar.
        /// </summary>
        public void TruncateTFStreams(int aFrame)
        {
            foreach (KeyValuePair<Instance, SegmentStream> pair in myInstanceSegmentStreamsTF)
            {
                pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<Controller, SegmentStream> pair in myControllerDataSegmentStreamsTF)
            {
                pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<GameObject_Entity, SegmentStream> pair in myEntityAnimationSegmentStreams)
            {
                // The lock test reads the key entity's flag at truncation time, so toggling
                // myLockedInTime moves a stream from one truncation method to the other.
                if (pair.Key.myLockedInTime)
                    pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<GameObject_Entity, SegmentStream> pair in myEntityMovementSegmentStreams)
            {
                // Controlled entities are left out here; their movement is cut per avatar by
                // TruncateAvatar.
                if (pair.Key.myLockedInTime && !pair.Key.myIsControlled)
                    pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<PlatformInstance, SegmentStream> pair in myPlatformSegmentStreams)
            {
                if (pair.Key.myGameObject.myLockedInTime)
                    pair.Value.Truncate(aFrame);
            }
        }

        /// <summary>
        /// Cuts every stream whose object is not locked in time, plus all trigger, controller data,
        /// controller movement, instance and rotating-instance streams and six of the unkeyed
        /// streams. mySpawnSegments and myResetPointSegments are not cut here; ClearFutureAvatars
        /// truncates the spawn stream.
        /// </summary>
        public void TruncateTriggerAndAnimationStreams(int aFrame)
        {
            foreach (KeyValuePair<Trigger, SegmentStream> pair in myTriggerSegmentStreams)
            {
                pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<GameObject_Entity, SegmentStream> pair in myEntityAnimationSegmentStreams)
            {
                if (!pair.Key.myLockedInTime)
                    pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<GameObject_Entity, SegmentStream> pair in myEntityMovementSegmentStreams)
            {
                if (!pair.Key.myLockedInTime && !pair.Key.myIsControlled)
                    pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<Controller, SegmentStream> pair in myControllerDataSegmentStreams)
            {
                pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<Controller, SegmentStream> pair in myControllerMovementSegmentStreams)
            {
                // Controller movement streams use TruncateMovement rather than Truncate. How its
                // cut differs is defined in SegmentStream, and TruncateAvatar applies plain
                // Truncate to the same streams.
                pair.Value.TruncateMovement(aFrame);
            }

            foreach (KeyValuePair<PlatformInstance, SegmentStream> pair in myPlatformSegmentStreams)
            {
                if (!pair.Key.myGameObject.myLockedInTime)
                    pair.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<Instance, SegmentStream> stream in myInstanceSegmentStreams)
            {
                stream.Value.Truncate(aFrame);
            }

            foreach (KeyValuePair<Instance, SegmentStream> stream in myRotateInstanceSegmentStreams)
            {
                stream.Value.Truncate(aFrame);
            }

            // The unkeyed global streams are cut together with the keyed ones, so bullets, forces
            // and health changes recorded after aFrame are dropped along with everything else.
            myImageSegments.Truncate(aFrame);
            myDestroyedBulletSegments.Truncate(aFrame);
            mySpawnedBulletSegments.Truncate(aFrame);
            myStopedForceSegmentStreams.Truncate(aFrame);
            mySpawnedForceSegmentStreams.Truncate(aFrame);
            myHealthChangeSegments.Truncate(aFrame);
        }

        /// <summary>
        /// Wipes every avatar numbered after aCount and trims the spawn stream at aFrame. Entities
        /// and controllers are found by appending increasing numbers to aName until a lookup fails.
        /// Their animation, movement, controller, data, movement-controller and time-point streams
        /// are emptied entirely, not truncated. The two loops run separately, so an entity series
        /// and a controller series can stop at different numbers.
        /// </summary>
        public void ClearFutureAvatars(string aName, int aCount, int aFrame)
        {
            // The numeric addition is in parentheses, so it happens before string concatenation.
            // Example: aName "Hero" and aCount 2 give "Hero3"; without the parentheses the name
            // would be "Hero21".
            GameObject_Entity entity = Root.Instance.myEntities.GetEntity(aName + (aCount + 1));
            int avatarCount = aCount;
            SegmentStream stream;
            // The walk stops at the first missing number. If "Hero3" does not exist, "Hero4" is
            // never visited even if it does exist.
            while (entity != null)
            { // clear all movement and animation data after tag
                if (myEntityAnimationSegmentStreams.TryGetValue(entity, out stream))
                {
                    stream.Clear();
                }
                if (myEntityMovementSegmentStreams.TryGetValue(entity, out stream))
                {
                    stream.Clear();
                }
                avatarCount++;
                entity = Root.Instance.myEntities.GetEntity(aName + (avatarCount + 1));
            }

            // The segment count before and after truncation shows whether this rewind removed
            // spawn points, and the command handler records that in lastRewindCutTimeLines.
            int spawns = mySpawnSegments.mySegments.Count;
            mySpawnSegments.Truncate(aFrame); 
            if (mySpawnSegments.mySegments.Count != spawns)
            {
                Root.Instance.myCommandHandler.lastRewindCutTimeLines = true;
            }
            else
            {
                Root.Instance.myCommandHandler.lastRewindCutTimeLines = false;
            }

            // The counter is reset so that the controller walk starts again at aCount + 1, this
            // time using the single-argument GetController overload.
            avatarCount = aCount;
            Controller controller = Root.Instance.myEntities.GetController(aName + (aCount + 1));
            while (controller != null)
            {
                if (myControllerSegmentStreams.TryGetValue(controller, out stream))
                {
                    stream.Clear();
                }
                if (myControllerDataSegmentStreams.TryGetValue(controller, out stream))
                {
                    stream.Clear();
                }
                if (myControllerMovementSegmentStreams.TryGetValue(controller, out stream))
                {
                    stream.Clear();
                }
                if (myTimePointSegments.TryGetValue(controller, out stream))
                {
                    stream.Clear();
                }
                avatarCount++;
                controller = Root.Instance.myEntities.GetController(aName + (avatarCount + 1));
            }
        }

        /// <summary>
        /// Truncates, at aFrame, all six per-avatar streams for the entity and controller named
        /// aName. Streams that do not exist are skipped. Dictionary.TryGetValue throws
        /// ArgumentNullException for a null key, so aName must resolve to an existing entity and
        /// controller.
        /// </summary>
        public void TruncateAvatar(string aName, int aFrame)
        {
            GameObject_Entity entity = Root.Instance.myEntities.GetEntity(aName);
            SegmentStream stream;
            if (myEntityAnimationSegmentStreams.TryGetValue(entity, out stream))
            {
                stream.Truncate(aFrame);
            }
            if (myEntityMovementSegmentStreams.TryGetValue(entity, out stream))
            {
                stream.Truncate(aFrame);
            }
            Controller controller = Root.Instance.myEntities.GetController(aName);
            if (myControllerSegmentStreams.TryGetValue(controller, out stream))
            {
                stream.Truncate(aFrame);
            }
            if (myControllerDataSegmentStreams.TryGetValue(controller, out stream))
            {
                stream.Truncate(aFrame);
            }
            if (myControllerMovementSegmentStreams.TryGetValue(controller, out stream))
            {
                stream.Truncate(aFrame);
            }
            if (myTimePointSegments.TryGetValue(controller, out stream))
            {
                stream.Truncate(aFrame);
            }
        }

        /// <summary>
        /// Adds up myTimePoints over every segment in every controller's time-point stream. It
        /// returns 0 when nothing was recorded. Each segment is cast with as, so the streams are
        /// expected to hold only TimePointSegment objects. Example: two controllers holding
        /// segments worth 5 and 3, and 2, give 10.
        /// </summary>
        public float CalclateTimeScoreDelta()
        {
            float score = 0;
            foreach (var pair in myTimePointSegments)
            {
                for (int i = 0; i < pair.Value.mySegments.Count; i++)
                {
                    score += (pair.Value.mySegments[i] as TimePointSegment).myTimePoints;
                }
            }
            return score;
        }

        /// <summary>
        /// Applies one trigger segment, or its inverse when rewinding. The segment is tested
        /// against five kinds, each with a forward action and a backward undo, except reset, which
        /// acts only forward. aStartFrame is not consulted; the frame only selected which segments
        /// reach this method.
        /// </summary>
        private void EvaluateTrigger(Trigger aName, Segment aSegment, int aStartFrame, bool aIsForwardFlag)
        {
            EnableTriggerSegment enableSegment = aSegment as EnableTriggerSegment;
            DisableTriggerSegment disableSegment = aSegment as DisableTriggerSegment;
            IncreaseTriggerSegment incSegment = aSegment as IncreaseTriggerSegment;
            DecreaseTriggerSegment decSegment = aSegment as DecreaseTriggerSegment;
            ResetTriggerSegment resetSegment = aSegment as ResetTriggerSegment;

            // Increase and decrease change only DataTrigger objects, and each undoes the other
            // when played backward. Other trigger types receiving these segments are left
            // unchanged.
            if (incSegment != null)
            {
                if (aIsForwardFlag)
                {
                    // inc
                    DataTrigger dt = aName as DataTrigger;
                    if(dt != null)
                        dt.Increase();
                }
                else
                {
                    // dec
                    DataTrigger dt = aName as DataTrigger;
                    if(dt != null)
                        dt.Decrease();
                }
            }

            if (decSegment != null)
            {
                if (aIsForwardFlag)
                {
                    // dec
                    DataTrigger dt = aName as DataTrigger;
                    if(dt != null)
                        dt.Decrease();
                }
                else
                {
                    // inc
                    DataTrigger dt = aName as DataTrigger;
                    if(dt != null)
                        dt.Increase();
                }
            }

            // Going forward, a TimeTrigger is enabled through its own type and any other trigger
            // through Trigger.Enable. Going backward, enabling is undone with a plain Disable on
            // any trigger type.
            if (enableSegment != null)
            {
                if (aIsForwardFlag)
                {
                    TimeTrigger timeTrigger = aName as TimeTrigger;
                    if (timeTrigger != null)
                    {
                        timeTrigger.Enable();
                    }
                    else
                    {
                        aName.Enable();
                    }
                }
                else  // enable is reversed to be disabled
                {
                    aName.Disable();
                }

            }

            // Undoing a disable calls EnableRestore on a TimeTrigger rather than Enable, while
            // other triggers use plain Enable. This is the mirror case of the enable segment
            // above.
            if (disableSegment != null)
            {
                if (aIsForwardFlag)
                {
                    aName.Disable();
                }
                else // disable is reversed to be enabled
                {
                    TimeTrigger timeTrigger = aName as TimeTrigger;
                    if (timeTrigger != null)
                    {
                        timeTrigger.EnableRestore();
                    }
                    else
                    {
                        aName.Enable();
                    }
                }
            }

            // Reset acts only going forward, and only TimeTrigger and AreaTrigger respond.
            // Rewinding over a reset segment leaves the trigger as it is; backward resets are
            // signalled separately through ExecuteReset.
            if (resetSegment != null)
            {
                if (aIsForwardFlag)
                {
                    TimeTrigger timeTrigger = aName as TimeTrigger;
                    if (timeTrigger != null)
                    {
                        timeTrigger.Reset();
                    }
                    AreaTrigger areaTrigger = aName as AreaTrigger;
                    if (areaTrigger != null)
                    {
                        areaTrigger.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Places an entity along a straight recorded path. With aOnlyTFEvalFlag set, only locked
        /// entities get past the first guard, and the second guard then requires aIsResetFlag.
        /// Without it, locked entities are evaluated only on reset. So a locked entity moves here
        /// only when the reset flag is set. The position is myStartPosition plus myDirection scaled
        /// by elapsed seconds.
        /// </summary>
        private void EvaluateEntityMovement(GameObject_Entity aName, Segment aSegment, int aFrame, bool aIsForwardFlag, bool aIsResetFlag, bool aOnlyTFEvalFlag)
        {
            MovementSegment movementSegment = aSegment as MovementSegment;
            if (aOnlyTFEvalFlag && !aName.myLockedInTime)
                return;
            if (!aIsResetFlag && aName != null && aName.myLockedInTime)
                return;
            if (movementSegment != null)
            {
                // Frames elapsed are capped at the segment end. Example: a segment spans frames 10
                // to 20 and aFrame is 14. Forward gives (4 + 1) frames of displacement, backward
                // gives 4, each multiplied by myFrameTime. A frame past 20 clamps to 10 frames, or
                // 11 forward.
                float input = Math.Min(aFrame, aSegment.myEndFrame) - aSegment.myStartFrame;
                float displacement;
                if (aIsForwardFlag)
                {
                    displacement = (input + 1) * Common.Root.Instance.myFrameTime;
                }
                else
                {
                    displacement = (input) * Common.Root.Instance.myFrameTime;
                }
                aName.AddInput(new GameObjectInputPosition(movementSegment.myStartPosition + movementSegment.myDirection * displacement, movementSegment.mysIsInAirFlag));
            }
        }

        /// <summary>
        /// Plays an entity animation at the recorded point in time. The lock and reset guards match
        /// EvaluateEntityMovement. Progress through the segment is a fraction capped at 1, and that
        /// fraction is interpolated between the animation's start and end times.
        /// </summary>
        private void EvaluateAnimation(GameObject_Entity aName, Segment aSegment, int aFrame, bool aIsForwardFlag, bool aIsResetFlag, bool aOnlyTFEvalFlag)
        {
            PlayAnimationSegment animationSegment = aSegment as PlayAnimationSegment;
            if (aOnlyTFEvalFlag && !aName.myLockedInTime)
                return;
            if (!aIsResetFlag && aName != null && aName.myLockedInTime)
                return;

            if (animationSegment != null)
            {
                float percentage;
                // A segment with zero elapsed frames would divide by zero, so it plays at
                // percentage 0, which is myAnimationStartTime.
                if (animationSegment.myElapsedFrames != 0)
                {
                    // Forward counts the current frame as done. Example: a segment starts at frame
                    // 100 with 50 elapsed frames and aFrame is 124. Forward gives 25/50 = 0.5,
                    // backward gives 24/50 = 0.48. Only the upper end is clamped.
                    if(aIsForwardFlag)
                        percentage = (float)(((aFrame+1) - animationSegment.myStartFrame)) / (float)animationSegment.myElapsedFrames;
                    else
                        percentage = (float)((aFrame - animationSegment.myStartFrame)) / (float)animationSegment.myElapsedFrames;
                    percentage = Math.Min(percentage, 1);
                }
                else
                {
                    percentage = 0;
                }
                // The interpolated time is multiplied by the frame time before playback, the same
                // scaling this class uses to turn frame counts into seconds.
                float animationTime = MathHelper.Lerp(animationSegment.myAnimationStartTime,
                                         animationSegment.myAnimationEndTime, percentage);
                aName.PlayAnimation(animationTime * Common.Root.Instance.myFrameTime, 0, animationSegment.myIsReversedFlag);
            }
        }

        /// <summary>
        /// Forward spawns a new avatar for the segment's player, and backward removes that player's
        /// last avatar. EvaluatePeriod passes null as aName and calls this only on the non-TF path.
        /// There aOnlyTFEvalFlag is false, so the first guard short-circuits before reading aName,
        /// and the null check ends the second guard.
        /// </summary>
        private void EvaluateSpawn(GameObject_Entity aName, Segment aSegment, int aFrame, bool aIsForwardFlag, bool aIsResetFlag, bool aOnlyTFEvalFlag)
        {
            SpawnNewTimelineSegment spawnSeg = aSegment as SpawnNewTimelineSegment;
            if (aOnlyTFEvalFlag && !aName.myLockedInTime)
                return;
            if (!aIsResetFlag && aName != null && aName.myLockedInTime)
                return;
            if (spawnSeg != null)
            {
                if (aIsForwardFlag)
                    spawnSeg.myInGamePlayer.SpawnNewAvatar();
                else
                    spawnSeg.myInGamePlayer.RemoveLastAvatar();
            }
        }

        /// <summary>
        /// Replays controller state changes: key pickups and instance attachments. Going forward
        /// adds the key or attaches the instance. Going backward removes the key, or detaches the
        /// instance and puts it back where it was before the attach.
        /// </summary>
        private void EvaluateControllerData(Controller aName, Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            PickupKeySegment pickbub = aSegment as PickupKeySegment;
            AttachInstanceSegment attach = aSegment as AttachInstanceSegment;
            if (pickbub != null)
            {
                if (aIsForwardFlag)
                    aName.AddKey(pickbub.myKey);
                else
                    aName.RemoveKey(pickbub.myKey);
            }
            if (attach != null)
            {
                if (aIsForwardFlag)
                {
                    aName.AttachInstance(49, attach.myInstance);
                } else
                {
                    // Detaching comes before the move, so the instance is placed at myOriginalPos
                    // once the controller no longer holds it. myOriginalPos is passed by
                    // reference, as Move requires.
                    aName.DetachInstance(attach.myInstance);
                    attach.myInstance.Move(ref attach.myOriginalPos);
                }
            }
        }

        /// <summary>
        /// Feeds a recorded velocity into the controller as a force input and also writes the
        /// velocity, its Y part and the in-air flag directly onto the controller. An action segment
        /// sets the action flag. Neither kind checks aIsForwardFlag, so both apply the same way in
        /// either direction.
        /// </summary>
        private void EvaluateController(Controller aName, Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            ControllerSegment controllerSegment = aSegment as ControllerSegment;
            ControllerActionSegment controllerActionSegment = aSegment as ControllerActionSegment;
            if (controllerSegment != null)
            {
                aName.AddInput(new GameObjectInputForce((controllerSegment.myVelocity), controllerSegment.mysIsInAirFlag,false, "segment"));
                aName.myVelocity = controllerSegment.myVelocity;
                aName.myYVelocity = controllerSegment.myVelocity.Y;
                aName.mysIsInAirFlag = controllerSegment.mysIsInAirFlag;
            }
            if (controllerActionSegment != null)
            {
                aName.SetAction(true);
            }
        }

        /// <summary>
        /// Moves a controller by linear interpolation between the segment's start and end
        /// positions. EvaluatePeriod passes aFrame - 1 when rewinding. Example: a segment spans
        /// frames 0 to 10 with 10 elapsed frames and the frame is 5, giving 0.5 and the midpoint.
        /// Zero elapsed frames leave the percentage at 0, which is the start position.
        /// </summary>
        private void EvaluateControllerMovement(Controller aName, Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            MovementSegment movementSegment = aSegment as MovementSegment;
            if (movementSegment != null)
            {
                float numFrames = Math.Min(aFrame, aSegment.myEndFrame) - aSegment.myStartFrame;
                float percentage = 0;
                if (aSegment.myElapsedFrames > 0)
                {
                    percentage = numFrames / aSegment.myElapsedFrames;
                }
                aName.AddInput(new GameObjectInputPosition(movementSegment.myStartPosition + (movementSegment.myEndPosition - movementSegment.myStartPosition) * percentage, movementSegment.mysIsInAirFlag));
            }
        }

        /// <summary>
        /// Starts or stops a platform. Unlocked platforms treat a start segment as start forward
        /// and stop backward, and a stop segment the other way round. A locked platform is handled
        /// only on reset, and then either segment kind simply flips its moving state. FlipPlatforms
        /// relies on that flip rule.
        /// </summary>
        private void EvaluatePlatform(PlatformInstance aName, Segment aSegment, int aFrame, bool aIsForwardFlag, bool aIsResetFlag)
        {
            StartPlatformSegment startSegment = aSegment as StartPlatformSegment;
            StopPlatformSegment stopSegment = aSegment as StopPlatformSegment;
            if (!aIsResetFlag && aName.myGameObject.myLockedInTime)
                return;
            if (startSegment != null)
            {
                // The early return means a locked platform never reaches the direction-based
                // branch below, whichever way time runs.
                if(aName.myGameObject.myLockedInTime)
                {
                    if (aName.IsMoving())
                    {
                        aName.Stop();
                    }
                    else
                    {
                        aName.Start();
                    }
                    return;
                }
                if (aIsForwardFlag)
                    aName.Start();
                else
                    aName.Stop();
            }
            if (stopSegment != null)
            {
                if (aName.myGameObject.myLockedInTime)
                {
                    if (aName.IsMoving())
                    {
                        aName.Stop();
                    }
                    else
                    {
                        aName.Start();
                    }
                    return;
                }
                if (aIsForwardFlag)
                {
                    aName.Stop();
                }
                else
                {
                    aName.Start();
                }
            }
        }

        /// <summary>
        /// Applies one instance segment. Rotation start and stop go through the platform handler's
        /// rotation for the segment's target, using the instance's translation as the pivot
        /// argument. Enable and disable undo each other. A part-rotation segment accumulates a Y
        /// angle on its target. Each kind inverts itself when aIsForwardFlag is false.
        /// </summary>
        private void EvaluateInstance(Instance aName, Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            EnableInstanceSegment enableSeg = aSegment as EnableInstanceSegment;
            DisableInstanceSegment disableSeg = aSegment as DisableInstanceSegment;
            RotateInstancePartSegment rotSeg = aSegment as RotateInstancePartSegment;
            StartRotationSegment srotSeg = aSegment as StartRotationSegment;
            StopRotationSegment stopSeg = aSegment as StopRotationSegment;

            // Starting forward passes myTimeEditMode. Rewinding over a start only stops the
            // rotation for that target.
            if (srotSeg != null)
            {
                if (aIsForwardFlag)
                {
                    // start
                    Root.Instance.myPlatformHandler.StartRotation(srotSeg.myRotTarget, srotSeg.myRotation, aName.myOrientation.Translation, myTimeEditMode);
                }
                else
                {
                    // stop
                    Root.Instance.myPlatformHandler.StopRotation(srotSeg.myRotTarget);
                }
            }

            // Rewinding over a stop restarts the rotation with the stored rotation and false in
            // place of myTimeEditMode.
            if (stopSeg != null)
            {
                if (aIsForwardFlag)
                {
                    // stop
                    Root.Instance.myPlatformHandler.StopRotation(stopSeg.myRotTarget);
                }
                else
                {
                    // start
                    Root.Instance.myPlatformHandler.StartRotation(stopSeg.myRotTarget, stopSeg.myRotation, aName.myOrientation.Translation, false);
                }
            }

            if (enableSeg != null)
            {
                if (aIsForwardFlag)
                {
                    aName.Enable();
                }
                else
                {
                    aName.Disable();
                }
            }
            if (disableSeg != null)
            {
                if (aIsForwardFlag)
                {
                    aName.Disable();
                }
                else
                {
                    aName.Enable();
                }
            }
            // The relative Y angle is added going forward and subtracted going backward, so
            // playing a segment forward and then back returns the target to its old value.
            // Example: current value 1.0 with relative 0.5 becomes 1.5 and then 1.0 again.
            if (rotSeg != null)
            {
                if (aIsForwardFlag)
                {
                    rotSeg.myRotTarget.myCurrentValue += rotSeg.myRelativeRotation.Y;
                    // The rotation instance is updated only when one exists for the target. It
                    // receives the segment's stored rotation in both directions.
                    RotationInstance rotInstance = Root.Instance.myPlatformHandler.GetRotInstance(rotSeg.myRotTarget);
                    if (rotInstance != null)
                    {
                        rotInstance.myRotation = rotSeg.myRotation;
                    }
                    // The X and Z rotations by 0 are identity matrices, so the override on myPart
                    // is a pure Y rotation by the accumulated value.
                    aName.SetOverRide(rotSeg.myPart, Matrix.CreateRotationX(0) * Matrix.CreateRotationY(rotSeg.myRotTarget.myCurrentValue) * Matrix.CreateRotationZ(0));
                }
                else
                {
                    rotSeg.myRotTarget.myCurrentValue -= rotSeg.myRelativeRotation.Y;
                    RotationInstance rotInstance = Root.Instance.myPlatformHandler.GetRotInstance(rotSeg.myRotTarget);
                    if (rotInstance != null)
                    {
                        rotInstance.myRotation = rotSeg.myRotation;
                    }
                    aName.SetOverRide(rotSeg.myPart, Matrix.CreateRotationX(0) * Matrix.CreateRotationY(rotSeg.myRotTarget.myCurrentValue) * Matrix.CreateRotationZ(0));
                }
            }
        }

        /// <summary>
        /// This stream carries two kinds of segment. A timed-force spawn adds a new effect only
        /// when going forward, and rewinding over it adds nothing here. A journal update sets the
        /// journal flag forward and writes the inverted flag backward.
        /// </summary>
        private void EvaluateTimedForceSpawn(Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            SpawnTimedForceSegment spawnSegment = aSegment as SpawnTimedForceSegment;
            UpdateJournalSegment journalSegment = aSegment as UpdateJournalSegment;
            if (spawnSegment != null)
            {
                if (aIsForwardFlag)
                {
                    // The effect receives the segment's own myStartFrame rather than aFrame, so
                    // its timing matches the recorded moment even when evaluation reaches it
                    // later.
                    Root.Instance.myTimedGameEffects.Add(new TimedForceEffect(spawnSegment.myController,
                                                                              spawnSegment.myForce,
                                                                              spawnSegment.myTime,
                                                                              spawnSegment.myHasFalloffFlag,
                                                                              spawnSegment.myStartFrame));

                }
            }

            if (journalSegment != null)
            {
                if (aIsForwardFlag)
                {
                    Root.Instance.myJournalManager.UpdateJournal(journalSegment.myJournalName, journalSegment.myFlag);
                }
                else
                {
                    Root.Instance.myJournalManager.UpdateJournal(journalSegment.myJournalName, !journalSegment.myFlag);
                }
            }
        }

        /// <summary>
        /// Stopping a force does nothing going forward. Rewinding over a stop re-adds the force
        /// effect with its recorded controller, force, time, falloff and myEffectStartframe, so the
        /// force resumes as if it had never stopped.
        /// </summary>
        private void EvaluateTimedForceStop(Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            StopTimeForceSegment stopSegment = aSegment as StopTimeForceSegment;
            if (stopSegment != null)
            {
                if (aIsForwardFlag)
                {
                    return;
                }
                else
                {
                    Root.Instance.myTimedGameEffects.Add(new TimedForceEffect(stopSegment.myController, stopSegment.myForce,
                                                                              stopSegment.myTime,
                                                                              stopSegment.myHasFalloffFlag,
                                                                              stopSegment.myEffectStartframe));
                }
            }
        }

        /// <summary>
        /// Bullets are created only going forward, from the recorded position, direction, type,
        /// spawn frame and lifetime. Rewinding over a spawn segment does not remove a bullet in
        /// this method.
        /// </summary>
        private void EvaluateBulletSpawn(Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            BulletSpawnSegment bulletSpawn = aSegment as BulletSpawnSegment;

            if (bulletSpawn != null)
            {
                if (aIsForwardFlag)
                {
                    Root.Instance.myBulletManager.SpawnBullet(bulletSpawn.myPosition, bulletSpawn.myDirection, bulletSpawn.myBulletType, bulletSpawn.mySpawnFrame, bulletSpawn.myFramesToLive);
                }
            }
        }

        /// <summary>
        /// Destruction is the mirror case: nothing happens going forward. Rewinding over a
        /// destruction respawns the bullet with its recorded spawn frame and lifetime.
        /// </summary>
        private void EvaluateBulletDestruction(Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            BulletDestroyedSegment bulletDestroySegment = aSegment as BulletDestroyedSegment;
            if (bulletDestroySegment != null)
            {
                if (aIsForwardFlag)
                {
                    return;
                }
                else
                {
                    Root.Instance.myBulletManager.SpawnBullet(bulletDestroySegment.myPosition,
                                                              bulletDestroySegment.myDirection,
                                                              bulletDestroySegment.myBulletType,
                                                              bulletDestroySegment.mySpawnFrame,
                                                              bulletDestroySegment.myFramesToLive);
                }
            }
        }

        /// <summary>
        /// Applies a recorded health change to the command handler's in-game player, negated when
        /// rewinding. Example: a change of +10 adds 10 going forward and subtracts 10 going back.
        /// </summary>
        private void EvaluateHealthChange(Segment aSegment, int aFrame, bool aIsForwardFlag)
        {
            HealthUpdateSegment healtBoostSegment = aSegment as HealthUpdateSegment;
            if (healtBoostSegment != null)
            {
                if (aIsForwardFlag)
                {
                    Root.Instance.myCommandHandler.myIngamePlayer.ChangeHealth(healtBoostSegment.myHealthChange);
                }
                else
                {
                    Root.Instance.myCommandHandler.myIngamePlayer.ChangeHealth(-healtBoostSegment.myHealthChange);
                }
            }
        }

        /// <summary>
        /// Brings every locked platform into line with how many of its segments fall between aStart
        /// and aEnd. Each segment toggles a locked platform in EvaluatePlatform, so an odd count
        /// flips the moving state once and an even count leaves it alone. Example: 3 segments flip
        /// it, 2 do not. Unlocked platforms are skipped.
        /// </summary>
        public void FlipPlatforms(int aStart, int aEnd)
        {
            int count;
            foreach(var pair in myPlatformSegmentStreams)
            {
                if(pair.Key.myGameObject.myLockedInTime)
                {
                    count = pair.Value.Count(aStart, aEnd);
                    if(count%2 == 1)
                    {
                        if(pair.Key.IsMoving())
                        {
                            pair.Key.Stop();
                        }
                        else
                        {
                            pair.Key.Start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies every segment that covers aFrame across all streams. For each stream, Contained
        /// reports whether anything matches and fills an inclusive range of segment indexes.
        /// Forward visits the range low to high, and backward swaps the ends and steps down, so
        /// undo runs in reverse recording order. aSearchFlag is passed through to Contained
        /// unchanged. With aOnlyTFEvalFlag set, only the locked-in-time subset runs.
        /// </summary>
        public void EvaluatePeriod(int aFrame, bool aSearchFlag, bool aIsForwardFlag, bool aIsResetFlag, bool aOnlyTFEvalFlag)
        {
            int j, i, k, inc, start, end;
            // The TF-only pass covers entity animation, entity movement, the TF instance streams
            // and the TF controller data streams, then returns. The guards inside the entity
            // evaluators filter out unlocked entities.
            if (aOnlyTFEvalFlag)
            {
                foreach (KeyValuePair<GameObject_Entity, SegmentStream> item in myEntityAnimationSegmentStreams)
                {
                    // Example: if Contained yields start 2 and end 4, forward visits 2, 3, 4.
                    // Backward swaps them to start 4 and end 2 with inc -1.
                    if (item.Value.Contained(aFrame, out start, out end, aSearchFlag))
                    {
                        inc = 1;
                        if (!aIsForwardFlag)
                        {
                            inc = -1;
                            j = start;
                            start = end;
                            end = j;
                        }
                        // The loop stops at end + inc, so both ends are included. Backward from 4
                        // to 2, it stops when i reaches 1, after visiting 4, 3 and 2.
                        for (i = start; i != (end + inc); i = i + inc)
                        {
                            EvaluateAnimation(item.Key, item.Value.mySegments[i], aFrame, aIsForwardFlag, aIsResetFlag, aOnlyTFEvalFlag);
                        }
                    }
                }


                foreach (KeyValuePair<GameObject_Entity, SegmentStream> item in myEntityMovementSegmentStreams)
                {
                    k = aFrame;
                    if (item.Value.Contained(k, out start, out end, aSearchFlag))
                    {
                        inc = 1;
                        if (!aIsForwardFlag)
                        {
                            inc = -1;
                            j = start;
                            start = end;
                            end = j;
                        }
                        for (i = start; i != (end + inc); i = i + inc)
                        {
                            EvaluateEntityMovement(item.Key, item.Value.mySegments[i], k, aIsForwardFlag, aIsResetFlag, aOnlyTFEvalFlag);
                        }
                    }
                }

                foreach (var pair in myInstanceSegmentStreamsTF)
                {
                    if (pair.Value.Contained(aFrame, out start, out end, aSearchFlag))
                    {
                        inc = 1;
                        if (!aIsForwardFlag)
                        {
                            inc = -1;
                            j = start;
                            start = end;
                            end = j;
                        }
                        for(i=start;i!=end+inc;i=i+inc)
                        { 
                            EvaluateInstance(pair.Key, pair.Value.mySegments[i], aFrame, aIsForwardFlag);
                        }
                    }
                }

                foreach (KeyValuePair<Controller, SegmentStream> item in myControllerDataSegmentStreamsTF)
                {
                    if (item.Value.Contained(aFrame, out start, out end, aSearchFlag))
                    {
                        inc = 1;
                        if (!aIsForwardFlag)
                        {
                            inc = -1;
                            j = start;
                            start = end;
                            end = j;
                        }
                        for (i = start; i != end + inc; i = i + inc)
                        {
                            EvaluateControllerData(item.Key, item.Value.mySegments[i], aFrame, aIsForwardFlag);
                        }
                    }
                }
                // Returning here skips the non-TF streams and leaves ExecuteReset unchanged.
                return;
            }

            int start1, end1;
            // The full pass runs in a fixed order: triggers, entity animation and movement,
            // controller, controller data, controller movement, spawns, platforms, instances,
            // rotating instances, bullet spawns, bullet destructions, force spawns, the reset
            // check, force stops and health. The TF streams follow only when resetting.
            foreach (var pair in myTriggerSegmentStreams)
            {
                if (pair.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    int inc1 = 1;
                    if (!aIsForwardFlag)
                    {
                        inc1 = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (int k1 = start1; k1 != end1 + inc1; k1 = k1 + inc1)
                    {
                        EvaluateTrigger(pair.Key, pair.Value.mySegments[k1], aFrame, aIsForwardFlag);
                    }
                }
            }

            foreach (KeyValuePair<GameObject_Entity, SegmentStream> item in myEntityAnimationSegmentStreams)
            {
                if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (k = start1; k != end1 + inc; k = k + inc)
                    {
                        EvaluateAnimation(item.Key, item.Value.mySegments[k], aFrame, aIsForwardFlag, aIsResetFlag, aOnlyTFEvalFlag);
                    }
                }
            }

            foreach (KeyValuePair<GameObject_Entity, SegmentStream> item in myEntityMovementSegmentStreams)
            {
                j = aFrame;
                if (item.Value.Contained(j, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        i = start1;
                        start1 = end1;
                        end1 = i;
                    }
                    for (k = start1; k != end1 + inc; k = k + inc)
                    {
                        EvaluateEntityMovement(item.Key, item.Value.mySegments[k], j, aIsForwardFlag, aIsResetFlag, aOnlyTFEvalFlag);
                    }
                }
            }

            // Controller segments ignore direction in EvaluateController, but backward order still
            // reverses, so the last-visited segment's velocity is the one written to the
            // controller.
            foreach (KeyValuePair<Controller, SegmentStream> item in myControllerSegmentStreams)
            {
                if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        k = start1;
                        start1 = end1;
                        end1 = k;
                    }
                    for (j = start1; j != end1 + inc; j = j + inc)
                    {
                        EvaluateController(item.Key, item.Value.mySegments[j], aFrame, aIsForwardFlag);
                    }
                }
            }
            foreach (KeyValuePair<Controller, SegmentStream> item in myControllerDataSegmentStreams)
            {
                if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (i = start1; i != end1 + inc; i = i + inc)
                    {
                        EvaluateControllerData(item.Key, item.Value.mySegments[i], aFrame, aIsForwardFlag);
                    }
                }
            }

            // Controller movement is looked up at aFrame - 1 when rewinding, and that same shifted
            // frame is passed on for interpolation, so going backward positions come from the
            // previous frame.
            foreach (KeyValuePair<Controller, SegmentStream> item in myControllerMovementSegmentStreams)
            {
                i = aFrame;
                if (!aIsForwardFlag)
                {
                    i = aFrame - 1;
                }
                if (item.Value.Contained(i, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (k = start1; k != end1 + inc; k = k + inc)
                    {
                        EvaluateControllerMovement(item.Key, item.Value.mySegments[k], i, aIsForwardFlag);
                    }
                }
            }

            {
                // Spawn segments belong to no single entity, so null stands in for the entity
                // argument; EvaluateSpawn's guards pass because aOnlyTFEvalFlag is false on this
                // path.
                if (mySpawnSegments.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (i = start1; i != end1 + inc; i = i + inc)
                    {
                        EvaluateSpawn(null, mySpawnSegments.mySegments[i], aFrame, aIsForwardFlag, aIsResetFlag, aOnlyTFEvalFlag);
                    }
                }
            }
            // Locked platforms return early in EvaluatePlatform unless aIsResetFlag is set, so
            // outside a reset only unlocked platforms react here.
            foreach (KeyValuePair<PlatformInstance, SegmentStream> item in myPlatformSegmentStreams)
            {
                if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        k = start1;
                        start1 = end1;
                        end1 = k;
                    }
                    for (j = start1; j != end1 + inc; j = j + inc)
                    {
                        EvaluatePlatform(item.Key, item.Value.mySegments[j], aFrame, aIsForwardFlag, aIsResetFlag);
                    }
                }
            }

            foreach (KeyValuePair<Instance, SegmentStream> item in myInstanceSegmentStreams)
            {
                if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        k = start1;
                        start1 = end1;
                        end1 = k;
                    }
                    for (j = start1; j != end1 + inc; j = j + inc)
                    {
                        EvaluateInstance(item.Key, item.Value.mySegments[j], aFrame, aIsForwardFlag);
                    }
                }
            }

            // Rotating-instance streams share EvaluateInstance with ordinary instance streams; the
            // segment's type decides the action.
            foreach (KeyValuePair<Instance, SegmentStream> item in myRotateInstanceSegmentStreams)
            {
                if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        k = start1;
                        start1 = end1;
                        end1 = k;
                    }
                    for (j = start1; j != end1 + inc; j = j + inc)
                    {
                        EvaluateInstance(item.Key, item.Value.mySegments[j], aFrame, aIsForwardFlag);
                    }
                }
            }

            {
                // The unkeyed streams sit in bare blocks and are checked once per pass, not per
                // object.
                if (mySpawnedBulletSegments.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (i = start1; i != end1 + inc; i = i + inc)
                    {
                        EvaluateBulletSpawn(mySpawnedBulletSegments.mySegments[i], aFrame, aIsForwardFlag);
                    }
                }
            }

            {
                if (myDestroyedBulletSegments.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;

                    }
                    for (i = start1; i != end1 + inc; i = i + inc)
                    {
                        EvaluateBulletDestruction(myDestroyedBulletSegments.mySegments[i], aFrame, aIsForwardFlag);
                    }
                }
            }

            {
                if (mySpawnedForceSegmentStreams.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (i = start1; i != end1 + inc; i = i + inc)
                    {
                        EvaluateTimedForceSpawn(mySpawnedForceSegmentStreams.mySegments[i], aFrame, aIsForwardFlag);
                    }
                }
            }
            // Reset points are not dispatched to an evaluator; a match while going backward only
            // raises ExecuteReset for the caller to act on.
            ExecuteReset = false;
            if (myResetPointSegments.Contained(aFrame, out start1, out end1, aSearchFlag))
            {
                if (!aIsForwardFlag)
                {
                    ExecuteReset = true;
                }
            }

            {
                if (myStopedForceSegmentStreams.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (i = start1; i != end1 + inc; i = i + inc)
                    {
                        EvaluateTimedForceStop(myStopedForceSegmentStreams.mySegments[i], aFrame, aIsForwardFlag);
                    }
                }
            }

            {
                if (myHealthChangeSegments.Contained(aFrame, out start1, out end1, aSearchFlag))
                {
                    inc = 1;
                    if (!aIsForwardFlag)
                    {
                        inc = -1;
                        j = start1;
                        start1 = end1;
                        end1 = j;
                    }
                    for (i = start1; i != end1 + inc; i = i + inc)
                    {
                        EvaluateHealthChange(myHealthChangeSegments.mySegments[i], aFrame, aIsForwardFlag);
                    }
                }
            }

            // The locked-in-time instance and controller data streams are applied on reset too,
            // after all other streams, so in a reset pass they are evaluated on top of everything
            // else.
            if (aIsResetFlag)
            {
                foreach (KeyValuePair<Instance, SegmentStream> item in myInstanceSegmentStreamsTF)
                {
                    if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                    {
                        inc = 1;
                        if (!aIsForwardFlag)
                        {
                            inc = -1;
                            j = start1;
                            start1 = end1;
                            end1 = j;
                        }
                        for (i = start1; i != end1 + inc; i = i + inc)
                        {
                            EvaluateInstance(item.Key, item.Value.mySegments[i], aFrame, aIsForwardFlag);
                        }
                    }
                }

                foreach (KeyValuePair<Controller, SegmentStream> item in myControllerDataSegmentStreamsTF)
                {
                    if (item.Value.Contained(aFrame, out start1, out end1, aSearchFlag))
                    {
                        inc = 1;
                        if (!aIsForwardFlag)
                        {
                            inc = -1;
                            j = start1;
                            start1 = end1;
                            end1 = j;
                        }
                        for (i = start1; i != end1 + inc; i = i + inc)
                        {
                            EvaluateControllerData(item.Key, item.Value.mySegments[i], aFrame, aIsForwardFlag);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends a spawn segment to the shared spawn stream and returns what SegmentStream.Add
        /// reports. The spawn start frames are what GetAvatarSpawnTimes lists.
        /// </summary>
        public bool AddSpawnAvatarSegment(Segment aSegment)
        {
            return mySpawnSegments.Add(aSegment);
        }

        /// <summary>
        /// Like the other keyed Add methods, this creates an empty stream the first time a key is
        /// seen and then appends to it, so callers never have to prepare streams.
        /// </summary>
        public bool AddTimePointSegment(Controller aController, Segment aSegment)
        {
            if (!myTimePointSegments.ContainsKey(aController))
            {
                myTimePointSegments.Add(aController, new SegmentStream());
            }
            return myTimePointSegments[aController].Add(aSegment);
        }

        public bool AddImageSegment(Segment aSegment)
        {
            return myImageSegments.Add(aSegment);
        }

        public bool AddEntityMovementSegment(GameObject_Entity aEntity, Segment aSegment)
        {
            if (!myEntityMovementSegmentStreams.ContainsKey(aEntity))
            {
                myEntityMovementSegmentStreams.Add(aEntity, new SegmentStream());
            }
            return myEntityMovementSegmentStreams[aEntity].Add(aSegment);
        }

        public bool AddEntityAnimationSegment(GameObject_Entity aEntity, Segment aSegment)
        {
            if (!myEntityAnimationSegmentStreams.ContainsKey(aEntity))
            {
                myEntityAnimationSegmentStreams.Add(aEntity, new SegmentStream());
            }
            return myEntityAnimationSegmentStreams[aEntity].Add(aSegment);
        }

        public bool AddTriggerSegment(Trigger aTrigger, Segment aSegment)
        {
            if (!myTriggerSegmentStreams.ContainsKey(aTrigger))
            {
                myTriggerSegmentStreams.Add(aTrigger, new SegmentStream());
            }
            return myTriggerSegmentStreams[aTrigger].Add(aSegment);
        }

        /// <summary>
        /// Journal segments share the spawned-force stream with timed-force spawns;
        /// EvaluateTimedForceSpawn tells them apart by segment type.
        /// </summary>
        public bool AddDisableJournal(Segment aSegment)
        {
            return mySpawnedForceSegmentStreams.Add(aSegment);
        }

        /// <summary>
        /// All spawned forces go into one stream whatever the controller. The segment itself
        /// carries the controller that the timed effect later uses.
        /// </summary>
        public bool AddSpawnedForceSegment(Controller aController, Segment aSegment)
        {
            return mySpawnedForceSegmentStreams.Add(aSegment);
        }

        /// <summary>
        /// Stop segments go into their own stream, which EvaluateTimedForceStop reads only when
        /// rewinding.
        /// </summary>
        public bool AddStopForceSegment(Controller aController, Segment aSegment)
        {
            return myStopedForceSegmentStreams.Add(aSegment);
        }

        public bool AddControllerSegment(Controller aController, Segment aSegment)
        {
            if (!myControllerSegmentStreams.ContainsKey(aController))
            {
                myControllerSegmentStreams.Add(aController, new SegmentStream());
            }
            return myControllerSegmentStreams[aController].Add(aSegment);
        }

        public bool AddControllerMovementSegment(Controller aController, Segment aSegment)
        {
            if (!myControllerMovementSegmentStreams.ContainsKey(aController))
            {
                myControllerMovementSegmentStreams.Add(aController, new SegmentStream());
            }
            return myControllerMovementSegmentStreams[aController].Add(aSegment);
        }

        /// <summary>
        /// Platform streams are created on first use as elsewhere, but for a locked platform the
        /// segment goes through Insert rather than Add. These locked streams are the ones
        /// FlipPlatforms counts and TruncateTFStreams cuts.
        /// </summary>
        public bool AddPlatformSegment(PlatformInstance aPlatform, Segment aSegment)
        {
            if (!myPlatformSegmentStreams.ContainsKey(aPlatform))
            {
                myPlatformSegmentStreams.Add(aPlatform, new SegmentStream());
            }
            if (aPlatform.myGameObject.myLockedInTime)
            {
                return myPlatformSegmentStreams[aPlatform].Insert(aSegment);
            }
            return myPlatformSegmentStreams[aPlatform].Add(aSegment);
        }

        public bool AddInstanceSegment(Instance aInstance, Segment aSegment)
        {
            if (!myInstanceSegmentStreams.ContainsKey(aInstance))
            {
                myInstanceSegmentStreams.Add(aInstance, new SegmentStream());
            }
            return myInstanceSegmentStreams[aInstance].Add(aSegment);
        }

        /// <summary>
        /// TF variants write to separate dictionaries that are evaluated only in the TF-only pass
        /// or on reset, and cut only by TruncateTFStreams.
        /// </summary>
        public bool AddInstanceSegmentTF(Instance aInstance, Segment aSegment)
        {
            if (!myInstanceSegmentStreamsTF.ContainsKey(aInstance))
            {
                myInstanceSegmentStreamsTF.Add(aInstance, new SegmentStream());
            }
            return myInstanceSegmentStreamsTF[aInstance].Add(aSegment);
        }

        public bool AddRotateInstanceSegment(Instance aInstance, Segment aSegment)
        {
            if (!myRotateInstanceSegmentStreams.ContainsKey(aInstance))
            {
                myRotateInstanceSegmentStreams.Add(aInstance, new SegmentStream());
            }
            return myRotateInstanceSegmentStreams[aInstance].Add(aSegment);
        }

        /// <summary>
        /// Attach and key-pickup segments share the controller data stream; EvaluateControllerData
        /// picks the action by segment type.
        /// </summary>
        public bool AddAttachSegment(Controller aController, Segment aSegment)
        {
            if (!myControllerDataSegmentStreams.ContainsKey(aController))
            {
                myControllerDataSegmentStreams.Add(aController, new SegmentStream());
            }
            return myControllerDataSegmentStreams[aController].Add(aSegment);
        }

        public bool AddAttachSegmentTF(Controller aController, Segment aSegment)
        {
            if (!myControllerDataSegmentStreamsTF.ContainsKey(aController))
            {
                myControllerDataSegmentStreamsTF.Add(aController, new SegmentStream());
            }
            return myControllerDataSegmentStreamsTF[aController].Add(aSegment);
        }

        public bool AddPickUpKeySegment(Controller aController, Segment aSegment)
        {
            if (!myControllerDataSegmentStreams.ContainsKey(aController))
            {
                myControllerDataSegmentStreams.Add(aController, new SegmentStream());
            }
            return myControllerDataSegmentStreams[aController].Add(aSegment);
        }

        public bool AddPickUpKeySegmentTF(Controller aController, Segment aSegment)
        {
            if (!myControllerDataSegmentStreamsTF.ContainsKey(aController))
            {
                myControllerDataSegmentStreamsTF.Add(aController, new SegmentStream());
            }
            return myControllerDataSegmentStreamsTF[aController].Add(aSegment);
        }

        /// <summary>
        /// Builds the segment from the raw bullet values. Unlike the generic Add methods, this
        /// discards the result of the stream's Add.
        /// </summary>
        public void AddSpawnBullet(Vector3 aPosition, Vector3 aDirection, int aBulletType, int aSpawnFrame, int someFramesToLive)
        {
            mySpawnedBulletSegments.Add(new BulletSpawnSegment(aPosition, aDirection, aBulletType, aSpawnFrame, someFramesToLive));
        }

        public void AddDestroyBullet(Vector3 aPosition, Vector3 aDirection, int aBulletType, int aSpawnFrame, int someFramesToLive)
        {
            myDestroyedBulletSegments.Add(new BulletDestroyedSegment(aPosition, aDirection, aBulletType, aSpawnFrame, someFramesToLive));
        }

        /// <summary>
        /// Stores a signed health delta that EvaluateHealthChange applies forward and negates
        /// backward.
        /// </summary>
        public void AddHealthChange(int aHealthChange)
        {
            myHealthChangeSegments.Add(new HealthUpdateSegment(aHealthChange));
        }

        /// <summary>
        /// A reset point is a bare ResetTriggerSegment; EvaluatePeriod checks only whether one
        /// covers the frame and never passes it to EvaluateTrigger.
        /// </summary>
        public void AddResetSegment()
        {
            myResetPointSegments.Add(new ResetTriggerSegment());
        }

        /// <summary>
        /// The unkeyed streams hold world-wide events. The constructors restore all of them except
        /// myResetPointSegments, which starts empty each time.
        /// </summary>
        public SegmentStream mySpawnSegments = new SegmentStream();
        public SegmentStream myImageSegments = new SegmentStream();
        public SegmentStream mySpawnedBulletSegments = new SegmentStream();
        public SegmentStream myDestroyedBulletSegments = new SegmentStream();
        public SegmentStream mySpawnedForceSegmentStreams = new SegmentStream();
        public SegmentStream myStopedForceSegmentStreams = new SegmentStream();
        public SegmentStream myHealthChangeSegments = new SegmentStream();
        public SegmentStream myResetPointSegments = new SegmentStream();

        /// <summary>
        /// Entity streams are keyed by the live entity object, which is why loading resolves stored
        /// names back to entities.
        /// </summary>
        public Dictionary<GameObject_Entity, SegmentStream> myEntityAnimationSegmentStreams = new Dictionary<GameObject_Entity, SegmentStream>();
        public Dictionary<GameObject_Entity, SegmentStream> myEntityMovementSegmentStreams = new Dictionary<GameObject_Entity, SegmentStream>();

        public Dictionary<Controller, SegmentStream> myControllerSegmentStreams = new Dictionary<Controller, SegmentStream>();
        public Dictionary<Controller, SegmentStream> myControllerMovementSegmentStreams = new Dictionary<Controller, SegmentStream>();
        public Dictionary<Controller, SegmentStream> myControllerDataSegmentStreams = new Dictionary<Controller, SegmentStream>();
        /// <summary>
        /// Locked-in-time controller data, kept apart from myControllerDataSegmentStreams so that
        /// ordinary evaluation and truncation skip it.
        /// </summary>
        public Dictionary<Controller, SegmentStream> myControllerDataSegmentStreamsTF = new Dictionary<Controller, SegmentStream>();
        /// <summary>
        /// Per-controller time points that CalclateTimeScoreDelta sums and that TruncateTimePoints,
        /// TruncateAvatar and ClearFutureAvatars cut or clear.
        /// </summary>
        public Dictionary<Controller, SegmentStream> myTimePointSegments = new Dictionary<Controller, SegmentStream>();

        public Dictionary<Trigger, SegmentStream> myTriggerSegmentStreams = new Dictionary<Trigger, SegmentStream>();
        public Dictionary<PlatformInstance, SegmentStream> myPlatformSegmentStreams = new Dictionary<PlatformInstance, SegmentStream>();
        public Dictionary<Instance, SegmentStream> myInstanceSegmentStreams = new Dictionary<Instance, SegmentStream>();
        /// <summary>
        /// Locked-in-time instance segments, evaluated in the TF-only pass and on reset.
        /// </summary>
        public Dictionary<Instance, SegmentStream> myInstanceSegmentStreamsTF = new Dictionary<Instance, SegmentStream>();
        public Dictionary<Instance, SegmentStream> myRotateInstanceSegmentStreams = new Dictionary<Instance, SegmentStream>();
    }
}
