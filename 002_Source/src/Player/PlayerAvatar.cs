/*
 * Drives one player-controlled game entity through movement, collision and death checks each step.
 * Move, PhysMove, GatherInput and outside callers queue velocity records (input forces) and
 * recorded positions in two lists. Resolve drains those lists. It splits forced velocities, which
 * are applied directly, from free ones, which HandleMovementWithVelocity runs through laser, wall,
 * lethal-surface, ledge and step checks. Rejected moves are steered sideways by the fanning angle.
 * The result goes to the command handler and the entity's own Resolve. Update then reports death
 * and refreshes shadows and the audio listener. The constructor (unless lazy) or Reset binds the
 * entity by name and adds a skinned model to the scene, and Delete removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using EuphoriaGame.GameObjects;
using Nemesis3D;
using Common;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

namespace EuphoriaGame.Player
{
    /// <summary>
    /// Holds per-step motion state shared by Move, PhysMove, Resolve and
    /// HandleMovementWithVelocity. Most members read or write through myAvatar, so they need a
    /// bound entity.
    /// </summary>
    public class PlayerAvatar : Controller
    {


        /// <summary>
        /// The entity this avatar moves. It stays null after a lazy construction until Reset runs,
        /// and is null again after Delete.
        /// </summary>
        public GameObject_Entity myAvatar = null;
        /// <summary>
        /// Horizontal velocity with its Y replaced by the vertical speed. It is rebuilt by Move,
        /// PhysMove and Resolve, and Jump blends toward it.
        /// </summary>
        public Vector3 myRealVelocity = Vector3.Zero;
        /// <summary>
        /// Reference point for falls. Update ends the avatar once an airborne entity drops more
        /// than 3 units below this Y. It is set on jumps, landings and each grounded Resolve.
        /// </summary>
        public Vector3 myJumpPosition = Vector3.Zero;
        /// <summary>
        /// Only ever reset to zero here, in the grounded no-input branch of Resolve.
        /// </summary>
        public Vector3 myAverageVelocity = Vector3.Zero;

        /// <summary>
        /// Multiplies the fanning angle and the elapsed time when myVelocity is turned during the
        /// ledge and step searches. For example, at 1/60 s the turn is 35/60, or about 0.58 of the
        /// fanning angle per step.
        /// </summary>
        private const float Fanningfactor = 35.0f;
        /// <summary>
        /// Jump divides myPausedTime by this to get its blend factor. HandleMovementWithVelocity
        /// also uses it as a 0.1 height tolerance in the lethal dynamic-ground test.
        /// </summary>
        private const float JumpCoolDownTime = 0.1f;

        /// <summary>
        /// Grows by the elapsed time on every HandleMovementWithVelocity call. It is reset to zero
        /// on zero velocity, laser hits, landings and fully accepted moves, so it measures time
        /// spent blocked or redirected.
        /// </summary>
        public float myPausedTime = 0.0f;
        /// <summary>
        /// Filled by Kill, by the collision checks in HandleMovementWithVelocity and by the fall
        /// check in Update, so callers can show why the avatar ended.
        /// </summary>
        public string myDeathCause = "";

        /// <summary>
        /// A box 0.6 wide and deep and 1.75 tall, resting on the feet position. Intersects tests
        /// against it, and Resolve moves it with the avatar.
        /// </summary>
        private BoundingBox myBoundingBox;
        /// <summary>
        /// Same extent as myBoundingBox. Update passes it to the shadow intersection.
        /// </summary>
        private BoundingBox myShadowBoundingBox;
        private PlayerIndex myPlayerID;
        /// <summary>
        /// Deferred death flag. The next Update returns false and clears it.
        /// </summary>
        private bool isKilled = false;


        public bool mysIsActionFlag = false;

        /// <summary>
        /// Maps each attached instance to its bone. Dictionary.Add throws if the same instance is
        /// attached twice without a detach in between.
        /// </summary>
        public Dictionary<Instance, int> myAttachedInstances = new Dictionary<Instance, int>();
        /// <summary>
        /// Velocity records for the current step. Entries flagged myIsForced (such as platform
        /// motion from GatherInput) bypass collision handling, and the others go through
        /// HandleMovementWithVelocity. Resolve and Reset empty it.
        /// </summary>
        public List<GameObjectInputForce> myInputForces = new List<GameObjectInputForce>();
        /// <summary>
        /// Recorded positions. In time edit mode Resolve uses only the first entry and discards the
        /// rest.
        /// </summary>
        public List<GameObjectInputPosition> myInputPositions = new List<GameObjectInputPosition>();

        /// <summary>
        /// Sample object used to store/loadPos the (serializable) parameters of a PlayerAvatar
        /// </summary>
        [System.Serializable]
        public class SerializablePlayerAvatar
        {
            /// <summary>
            /// Copies of the constructor arguments. Nothing in this class updates them after
            /// construction.
            /// </summary>
            public Vector3 myPosition;
            public Vector3 myJumpPosition;
            public Vector3 myVelocity;
            public bool myIsInAirFlag;
            public string myName;
            public PlayerIndex myPlayerID;

            /// <summary>
            /// Sample object used to store/loadPos the (serializable) parameters of a PlayerAvatar
            /// </summary>
            public SerializablePlayerAvatar(
                Vector3 aPosition,
                Vector3 aJumpPosition,
                Vector3 aVelocity,
                bool aIsInAirFlag,
                string aName,
                PlayerIndex aPlayerID)
            {
                myPosition = aPosition;
                myJumpPosition = aJumpPosition;
                myVelocity = aVelocity;
                myIsInAirFlag = aIsInAirFlag;
                myName = aName;
                myPlayerID = aPlayerID;
            }
        }

        /// <summary>
        /// Built once in the constructor from its arguments. Reset and movement do not refresh it.
        /// </summary>
        public SerializablePlayerAvatar mySerializableVersion;


        public override void SetAction(bool aFlag)
        {
            mysIsActionFlag = aFlag;
        }

        /// <summary>
        /// Kills the Players Avatar at the end of the next Update
        /// </summary>
        /// <param name="aDeathCause">Why did this player die?</param>
        public void Kill(String aDeathCause)
        {
            // Only flags the death. The avatar keeps moving until the next Update sees the flag
            // and returns false.
            isKilled = true;
            myDeathCause = aDeathCause;
        }

        /// <summary>
        /// Returns the position of the players avatar in worldspace
        /// Sets the Players Position
        /// </summary>
        public Vector3 myPosition
        {
            // Forwards to the entity, so reading or writing it throws NullReferenceException while
            // myAvatar is null (lazy construction or after Delete).
            get { return myAvatar.myPosition; }
            set { myAvatar.myPosition = value; }
        }

        /// <summary>
        /// Position at the start of Resolve. Resolve writes it back into myPosition after the
        /// collision search.
        /// </summary>
        public Vector3 myOldPos = Vector3.Zero;
        /// <summary>
        /// Position after the last Resolve. In the stationary branch it is left as it was.
        /// </summary>
        public Vector3 myNewPos = Vector3.Zero;

        // this methods checks the player's own bounding box, not the Crate Instances.
        /// <summary>
        /// Intersects the player's avatar with a Ray constructed of two points in worldspace
        /// </summary>
        /// <param name="aStartPosition">Start of the Ray</param>
        /// <param name="aEndPosition">End of the Ray</param>
        /// <returns>True iff the Ray intersects the player's Avatar</returns>
        public bool Intersects(Vector3 aStartPosition, Vector3 aEndPosition)
        {
            // The ray gets a unit direction, and the segment length caps the hit distance. For
            // example, start (0,0,0) and end (0,0,5) give a maximum of 5: a box hit at distance 3
            // returns true, while a hit at 6 or a miss (null) returns false.
            Ray lRay = new Ray(aStartPosition, Vector3.Normalize(aEndPosition - aStartPosition));
            float lMaximalLenght = (aEndPosition - aStartPosition).Length();
            Nullable<float> lIntersectionPoint = lRay.Intersects(myBoundingBox);

            if (lIntersectionPoint != null && lIntersectionPoint.Value < lMaximalLenght) { return true; }
            else { return false; }
        }

        /// <summary>
        /// Adds a Key with the given name to the players key list, plays a sound if the AudioManager is present.
        /// </summary>
        /// <param name="aKeyName">Name of the Key teo add</param>
        public override void AddKey(String aKeyName)
        {
            // myKeys holds a single name, so adding a key replaces any key already held. The sound
            // reads myAvatar.myPosition without a null check.
            myKeys = aKeyName;
            if (Root.Instance.myAudioManager != null)
            {
                Root.Instance.myAudioManager.PlaySound3DFireAndForget("PickupKey", myAvatar.myPosition);
            }
        }

        /// <summary>
        /// Removes a Key with the given name from the players key list, plays a sound if the AudioManager is present.
        /// </summary>
        /// <param name="aKeyName">Name of the Key to remove</param>
        public override void RemoveKey(String aKeyName)
        {
            // Unlike AddKey, this checks myAvatar for null, so the key is still cleared after
            // Delete, just without the sound.
            if (Root.Instance.myAudioManager != null && myAvatar != null)
            {
                Root.Instance.myAudioManager.PlaySound3DFireAndForget("DropKey", myAvatar.myPosition);
            }
            myKeys = null;
        }

        /// <summary>
        /// Sets the color Tint of the players Avatars
        /// </summary>
        /// <param name="aColor">The new Tint</param>
        public void SetTint(Color aColor)
        {
            // Tints whichever of the two instances exist: the entity's plain instance and the
            // skinned avatar instance.
            if (myAvatar.GetInstance() != null)
                myAvatar.GetInstance().SetTint(aColor.ToVector4(), 1);
            if (myAvatar.myAvatarInstance != null)
                myAvatar.myAvatarInstance.SetTint(aColor.ToVector4(), 1);
        }

        /// <summary>
        /// Attaches an instance to the player Avatar
        /// </summary>
        /// <param name="aBoneID">the in the players avatar's skeleton</param>
        /// <param name="aInstance">the instance to attach</param>
        public override void AttachInstance(int aBoneID, Nemesis3D.Instance aInstance)
        {
            // Attaches to both instances when present, then records the bone. Adding the same
            // instance a second time throws here after the attach calls have already run.
            if (myAvatar.GetInstance() != null)
                myAvatar.GetInstance().AttachInstance(aBoneID, aInstance);
            if (myAvatar.myAvatarInstance != null)
                myAvatar.myAvatarInstance.AttachInstance(aBoneID, aInstance);

            myAttachedInstances.Add(aInstance, aBoneID);
        }

        /// <summary>
        /// Detaches an instance from the player avatar
        /// </summary>
        /// <param name="aInstance">The instance to detach from the players avatar</param>
        public override void DetachInstance(Instance aInstance)
        {
            // With no bound entity, the detach is forwarded to the avatar reached through
            // Root.Instance.thePlayer. Dictionary.Remove does nothing if the instance was never
            // recorded.
            if (myAvatar != null)
            {
                if (myAvatar.GetInstance() != null)
                    myAvatar.GetInstance().DetachInstance(aInstance);
                if (myAvatar.myAvatarInstance != null)
                    myAvatar.myAvatarInstance.DetachInstance(aInstance);
            }
            else
                Root.Instance.thePlayer.myPlayerAvatar.DetachInstance(aInstance);

            myAttachedInstances.Remove(aInstance);
        }

        /// <summary>
        /// Resets the Player Avatar
        /// </summary>
        /// <param name="aPosition">New Position</param>
        /// <param name="aJumpPosition">New Jump Position</param>
        /// <param name="aVelocity">New Velocity</param>
        /// <param name="aIsInAirFlag">Is the Player in the Air?</param>
        public void Reset(Vector3 aPosition, Vector3 aJumpPosition, Vector3 aVelocity, bool aIsInAirFlag)
        {
            // Restores motion state from the arguments and drops any held key. It also puts the
            // fanning angle back to its minimum, so the sideways search starts narrow.
            myKeys = null;

            myVelocity = aVelocity;
            mysIsInAirFlag = aIsInAirFlag;
            myYVelocity = aVelocity.Y;
            myFanningAngle = myMinimumFanningAngle;
            myPausedTime = 0;
            myJumpPosition = aJumpPosition;

            // Reuses an existing entity with this name, or creates one, and marks it as
            // controlled.
            myAvatar = Root.Instance.myEntities.GetEntity(myName);

            if (myAvatar == null)
            {
                myAvatar = new GameObject_Entity(myName);
            }
            myAvatar.myIsControlled = true;
            
            
            myPosition = aPosition;
            myAvatar.myPosition = myPosition;

            // Empties the queued inputs. The attachment record is cleared without any
            // DetachInstance calls.
            myInputForces.Clear();
            myInputPositions.Clear();
            myAttachedInstances.Clear();
            ModelNode_Wrapper lModelRoot;
            Instance lInstance;
            
            // Loads the avatar model again and wraps it in a new skinned instance at the reset
            // position. That instance replaces myAvatarInstance and is added to the logic
            // renderer's scene.
            lModelRoot = Nemesis3D.ModelFactory.LoadModel("gfx\\Avatar\\PC\\avatar_PC");
            lInstance = new Instance(lModelRoot.myModelNode, Matrix.CreateTranslation(myAvatar.myPosition), "Avatar\\avatar_PC", null);

            myAvatar.myAvatarInstance = new PlayerAvatarSkinned(lInstance);
            myAvatar.myPosition = myPosition;
            myAvatar.myAvatarInstance.SetPosition(myPosition);
            myAvatar.myAvatarInstance.SetOrientation(Matrix.CreateTranslation(myAvatar.myPosition));
            
            Core.Instance.myLogicRenderer.myScene.AddInstance(lInstance, false);
        }

        /// <summary>
        /// Constructor of a PlayerAvatar
        /// </summary>
        /// <param name="aPosition">The players position</param>
        /// <param name="aJumpPosition">The players mysLastJumpPosition</param>
        /// <param name="aVelocity">The players velocity</param>
        /// <param name="aIsInAirFlag">Is the player in the air?</param>
        /// <param name="aName">The players name</param>
        /// <param name="aPlayerID">The player's Xbox-PlayerIndex</param>
        public PlayerAvatar(Vector3 aPosition, Vector3 aJumpPosition, Vector3 aVelocity, bool aIsInAirFlag, string aName, PlayerIndex aPlayerID, bool isLazy = false)
            : base(aName)
        {
            // The snapshot is always taken. With isLazy, the entity lookup, model load and scene
            // insertion are skipped, so myAvatar stays null until Reset.
            mySerializableVersion = new SerializablePlayerAvatar(aPosition, aJumpPosition, aVelocity, aIsInAirFlag, aName, aPlayerID);
            myPlayerID = aPlayerID;
            // Starts at zero. Only the non-lazy branch assigns aVelocity.
            myVelocity = Vector3.Zero;
            
            myBoundingBox = new BoundingBox();
            myShadowBoundingBox = new BoundingBox();

            myAttachedInstances.Clear();

            if (!isLazy)
            {
                myAvatar = Root.Instance.myEntities.GetEntity(aName);
                if (myAvatar == null)
                {
                    myAvatar = new GameObject_Entity(aName);
                }
                myAvatar.myIsControlled = true;
                myJumpPosition = aJumpPosition;
                myPosition = aPosition;
                myAvatar.myPosition = aPosition;
                myYVelocity = aVelocity.Y;
                mysIsInAirFlag = aIsInAirFlag;
                myVelocity = aVelocity;

                ModelNode_Wrapper lModelRoot;
                Instance lInstance;

                lModelRoot = Nemesis3D.ModelFactory.LoadModel("gfx\\Avatar\\PC\\avatar_PC");
                lInstance = new Instance(lModelRoot.myModelNode, Matrix.CreateTranslation(myAvatar.myPosition), "gfx\\Avatar\\PC\\avatar_PC", null);

                lModelRoot.myModelNode.myTransformationNode.myIsTrivialFlag = false;
                myAvatar.myAvatarInstance = new PlayerAvatarSkinned(lInstance);
                myAvatar.myAvatarInstance.SetOrientation(Matrix.CreateTranslation(myAvatar.myPosition));

                Core.Instance.myLogicRenderer.myScene.AddInstance(lInstance, false);

                // The box sits on the feet. For example, position (2,0,5) gives Min (1.7,0,4.7)
                // and Max (2.3,1.75,5.3).
                myBoundingBox.Max = myPosition + new Vector3(0.3f, 1.75f, 0.3f);
                myBoundingBox.Min = myPosition - new Vector3(0.3f, 0, 0.3f);

                myShadowBoundingBox.Max = myPosition + new Vector3(0.3f, 1.75f, 0.3f);
                myShadowBoundingBox.Min = myPosition - new Vector3(0.3f, 0, 0.3f);
            }
            else
            {
                // A lazy avatar has no position yet, so both boxes are placed around the origin
                // until Resolve moves them.
                myBoundingBox.Max = Vector3.Zero + new Vector3(0.3f, 1.75f, 0.3f);
                myBoundingBox.Min = Vector3.Zero - new Vector3(0.3f, 0, 0.3f);

                myShadowBoundingBox.Max = Vector3.Zero + new Vector3(0.3f, 1.75f, 0.3f);
                myShadowBoundingBox.Min = Vector3.Zero - new Vector3(0.3f, 0, 0.3f);
            }


        }

        /// <summary>
        /// Called on this player's avatar when time is warped.
        /// </summary>
        public void TimeWarped()
        {
        }

        /// <summary>
        /// Adds an input (force) to the player's Avatars input stack
        /// </summary>
        /// <param name="aInput">the input forece</param>
        public override void AddInput(GameObjectInputForce aInput)
        {
            // Queued until the next Resolve, which sorts entries by their myIsForced flag.
            myInputForces.Add(aInput);
        }

        /// <summary>
        /// Adds an input (Position) to the player's Avatars input stack
        /// </summary>
        /// <param name="aInput">the input position</param>
        public override void AddInput(GameObjectInputPosition aInput)
        {
            // Only the first queued position is used, and only in time edit mode.
            myInputPositions.Add(aInput);
        }

        /// <summary>
        /// Sets the Players Velocity and some timers to perform a jump (only if the player is on the ground)
        /// </summary>
        public void Jump()
        {
            // Only works from the ground. The jump start becomes the fall reference that Update
            // measures against.
            if (!mysIsInAirFlag)
            {
                myJumpPosition = myPosition;
                Root.Instance.myAudioManager.PlaySound3D("Jump", myPosition);
                // Fixed take-off speed. Against Move's 11 units/s² gravity this reaches its apex
                // after about 4.1/11 ≈ 0.37 s, about 0.76 units up.
                myYVelocity = 4.1f;
                mysIsInAirFlag = true;
                // The blend weight is min(myPausedTime / 0.1, 1). For example, 0.03 s of blocked
                // time keeps 70% of myVelocity and takes 30% of myRealVelocity, and 0.1 s or more
                // takes myRealVelocity fully.
                myVelocity = Vector3.Lerp(myVelocity, myRealVelocity, Math.Min(myPausedTime / JumpCoolDownTime, 1));
            }
        }

        /// <summary>
        /// Apply the physics to the player, based on the Elapsed time.
        /// </summary>
        /// <param name="aElapsedTime">The timespan to apply the effects for</param>
        public void PhysMove(float aElapsedTime)
        {
            // Runs only when the avatar is moving, airborne, and has no queued force yet, i.e. no
            // Move call fed this step.
            if (myVelocity.LengthSquared() != 0 && myInputForces.Count == 0 && mysIsInAirFlag)
            {
                // Same 11 units/s² gravity and horizontal damping as Move. At 1/60 s the velocity
                // is scaled by 1 - 8/60 ≈ 0.867, and a step of 0.125 s or more zeroes it.
                myYVelocity -= 11.0f * aElapsedTime;
                    myVelocity *= (float)Math.Max(1 - aElapsedTime * 8, 0);
                myRealVelocity = myVelocity;
                myRealVelocity.Y = myYVelocity;
                // Reports the velocity to the command handler and queues it as a non-forced input,
                // so Resolve runs it through collision.
                Root.Instance.myCommandHandler.UpdateController(myName, myRealVelocity, mysIsInAirFlag, aElapsedTime);
                AddInput(new GameObjectInputForce(myRealVelocity, mysIsInAirFlag, false, myAvatar.myName));
            }
        }

        /// <summary>
        /// Handles the Avatar's movement based on the input direction, the Velocity and the time lapsed (THIS MEANS WHAT YOU PRETE "MOVE")
        /// </summary>
        /// <param name="aDirection">Direction of the Avatar's movement</param>
        /// <param name="aElapsedTime">TimeSpan to apply the movement for</param>
        public void Move(Vector3 aDirection, float aElapsedTime)
        {
            // Turning penalty, applied only when both vectors have a horizontal part so
            // normalizing is defined. Scale = max(dot, 0) * 2/3 + 1/3. Same heading (dot 1) gives
            // 1, a right angle gives 1/3, and any reversal is clamped to 1/3.
            if ((myVelocity.X != 0 || myVelocity.Z != 0) && (aDirection.X != 0 || aDirection.Z != 0))
            {
                Vector2 lFlatVelocity = new Vector2(myVelocity.X, myVelocity.Z);
                Vector2 lFlatDirection = new Vector2(aDirection.X, aDirection.Z);
                float lDotProduct = (float)Math.Max(Vector2.Dot(Vector2.Normalize(lFlatVelocity), Vector2.Normalize(lFlatDirection)), 0);
                aDirection *= (lDotProduct * 2.0f / 3.0f) + (1.0f / 3.0f);//3 and 1/3 - top values, 1/3 is the maximal Velocity a player gets when running in the opposite direction
            }

            // Grounded avatars have no vertical speed, and airborne ones lose 11 units/s each
            // second.
            if (mysIsInAirFlag)
            {
                myYVelocity -= 11.0f * aElapsedTime;
            }
            else
            {
                myYVelocity = 0;
            }

            //lerps the velocity from the old to the new direction.
            if (aDirection.LengthSquared() == 0)
            {
                // Snapping to exactly zero below 0.01 matters. HandleMovementWithVelocity only
                // returns zero for a zero-length input, and Resolve's stationary branch tests
                // lengths against exactly 0.
                myVelocity *= (float)Math.Max(1 - aElapsedTime * 8, 0);
                if (myVelocity.Length() < .01f)
                    myVelocity = Vector3.Zero;
            }
            else
                myVelocity = myVelocity * (float)Math.Max(1 - aElapsedTime * 8, 0) + aDirection * (float)Math.Min(aElapsedTime * 8, 1);

            // The result is reported and queued as a non-forced force for Resolve.
            myRealVelocity = myVelocity;
            myRealVelocity.Y = myYVelocity;
            Root.Instance.myCommandHandler.UpdateController(myName, myRealVelocity, mysIsInAirFlag, aElapsedTime);
            AddInput(new GameObjectInputForce(myRealVelocity, mysIsInAirFlag, false, myAvatar.myName));
        }

        /// <summary>
        /// Resolves the Players position (and Avatar Orientation) based on its velocity and Input values.
        /// </summary>
        /// <param name="aElapsedTime">TimeSpan to simulate the move for.</param>
        public void Resolve(float aElapsedTime)
        {
            // Kept so the search below can be undone on myPosition and so bounds refer to a known
            // start.
            myOldPos = myPosition;

            myRealVelocity = myVelocity;
            myRealVelocity.Y = myYVelocity;

            Vector3 lCalculatedVelocity = Vector3.Zero;
            Vector3 lLastPos = myPosition;

            // act in this way to avoid playing your own recordings
            if (myInputPositions.Count > 0 && Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode)
            {
                Vector3 lResultingVelocity = Vector3.Zero;
                bool lIsInAir = false;
                if (myInputForces.Count > 0)
                {
                    // Forced entries are ignored here. Only free ones shape the facing direction
                    // and the in-air state.
                    for (int i = 0; i < myInputForces.Count; i++)
                    {
                        if (!myInputForces[i].myIsForced)
                        {
                            lResultingVelocity += myInputForces[i].myVelocity;
                            lIsInAir |= myInputForces[i].myIsInAirFlag;
                        }
                    }
                }

                // Only the first recorded position is applied, and the rest are dropped by the
                // Clear below.
                lLastPos = myInputPositions[0].myPosition;
                myAvatar.myPosition = myInputPositions[0].myPosition;

                // Airborne if the recording says so or any free force does.
                mysIsInAirFlag = myInputPositions[0].myIsInAirFlag | lIsInAir;
                myAvatar.mysIsAirBoundFlag = mysIsInAirFlag;

                // The summed free velocity only turns the entity and sets its input direction. It
                // does not move the position, which comes from the recording.
                myAvatar.UpdateAngle(lResultingVelocity, aElapsedTime);
                myAvatar.myInputDirection = lResultingVelocity;

                myAvatar.Resolve(aElapsedTime);
                myNewPos = myPosition;

                myInputForces.Clear();
                myInputPositions.Clear();

                myBoundingBox.Max = myPosition + new Vector3(0.3f, 1.75f, 0.3f);
                myBoundingBox.Min = myPosition - new Vector3(0.3f, 0, 0.3f);

                myShadowBoundingBox.Max = myPosition + new Vector3(0.3f, 1.75f, 0.3f);
                myShadowBoundingBox.Min = myPosition - new Vector3(0.3f, 0, 0.3f);
                return;
            }
            
            // act like this if you want to calculate ground collisions, etc...
            if (myInputForces.Count > 0)
            {
                Vector3 lUsedVelocityForRealCalculations = Vector3.Zero;

                mysIsInAirFlag = false;

                for (int i = 0; i < myInputForces.Count; i++)
                {
                    // Forced velocities, such as platform motion, are summed separately and
                    // applied without the collision search.
                    if (myInputForces[i].myIsForced)
                    {
                        lCalculatedVelocity += myInputForces[i].myVelocity;
                    }
                    else
                    {
                        lUsedVelocityForRealCalculations += myInputForces[i].myVelocity;
                        if (myInputForces[i].myIsInAirFlag)
                        {
                            mysIsInAirFlag = true;
                        }
                    }
                }
                myRealVelocity = lUsedVelocityForRealCalculations;
            }
            else if (!mysIsInAirFlag)
            {
                myRealVelocity = Vector3.Zero;
                myAverageVelocity = Vector3.Zero;
                myNewPos = myPosition;
            }

            // Forced motion is applied first so the collision search starts from where the
            // platform carried the avatar. HandleMovementWithVelocity reads myAvatar.myPosition,
            // which this property writes.
            myPosition += lCalculatedVelocity * aElapsedTime;
            // i really hope this search for a legal movement works
            myRealVelocity = HandleMovementWithVelocity(myRealVelocity, aElapsedTime);
            // The position goes back to the start of the step. The forced shift and any landing
            // snap made during the search are not kept in myPosition, and the combined velocity is
            // handed to MoveController below.
            myPosition = myOldPos;

            // Stationary step, tested with exact zero lengths. If the entity still has an input
            // direction it is cleared and fully resolved so it stops turning, otherwise
            // FastResolve runs. Bounding boxes are left unchanged.
            if (lCalculatedVelocity.Length() == 0 &&
                myRealVelocity.Length() == 0)
            {
                if (myAvatar.myInputDirection.LengthSquared() != 0)
                {
                    myAvatar.myInputDirection = Vector3.Zero;
                    myAvatar.Resolve(aElapsedTime);
                }
                else
                    myAvatar.FastResolve(aElapsedTime); //Move-Calcs, boy!

                Root.Instance.myCommandHandler.MoveController(myName, myAvatar.myName, myRealVelocity + lCalculatedVelocity, myRealVelocity, mysIsInAirFlag, aElapsedTime);
                myInputForces.Clear();
                myInputPositions.Clear();
                return;
            }
            
            

            // Reports the total of free and forced velocity along with the free part alone.
            Root.Instance.myCommandHandler.MoveController(myName, myAvatar.myName, myRealVelocity + lCalculatedVelocity, myRealVelocity, mysIsInAirFlag, aElapsedTime);

            // While grounded, the fall reference follows the avatar each step.
            if (!mysIsInAirFlag)
                myJumpPosition = myPosition;
            myAvatar.Resolve(aElapsedTime);

            myNewPos = myPosition;
            myBoundingBox.Max = myPosition + new Vector3(0.3f, 1.75f, 0.3f);
            myBoundingBox.Min = myPosition - new Vector3(0.3f, 0, 0.3f);

            myShadowBoundingBox.Max = myPosition + new Vector3(0.3f, 1.75f, 0.3f);
            myShadowBoundingBox.Min = myPosition - new Vector3(0.3f, 0, 0.3f);

            // In time edit mode the position is put back to where this Resolve started, since
            // lLastPos was taken before any change here.
            if (Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode)
            {
                myNewPos = lLastPos;
                myPosition = myNewPos;
            }

            // Both lists must be empty before the next step, or stale inputs would be summed
            // again.
            myInputForces.Clear();
            myInputPositions.Clear();
        }

        /// <summary>
        /// Returns the velocity to use for this step: unchanged, a sideways-rotated direction, or
        /// only the vertical part. As side effects it may turn myVelocity, land the avatar, spawn a
        /// push-back effect or set isKilled.
        /// </summary>
        public Vector3 HandleMovementWithVelocity(Vector3 aVelocity, float aElapsedTime )
        {
            // Reset on every path that moves freely, lands or hits a laser. Blocked and redirected
            // returns leave it growing, which Jump reads.
            myPausedTime += aElapsedTime;

            Vector3 lCurrentPosition;

            CollisionData lPointLaserDataMid = CollisionData.NonHitReturn;
            CollisionData lPointLaserDataLeft = CollisionData.NonHitReturn;
            CollisionData lPointLaserDataRight = CollisionData.NonHitReturn;
            // Casts three rays from one unit above the feet against dynamic geometry within 2
            // units: straight up, and to the avatar's left and right taken from its orientation.
            Ray lAvatarTopRay = new Ray(myAvatar.myPosition + Vector3.Up, Vector3.Up);
            Ray lAvatarTopRayLeft = new Ray(myAvatar.myPosition + Vector3.Up, Vector3.TransformNormal(Vector3.Left, myAvatar.myAvatarInstance.GetOrientation()));
            Ray lAvatarTopRayRight = new Ray(myAvatar.myPosition + Vector3.Up, Vector3.TransformNormal(Vector3.Right, myAvatar.myAvatarInstance.GetOrientation()));

            Root.Instance.myMap.myMeshData.RayIntersectsDynamics(ref lAvatarTopRay, 2.0f, false, out lPointLaserDataMid, false);
            Root.Instance.myMap.myMeshData.RayIntersectsDynamics(ref lAvatarTopRayLeft, 2.0f, false, out lPointLaserDataLeft, false);
            Root.Instance.myMap.myMeshData.RayIntersectsDynamics(ref lAvatarTopRayRight, 2.0f, false, out lPointLaserDataRight, false);

            // Stationary case: only a laser overlap can act. The test box reaches 0.4 out
            // sideways, 0.7 below and 2 above the feet.
            if (aVelocity.LengthSquared() == 0)
            {
                myPausedTime = 0;
                if (Root.Instance.myGameObjects.CollidesWithLaser(new BoundingBox(myAvatar.myPosition - new Vector3(0.4f, 0.7f, 0.4f), myAvatar.myPosition + new Vector3(0.4f, 2, 0.4f)), out lCurrentPosition))
                {
                    if (Root.Instance.myAudioManager != null)
                    {
                        Root.Instance.myAudioManager.PlaySound3DFireAndForget("Enter Field", myAvatar.myPosition);
                    }

                    // Flattens the push vector while keeping its length: Y is scaled by 0.00001,
                    // then the vector is renormalized to the old length. For example, (3,4,0)
                    // becomes about (5, 0.00007, 0). A purely vertical (0,1,0) stays vertical and
                    // so trips the test below.
                    float length = lCurrentPosition.Length();
                    lCurrentPosition.Y = lCurrentPosition.Y * .00001F;
                    lCurrentPosition = Vector3.Normalize(lCurrentPosition) * length;
                    // A push whose vertical part still outweighs the horizontal parts means the
                    // overlap comes from above, and the avatar is killed.
                    if (Math.Abs(lCurrentPosition.Y) > Math.Abs(lCurrentPosition.X) + Math.Abs(lCurrentPosition.Z))
                    {
                        myDeathCause = "A Timeclone Landed on the top of a Laser";
                        isKilled = true;
                    }

                    // Push strength is the vector length, at least 0.2. For example, a length of 5
                    // gives an effect vector of 5 × 5 = 25 along the push direction, with 0.5 as
                    // its time argument.
                    float strength = lCurrentPosition.Length();
                    strength = Math.Max(.2f, strength);
                    Root.Instance.myCommandHandler.SpawnTimedForceEffect(this, Vector3.Normalize(lCurrentPosition) * 5 * strength, .5f, true);
                    return Vector3.Zero;
                }
                return Vector3.Zero;
            }

            Vector3 lStartPosition;

            lStartPosition = myAvatar.myPosition;
            // Three candidates for this step: straight on, and turned by minus and plus the
            // fanning angle around Y.
            Vector3 lPositionCenter = myAvatar.myPosition + aVelocity * aElapsedTime;
            Vector3 lPositionLeft = myAvatar.myPosition + Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(-myFanningAngle)) * aElapsedTime;
            Vector3 lPositionRight = myAvatar.myPosition + Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(myFanningAngle)) * aElapsedTime;

            // A laser overlap at the forward position stops this step and pushes the avatar back
            // instead.
            if (Root.Instance.myGameObjects.CollidesWithLaser(new BoundingBox(lPositionCenter - new Vector3(0.4f, 0.7f, 0.4f), lPositionCenter + new Vector3(0.4f, 2, 0.4f)), out lCurrentPosition))
            {
                myPausedTime = 0;

                float length = lCurrentPosition.Length();
                lCurrentPosition.Y = lCurrentPosition.Y * .00001F;
                lCurrentPosition = Vector3.Normalize(lCurrentPosition) * length;
                // An almost vertical push is replaced by the horizontal part of this step's own
                // movement.
                if (Math.Abs(lCurrentPosition.Y) > Math.Abs(lCurrentPosition.X) + Math.Abs(lCurrentPosition.Z))
                {
                    lCurrentPosition = lPositionCenter - lStartPosition;
                    lCurrentPosition.Y = 0;
                    length = lCurrentPosition.Length();
                }
                // Strength is how much the push opposes the travel direction, at least 0.2. For
                // example, moving along +X against a push of (-3,0,0) gives 3, so the effect is
                // (-1,0,0) × 15.
                float strength = Vector3.Dot(Vector3.Normalize(aVelocity), -lCurrentPosition);
                strength = Math.Max(.2f, strength);
                Root.Instance.myCommandHandler.SpawnTimedForceEffect(this, Vector3.Normalize(lCurrentPosition) * 5 * strength, .5f, true);
                return Vector3.Zero;
            }

            // Ground under the forward point, from static and from dynamic geometry. Their
            // Distance is compared with Y coordinates below, i.e. used as a ground height.
            CollisionData lPositionCenterData = Root.Instance.myMap.myMeshData.GetYAtPosition(lPositionCenter);
            CollisionData lPositionCenterDataDynamic = Root.Instance.myMap.myMeshData.GetYAtPositionDynamic(lPositionCenter);

            // A lethal dynamic surface at or above the static ground minus 0.1 flags a death, but
            // the movement checks continue.
            if (lPositionCenterDataDynamic.LethalCollision && lPositionCenterDataDynamic.Distance >= lPositionCenterData.Distance - JumpCoolDownTime)
            {
                myDeathCause = "A Timeclone was killed by falling";
                isKilled = true;
            }

            CollisionData lMiddleRayDataData = new CollisionData();

            // Wall test from 0.3 above the feet along the full velocity direction. It runs only
            // when there is horizontal speed.
            Ray lMiddleRay = new Ray(myAvatar.myPosition + (Vector3.Up * .3f), Vector3.Normalize(aVelocity));

            if (aVelocity.X * aVelocity.X + aVelocity.Z * aVelocity.Z != 0)
            {
                if (Root.Instance.myMap.myMeshData.RayIntersects(ref lMiddleRay, true, out lMiddleRayDataData) == true)
                {
                    // A hit nearer than this step's travel blocks the straight move.
                    if (lMiddleRayDataData.Distance < aVelocity.Length() * aElapsedTime)
                    {
                        if(lMiddleRayDataData.LethalCollision)
                        {
                            myDeathCause = "A Timeclone collided with a lethal object";
                            isKilled = true;
                        }

                        CollisionData lPositionLeftData = Root.Instance.myMap.myMeshData.GetYAtPosition(lPositionLeft);
                        CollisionData lPositionRightData = Root.Instance.myMap.myMeshData.GetYAtPosition(lPositionRight);
                        // The left sample is tried when its ground is above the forward ground
                        // minus 1.5. For example, forward ground 2 and left ground 1 pass, since 1
                        // > 0.5.
                        if (lPositionLeftData.Distance > lPositionCenterData.Distance - 1.5F)
                        {
                            // Turns the stored velocity by the fanning angle × elapsed time × 15,
                            // so later steps curve away from the wall. The left direction is
                            // returned only if its own ray is clear for this step's travel.
                            myVelocity = Vector3.TransformNormal(myVelocity, Matrix.CreateRotationY(-myFanningAngle * aElapsedTime * 15));
                            Vector3 lSearchDirLeft = Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(-myFanningAngle));
                            lAvatarTopRay = new Ray(myAvatar.myPosition + (Vector3.Up * .3f), Vector3.Normalize(lSearchDirLeft));
                            Root.Instance.myMap.myMeshData.RayIntersects(ref lAvatarTopRay, true, out lPointLaserDataLeft);
                            if (lPointLaserDataLeft.Distance > lSearchDirLeft.Length() * aElapsedTime)
                            {
                                return lSearchDirLeft;
                            }
                            else
                            {
                                return new Vector3(0, aVelocity.Y, 0);
                            }
                        }
                        else if (lPositionRightData.Distance > lPositionCenterData.Distance - 1.5F)
                        {
                            myVelocity = Vector3.TransformNormal(myVelocity, Matrix.CreateRotationY(myFanningAngle * aElapsedTime * 15));
                            Vector3 lSearchDirectionRight = Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(myFanningAngle));
                            Ray lAvatarTopRayRight2 = new Ray(myAvatar.myPosition + (Vector3.Up * .3f), Vector3.Normalize(lSearchDirectionRight));
                            Root.Instance.myMap.myMeshData.RayIntersects(ref lAvatarTopRayRight2, true, out lPointLaserDataRight);
                            if (lPointLaserDataRight.Distance > lSearchDirectionRight.Length() * aElapsedTime)
                            {
                                return lSearchDirectionRight;
                            }
                            else
                            {
                                return new Vector3(0, aVelocity.Y, 0);
                            }
                        }
                        else
                        {
                            // Neither side qualifies, so only the vertical motion is kept.
                            return new Vector3(0, aVelocity.Y, 0);
                        }
                    }
                }
            }

            // Treated as a drop to refuse: the forward ground reads -100000, or a grounded avatar
            // would end more than 1.5 below its start after one gravity step. For example, start Y
            // 5, gravity × time 0.2 and ground 3 give 3.3 > 3.
            if (lPositionCenterData.Distance == -100000 || (!mysIsInAirFlag && lStartPosition.Y - myGravity * aElapsedTime - 1.5F > lPositionCenterData.Distance))//abort, go back, you cannot enter the void, go back!!!
                                                                                                          //in this step the player is accelerated by gravity and then tested
            {
                CollisionData lPositionLeftData = Root.Instance.myMap.myMeshData.GetYAtPosition(lPositionLeft);
                CollisionData lPositionRightData = Root.Instance.myMap.myMeshData.GetYAtPosition(lPositionRight);
                // A side counts if its ground is readable and, when grounded, lies less than 1.5
                // below the start height. Left is checked first and returns in both outcomes,
                // while a blocked right falls through to vertical-only.
                if (lPositionLeftData.Distance != -100000)
                {
                    if (mysIsInAirFlag || lStartPosition.Y < lPositionLeftData.Distance + 1.5F)
                    {
                        myVelocity = Vector3.TransformNormal(myVelocity, Matrix.CreateRotationY(-myFanningAngle * aElapsedTime * Fanningfactor));
                        Vector3 lSearchDirLeft = Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(-myFanningAngle));
                        lAvatarTopRay = new Ray(myAvatar.myPosition + (Vector3.Up * .3f), Vector3.Normalize(lSearchDirLeft));
                        Root.Instance.myMap.myMeshData.RayIntersects(ref lAvatarTopRay, true, out lPointLaserDataLeft);
                        if (lPointLaserDataLeft.Distance > lSearchDirLeft.Length() * aElapsedTime)
                        {
                            return lSearchDirLeft;
                        }
                        else
                            return new Vector3(0, aVelocity.Y, 0);
                    }
                }
                if (lPositionRightData.Distance != -100000)
                {
                    if (mysIsInAirFlag || lStartPosition.Y < lPositionRightData.Distance + 1.5F)
                    {
                        myVelocity = Vector3.TransformNormal(myVelocity, Matrix.CreateRotationY(myFanningAngle * aElapsedTime * Fanningfactor));
                        Vector3 lSearchDirRight = Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(myFanningAngle));
                        Ray lAvatarTopRayRight2 = new Ray(myAvatar.myPosition + (Vector3.Up * .3f), Vector3.Normalize(lSearchDirRight));
                        Root.Instance.myMap.myMeshData.RayIntersects(ref lAvatarTopRayRight2, true, out lPointLaserDataRight);
                        if (lPointLaserDataRight.Distance > lSearchDirRight.Length() * aElapsedTime)
                        {
                            return lSearchDirRight;
                        }
                    }
                }
                return new Vector3(0, aVelocity.Y, 0);
            }


            // When airborne and not below the forward ground, control falls through and the
            // velocity is accepted unchanged.
            lCurrentPosition = lPositionCenter;
            if (mysIsInAirFlag)
            {
                if (lCurrentPosition.Y < lPositionCenterData.Distance)
                {
                    // More than 0.2 below the forward ground: the outcome depends on the ground
                    // under the start point.
                    if (lCurrentPosition.Y < lPositionCenterData.Distance - 0.2f)
                    {
                        CollisionData lStaPosData = Root.Instance.myMap.myMeshData.GetYAtPosition(lStartPosition);
                        if (lStartPosition.Y <= lStaPosData.Distance)
                        {
                            // Landing when the start point is at most 0.6 below its ground. For
                            // example, ground 1.0 and start Y 0.5 give 1.1 ≥ 1.0, so the avatar is
                            // placed at Y 1.0 and the air state cleared.
                            if (lStartPosition.Y + 0.6f >= lStaPosData.Distance)// this means the player is on the ground now...
                            {
                                mysIsInAirFlag = false;
                                myJumpPosition = lStartPosition;
                                myYVelocity = 0;
                                myPausedTime = 0;

                                lStartPosition.Y = lStaPosData.Distance;
                                myAvatar.myPosition = lStartPosition;
                                return aVelocity;
                            }
                            else
                                return aVelocity;
                        }
                        else//this means the player is already falling... just let him fall a bit
                        {
                            // The start point is still above its ground, so horizontal motion is
                            // dropped and the fall continues.
                            return new Vector3(0, aVelocity.Y, 0);
                        }
                    }
                    else
                    {
                        // Within 0.2 of the forward ground counts as landed at the forward point.
                        myJumpPosition = lCurrentPosition;
                        mysIsInAirFlag = false;
                        myYVelocity = 0;
                        myPausedTime = 0;
                        return aVelocity;
                    }
                }
            }
            else
            {
                myYVelocity = 0; //reset Y-Velocity to support lifting platforms to not change the y velocity (and lowering the player)

                // Allowed step height: 0.4 downward, or 0.6 when the forward ground is higher. For
                // example, start 1.0 and ground 1.5 differ by 0.5 and pass, while a ground of 0.5
                // also differs by 0.5 but exceeds the 0.4 downward limit.
                float minDif = .4f;
                if (lPositionCenterData.Distance > lStartPosition.Y) { minDif = .6f; }
                if (Math.Abs(lStartPosition.Y - lPositionCenterData.Distance) > minDif)
                {
                    CollisionData lPositionLeftData = Root.Instance.myMap.myMeshData.GetYAtPosition(lPositionLeft);
                    CollisionData lPositionRightData = Root.Instance.myMap.myMeshData.GetYAtPosition(lPositionRight);
                    // The search turns left when the left sample also differs by more than minDif,
                    // otherwise right under the same test. If neither does, only vertical motion
                    // is returned.
                    if (Math.Abs(lStartPosition.Y - lPositionLeftData.Distance) > minDif)
                    {
                        myVelocity = Vector3.TransformNormal(myVelocity, Matrix.CreateRotationY(-myFanningAngle * aElapsedTime * Fanningfactor));
                        Vector3 lSearchDirLeft = Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(-myFanningAngle));
                        lAvatarTopRay = new Ray(myAvatar.myPosition + (Vector3.Up * .3f), Vector3.Normalize(lSearchDirLeft));
                        Root.Instance.myMap.myMeshData.RayIntersects(ref lAvatarTopRay, true, out lPointLaserDataLeft);
                        if (lPointLaserDataLeft.Distance > lSearchDirLeft.Length() * aElapsedTime)
                        {
                            return lSearchDirLeft;
                        }
                        else
                            return new Vector3(0, aVelocity.Y, 0);
                    }
                    else if (Math.Abs(lStartPosition.Y - lPositionRightData.Distance) > minDif)
                    {
                        myVelocity = Vector3.TransformNormal(myVelocity, Matrix.CreateRotationY(myFanningAngle * aElapsedTime * Fanningfactor));
                        Vector3 lSearchDirRight = Vector3.TransformNormal(aVelocity, Matrix.CreateRotationY(myFanningAngle));
                        Ray lAvatarTopRayRight2 = new Ray(myAvatar.myPosition + (Vector3.Up * .3f), Vector3.Normalize(lSearchDirRight));
                        Root.Instance.myMap.myMeshData.RayIntersects(ref lAvatarTopRayRight2, true, out lPointLaserDataRight);
                        if (lPointLaserDataRight.Distance > lSearchDirRight.Length() * aElapsedTime)
                        {
                            return lSearchDirRight;
                        }
                    }
                    CollisionData lPosData = Root.Instance.myMap.myMeshData.GetYAtPosition(lStartPosition);
                    return new Vector3(0, aVelocity.Y, 0);
                }
            }
            // Nothing blocked the move, so the blocked-time counter restarts and the velocity is
            // returned as given.
            myPausedTime = 0;
             
            return aVelocity;

        }
         
        /// <summary>
        /// Adds the platform Vector and other things to the input stack (input forces / platformMovementvectors, and others...)
        /// </summary>
        public void GatherInput()
        {
            // Only a grounded avatar rides platforms. The dynamic surface under the feet is looked
            // up by name.
            if (!mysIsInAirFlag)
            {
                CollisionData lPlatformData = Root.Instance.myMap.myMeshData.GetYAtPositionDynamic(myAvatar.myPosition);
                if (lPlatformData.Name != null)
                {
                    Vector3 lPlatformMovementVector = Root.Instance.myPlatformHandler.GetPlatformVector(lPlatformData.Name);
                    // Queued as forced, so Resolve adds it directly without the collision search.
                    // Its in-air flag is false.
                    if (lPlatformMovementVector != Vector3.Zero)
                        AddInput(new GameObjectInputForce(lPlatformMovementVector, false, true, "Platform:" + lPlatformData.Name));
                }
            }
        }

        /// <summary>
        /// Sets the player's Avatar's direction
        /// </summary>
        /// <param name="aStartDir">The Direction to set the player's avatar to</param>
        public void SetDirection(Vector3 aStartDir)
        {
            myAvatar.SetAngle(aStartDir);
        }

        /// <summary>
        /// Updates the player Avatar and updates/calculates other things (animations, etc.)
        /// </summary>
        /// <param name="aElapsedTime">Elapsed Time</param>
        /// <param name="aforceShadowUpdate">Enforce a Shadow Update (even if no velocity is applied to his avatar)</param>
        /// <returns>Returns the result of the players update</returns>
        public bool Update(float aElapsedTime, bool aforceShadowUpdate)
        {
            // Uses the entity's own airborne flag. A drop of more than 3 below the jump position
            // returns false before isKilled is read, leaving that flag set for the next call.
            if (myAvatar.mysIsAirBoundFlag && myAvatar.myPosition.Y < myJumpPosition.Y - 3)
            {
                myDeathCause = "Timeline died by falling";
                return false;
            }

            // A pending death from Kill or the collision checks is reported once and then cleared.
            if (isKilled)
            {
                isKilled = false;
                return false;
            }

            if (myAvatar.myAvatarInstance != null && myAvatar.myAvatarInstance != null)
            {
                // Shadows are recomputed only while moving faster than 0.001 or when forced, which
                // saves work when standing still.
                if (myRealVelocity.Length() > .001f || aforceShadowUpdate)
                {
                    //This is the real cool Shadow-Update-Routine :)
                    Core.Instance.myLogicRenderer.IntersectShadows(myShadowBoundingBox, myAvatar.myAvatarInstance.GetInstance());
                }
                // The audio listener follows the avatar's position and facing. The plain
                // instance's orientation is the fallback, and with neither instance the listener
                // is not updated.
                Root.Instance.myAudioManager.UpdateListener(myPosition, myAvatar.myAvatarInstance.GetOrientation().Forward, Vector3.Up, Vector3.Zero);
            }
            else if (myAvatar.GetInstance() != null)
            {
                Root.Instance.myAudioManager.UpdateListener(myPosition, myAvatar.GetInstance().myOrientation.Forward, Vector3.Up, Vector3.Zero);
            }
            // True means the avatar survived this update.
            return true;
        }

        /// <summary>
        /// Deletes the Players Avatar
        /// </summary>
        public void Delete()
        {
            // Removes both scene instances when present. myAvatar must be non-null on entry, and
            // afterwards members that read it throw until Reset binds a new entity.
            if (myAvatar.GetInstance() != null)
            {
                Core.Instance.myLogicRenderer.myScene.RemoveInstance(myAvatar.GetInstance());
            }
            if (myAvatar.myAvatarInstance != null && myAvatar.myAvatarInstance.GetInstance() != null)
            {
                Core.Instance.myLogicRenderer.myScene.RemoveInstance(myAvatar.myAvatarInstance.GetInstance());
            }
            myAvatar.SetInstance(null);
            myAvatar = null;
            myAttachedInstances.Clear();
        }
    }
}
