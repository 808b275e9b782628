/*
 * Tracks a world object's position, heading and queued inputs, and copies the resolved position
 * into up to three views of it: a scene Instance, a player avatar wrapper and a collision mesh
 * instance. AddInput queues position or force inputs and registers the object as dynamic.
 * ResolveInputs consumes them, either snapping to the first position input or passing summed
 * forces to the command handler's move call, while Move and MoveControlled shift the internal
 * position and test terrain height. Resolve or FastResolve then clears the queues, snaps to ground
 * and writes the position out, with the private moved flag deciding whether orientations are
 * rebuilt. Animation and sound requests are forwarded to whichever instances are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nemesis3D;
using Microsoft.Xna.Framework;
using Common;
using Microsoft.Xna.Framework.Graphics;
using Common.Audio;
using EuphoriaGame.Audio;
using Common.Triggers;
using EuphoriaGame.GameObjects;

namespace EuphoriaGame
{
    public class GameObject
    {
        /// <summary>
        /// Last input direction handed to Move; Resolve uses its length to choose between idle,
        /// walk and run animations and to set their playback speed.
        /// </summary>
        public Vector3 myInputDirection = Vector3.Zero;

        public MeshDataInstance myMeshDataInstance;

        /// <summary>
        /// Writing through this setter raises myHasMovedFlag so the next Resolve rebuilds
        /// orientations; code that writes myInternalPosition directly (Move, MoveControlled,
        /// FastResolve) must set that flag itself if it wants the same effect.
        /// </summary>
        public Vector3 myPosition
        {
            get { return myInternalPosition; }
            set 
            { 
                myInternalPosition = value; 
                myHasMovedFlag = true; 
            }
        }

        private Instance myInstance;
        public PlayerAvatarWrapper myAvatarInstance;
        private bool myIsAttached = false;

        public string myName;
        private AudioComponent myAudioComponent;
        private AudioInstance myAudioInstance;

        /// <summary>
        /// Airborne state: while true, Resolve and FastResolve skip snapping Y to the ground and
        /// Resolve picks the air animation; inputs and Move set it, and MoveControlled clears it on
        /// landing.
        /// </summary>
        public bool mysIsAirBoundFlag = false;

        List<Texture2D> myImages = new List<Texture2D>();

        public float myElapsedTime;

        public float myAngle;

        /// <summary>
        /// Parallel list with myAttachedObjectsOffsets: Resolve reads both at the same index, so
        /// entries must be added and removed in pairs or the indexing goes out of step.
        /// </summary>
        public List<GameObject> myAttachedObjects = new List<GameObject>();
        public List<Vector3> myAttachedObjectsOffsets = new List<Vector3>();

        /// <summary>
        /// Parallel to myAttachedTriggerOffsets in the same way; Resolve recentres each trigger
        /// sphere at the object's position plus the offset at the matching index.
        /// </summary>
        public List<AreaTrigger> myAttachedTriggers = new List<AreaTrigger>();
        public List<Vector3> myAttachedTriggerOffsets = new List<Vector3>();

        /// <summary>
        /// Queued by AddInput, read by ResolveInputs and emptied at the start of Resolve and
        /// FastResolve.
        /// </summary>
        public List<GameObjectInputForce> myInputForces = new List<GameObjectInputForce>();
        public List<GameObjectInputPosition> myInputPositions = new List<GameObjectInputPosition>();

        public Player.Player myPlayer;

        private bool myHasMovedFlag = false;
        public bool myIsControlled = false;

        public bool myLockedInTime = false;

        /// <summary>
        /// Positions captured at the start and end of ResolveInputs, bracketing whatever the
        /// decorator and inputs did in that call.
        /// </summary>
        public Vector3 myOldPos;
        public Vector3 myNewPos;

        /// <summary>
        /// Backing store for myPosition; movement code writes here directly to avoid raising the
        /// moved flag when it is not wanted.
        /// </summary>
        private Vector3 myInternalPosition = new Vector3();
        private MovementDecorators myDecorater = null;
        private Tracker myTracker = null;

        public void SetInstance(Instance aInstance) { myInstance = aInstance; }
        public Instance GetInstance() { return myInstance; }

        /// <summary>
        /// Only one decorator is held, so a later call replaces the earlier one; a Tracker
        /// decorator is also kept typed so ResolveInputs can retarget it, and the object is added
        /// to the root game object list.
        /// </summary>
        public void AddDecorater(MovementDecorators aDecorater)
        {
            myDecorater = aDecorater;
            myTracker = myDecorater as Tracker;
            Root.Instance.myGameObjects.myGameObjects.Add(this);
        }
        /// <summary>
        /// Signed heading change from the last UpdateAngle call; Resolve doubles it as the third
        /// argument of the running animation.
        /// </summary>
        public float angleDiff;

        public void AddImage(Texture2D aImage)
        {
            myImages.Add(aImage);
        }

        /// <summary>
        /// Keeps the component for later PlayAnimation and ReverseAnimation calls and, when it has
        /// a default sound, starts it at the current position and keeps the returned instance so
        /// those calls can stop it.
        /// </summary>
        public void SetAudio(AudioComponent aComponent)
        {
            myAudioComponent = aComponent;

            if(myAudioComponent.GetDefaultSound() != null)
                myAudioInstance =  Root.Instance.myAudioManager.PlaySound3D(myAudioComponent.GetDefaultSound(), myPosition);
        }

        

        /// <summary>
        /// Decorator runs first, then inputs: a queued position input wins over forces and only the
        /// first one is used. Forces are summed, e.g. (1,0,0) plus (0,0,2) gives (1,0,2), and sent
        /// to the command handler with elapsed time aElapsedFrame times the frame time. Finally the
        /// mesh instance is moved at once so collision sees the new position before Resolve.
        /// </summary>
        public void ResolveInputs(int aElapsedFrame)
        {
            myOldPos = myPosition;


            // decorate before input
            if (myDecorater != null)
            {
                if (myTracker != null)
                {
                    // Retargeted on every call so the tracker follows whichever avatar the in-game
                    // player currently has.
                    myTracker.SetTrackingObject(Root.Instance.myCommandHandler.myIngamePlayer.myPlayerAvatar.myAvatar);
                }
                myDecorater.Update(aElapsedFrame, myInstance);
            }

            if (myInputPositions.Count > 0)
            {
                // Assigning through the setter marks the object as moved for Resolve.
                myPosition = myInputPositions[0].myPosition;
                mysIsAirBoundFlag = myInputPositions[0].myIsInAirFlag;
            }
            else if (myInputForces.Count > 0)
            {
                Vector3 direction = Vector3.Zero;
                // Cleared first so the object is airborne only if at least one queued force
                // carries the in-air flag.
                mysIsAirBoundFlag = false;
                for (int ii = 0; ii < myInputForces.Count; ++ii)
                {
                    direction += myInputForces[ii].myVelocity;
                    if (myInputForces[ii].myIsInAirFlag)
                        mysIsAirBoundFlag = true;
                }
                Root.Instance.myCommandHandler.MoveGameObject(myName, direction,true,aElapsedFrame * Common.Root.Instance.myFrameTime);
            }

            // Uncontrolled objects keep their existing rotation and only get a new translation;
            // controlled ones have their rotation rebuilt from myAngle. The old translation is
            // passed to MoveGetY together with the updated instance.
            if (myMeshDataInstance != null)
            {
                if (!myIsControlled)
                {
                    Matrix orientation = myMeshDataInstance.myOrientation;
                    Vector3 oldTranslation = myMeshDataInstance.myOrientation.Translation;
                    orientation.M41 = myInternalPosition.X;
                    orientation.M42 = myInternalPosition.Y;
                    orientation.M43 = myInternalPosition.Z;
                    myMeshDataInstance.myOrientation = orientation;
                    Root.Instance.myMap.MoveGetY(myMeshDataInstance, oldTranslation);
                }
                else
                {
                    Matrix orientation = Matrix.CreateRotationY(myAngle);
                    Vector3 oldTranslation = myMeshDataInstance.myOrientation.Translation;
                    orientation.M41 = myInternalPosition.X;
                    orientation.M42 = myInternalPosition.Y;
                    orientation.M43 = myInternalPosition.Z;
                    myMeshDataInstance.myOrientation = orientation;
                    Root.Instance.myMap.MoveGetY(myMeshDataInstance, oldTranslation);
                }
            }

            myNewPos = myPosition;
        }

        /// <summary>
        /// Registration as dynamic happens before queuing so the object is included in the next
        /// round of input resolution.
        /// </summary>
        public void AddInput(GameObjectInputForce aInput)
        {
            Root.Instance.myGameObjects.AddDynamic(this);
            myInputForces.Add(aInput);
        }

        public void AddInput(GameObjectInputPosition aInput)
        {
            Root.Instance.myGameObjects.AddDynamic(this);
            myInputPositions.Add(aInput);
        }

        public bool IsAttached()
        {
            return myIsAttached;
        }

        public void Attach()
        {
            myIsAttached = true;
            if (myMeshDataInstance != null)
            {
                myMeshDataInstance.myIsAttached = true;
            }
        }

        /// <summary>
        /// Bounding-sphere overlap test; false when either object has no scene Instance.
        /// </summary>
        public bool IsColliding(GameObject aGameObject)
        {
            if (myInstance != null && aGameObject.myInstance != null && myInstance.myCurrentSphere.Intersects(aGameObject.myInstance.myCurrentSphere))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a default, empty box when there is no scene Instance.
        /// </summary>
        public BoundingBox GetBoundingBox()
        {
            if (myInstance != null)
            {
                return myInstance.myCurrentBox;
            }
            return new BoundingBox();
        }

        /// <summary>
        /// Returns a default sphere when there is no scene Instance.
        /// </summary>
        public BoundingSphere GetBoundingSphere()
        {
            if (myInstance != null)
            {
                return myInstance.myCurrentSphere;
            }
            return new BoundingSphere();
        }

        public bool Intersects(ref BoundingSphere aBoundingSphere)
        {
            if (myInstance != null && myInstance.myCurrentSphere.Intersects(aBoundingSphere))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Tests this object's bounding sphere, not its box, against the given box.
        /// </summary>
        public bool Intersects(ref BoundingBox aBoundingBox)
        {
            if (myInstance != null && myInstance.myCurrentSphere.Intersects(aBoundingBox))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// WrapAngle keeps the difference in [-pi, pi] so the blend turns the short way: from 3.0
        /// to -3.0 the raw difference -6.0 wraps to about 0.283, so the angle moves toward 3.283
        /// instead of back through zero.
        /// </summary>
        float LerpAngle(float start, float end, float scale)
        {
            float change = MathHelper.WrapAngle(end - start);
            return MathHelper.Lerp(start, start + change, scale);
        }

        /// <summary>
        /// Heading is atan2(-x, -z) of the normalised XZ direction, which is the Y rotation that
        /// turns Vector3.Forward into that direction; (0,0,-1) gives 0 and (-1,0,0) gives pi/2.
        /// angleDiff gets the absolute wrapped difference, negated when the rotated current heading
        /// points toward the wish, and negated again for negative time. myAngle blends by |time|
        /// times 10, so 0.05 moves halfway. Zero horizontal input leaves everything unchanged and
        /// avoids normalising a zero vector.
        /// </summary>
        public void UpdateAngle(Vector3 aMovementDirection, float aElapsedTime)
        {
            if (aMovementDirection.X * aMovementDirection.X + aMovementDirection.Z * aMovementDirection.Z != 0)
            {
                aMovementDirection = Vector3.Normalize(aMovementDirection);
                float angle = (float)Math.Atan2(-aMovementDirection.X, -aMovementDirection.Z);

                angleDiff = Math.Abs(MathHelper.WrapAngle(angle - myAngle));

                Vector3 wishDir = Vector3.TransformNormal(Vector3.Forward, Matrix.CreateRotationY(angle));
                Vector3 now = Vector3.TransformNormal(Vector3.Forward, Matrix.CreateRotationY(myAngle));
                Vector3 rotNow = Vector3.TransformNormal(now, Matrix.CreateRotationY(MathHelper.PiOver2));

                if (Vector3.Dot(rotNow, wishDir) > 0)
                    angleDiff = -angleDiff;
                if (aElapsedTime < 0)
                    angleDiff = -angleDiff;
                myAngle = LerpAngle(myAngle, angle, Math.Abs(aElapsedTime) * 10f);
            }
        }
        /// <summary>
        /// Same heading formula as UpdateAngle but applied instantly, without blending or touching
        /// angleDiff.
        /// </summary>
        public void SetAngle(Vector3 aMovementDirection)
        {
            if (aMovementDirection.X * aMovementDirection.X + aMovementDirection.Z * aMovementDirection.Z != 0)
            {
                aMovementDirection = Vector3.Normalize(aMovementDirection);
                float angle = (float)Math.Atan2(-aMovementDirection.X, -aMovementDirection.Z);

                myAngle =angle;
            }
        }

        /// <summary>
        /// Runs after Move has applied the step, and either accepts it with Y set to the ground
        /// height or restores aOldPos. Grounded objects may step at most 0.6 up or 1.0 down: from Y
        /// 2.0, ground at 2.5 is accepted, 2.8 is refused, and 1.2 (0.8 down) is accepted.
        /// </summary>
        private void MoveControlled(ref Vector3 aMovementDirection, Vector3 aOldPos, float aElapsedTime)
        {
            if (aMovementDirection.LengthSquared() == 0)
            {
                return;
            }
            CollisionData colData = Root.Instance.myMap.myMeshData.GetYAtPosition(myInternalPosition);
            // This distance is treated as no ground under the point, so the whole step is undone.
            if (colData.Distance == -100000f)
            {
                myInternalPosition = aOldPos;
                return;
            }

            if (mysIsAirBoundFlag)
            {
                // Lands only when the object has sunk below the ground by less than 0.6; otherwise
                // it stays airborne with whatever Y Move produced.
                if (myInternalPosition.Y < colData.Distance && myInternalPosition.Y + 0.6 > colData.Distance)
                {
                    myInternalPosition.Y = colData.Distance;
                    mysIsAirBoundFlag = false;
                }
                myHasMovedFlag = true;
                return;
            }
            float fallingFactor = 1.0f;
            if (colData.Distance > aOldPos.Y)
            {
                fallingFactor = 0.6f;
            }

            if (Math.Abs(colData.Distance - aOldPos.Y) > fallingFactor)
            {
                myInternalPosition = aOldPos;
                return;
            }

            myInternalPosition.Y = colData.Distance;
            myHasMovedFlag = true;
        }

        /// <summary>
        /// Adds a minimap marker at the sphere centre, choosing a frame from animation progress:
        /// with 5 images at half progress, 0.5 * 4 + 0.25 = 2.25 gives index 2. Needs a scene
        /// Instance and at least one image.
        /// </summary>
        public void GetMarker()
        {
            if (GetAnimationLength() == 0)
            {
                Root.Instance.myMinimapHandler.AddMarker(myImages[0], myInstance.myCurrentSphere.Center);
            }
            else
            {
                Root.Instance.myMinimapHandler.AddMarker(myImages[(int)((GetAnimationTimeStamp() / GetAnimationLength())*(myImages.Count-1)+0.25)], myInstance.myCurrentSphere.Center);
            }
            
        }

        /// <summary>
        /// Integrates position as direction times time, e.g. (2,0,0) over 0.5 adds 1 to X; Y is
        /// integrated too, and for controlled objects MoveControlled then replaces it with ground
        /// height or reverts the step.
        /// </summary>
        public void Move(ref Vector3 aMovementDirection, Vector3 aInputDirection, bool asIsInAirFlag, float aElapsedTime)
        {
            mysIsAirBoundFlag = asIsInAirFlag;
            Vector3 oldPos = myInternalPosition;
            myInternalPosition += aMovementDirection * aElapsedTime;
            myInputDirection = aInputDirection;
            if (myIsControlled)
            {
                MoveControlled(ref aMovementDirection, oldPos, aElapsedTime);
            }
            else
            {
                myHasMovedFlag = true;
            }
           
        }

        /// <summary>
        /// Lighter version of Resolve: clears inputs, snaps to ground and moves only the avatar,
        /// skipping animation choice, the scene and mesh instances and attached objects. The avatar
        /// is left alone when its translation already matches within 0.0001 on every axis, and only
        /// that branch clears the moved flag.
        /// </summary>
        public bool FastResolve(float aElapsedTime)
        {
            myInputPositions.Clear();
            myInputForces.Clear();
            myElapsedTime = aElapsedTime;
            // Ground snapping is skipped while airborne and while the segment handler is in
            // time-edit mode.
            if (myHasMovedFlag && !mysIsAirBoundFlag && !Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode)
            {
                myInternalPosition.Y = Root.Instance.myMap.myMeshData.GetYAtPosition(myInternalPosition).Distance;
            }
            if (myAvatarInstance != null)
            {
                Matrix orientation = myAvatarInstance.GetOrientation();
                if (Math.Abs(orientation.M41 - myInternalPosition.X) < 0.0001f && Math.Abs(orientation.M42 - myInternalPosition.Y) < 0.0001f && Math.Abs(orientation.M43 - myInternalPosition.Z) < 0.0001f)
                {
                    myHasMovedFlag = false;
                    return true;
                }
                orientation.M41 = myInternalPosition.X;
                orientation.M42 = myInternalPosition.Y;
                orientation.M43 = myInternalPosition.Z;

                myAvatarInstance.Move(orientation);
            }
            return true;
        }

        /// <summary>
        /// Clears inputs, snaps to ground, chooses the avatar animation, then, if the object moved,
        /// rebuilds orientations for every present view; otherwise it only refreshes rotation and
        /// translation. Attached objects and triggers are repositioned in both cases, and the
        /// result is always true.
        /// </summary>
        public bool Resolve(float aElapsedTime)
        {
            myInputPositions.Clear();
            myInputForces.Clear();
            myElapsedTime = aElapsedTime;
            if (myHasMovedFlag && !mysIsAirBoundFlag && !Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode)
            {
                myInternalPosition.Y = Root.Instance.myMap.myMeshData.GetYAtPosition(myInternalPosition).Distance;
            }


            if (myAvatarInstance != null)
            {
                // Animation choice by input length: e.g. 3 plays animation 1 at 3 / 1.5 / 1.05 ≈
                // 1.90, 6 plays animation 5 at min(6,5) / 1.75 / 1.05 ≈ 2.72 with the turn amount,
                // and 0.2 or less plays idle animation 0.
                if (mysIsAirBoundFlag)
                {
                    myAvatarInstance.SetAnimation(3, 2, 0, false);
                }
                else if (myInputDirection.Length() > 0.2f)
                {
                    if (myInputDirection.Length() < 5)
                        myAvatarInstance.SetAnimation(1, myInputDirection.Length() / 1.5f/1.05f, 0, true);
                    else
                        myAvatarInstance.SetAnimation(5, Math.Min(myInputDirection.Length(),5f) / 1.75f / 1.05f, angleDiff*2, true);
                }
                else
                {
                    myAvatarInstance.SetAnimation(0, 2, 0, true);
                }
            }




            if (myHasMovedFlag)
            {
                // Cleared before the updates below so the same movement is not applied again on
                // the next Resolve.
                myHasMovedFlag = false;
                if (myInstance != null)
                {
                    if (!myIsControlled)
                    {
                        Matrix orientation = myInstance.myOrientation;
                        orientation.M41 = myInternalPosition.X;
                        orientation.M42 = myInternalPosition.Y;
                        orientation.M43 = myInternalPosition.Z;
                        myInstance.Move(ref orientation);
                    }
                    else
                    {
                        Matrix orientation = Matrix.CreateRotationY(myAngle);
                        orientation.M41 = myInternalPosition.X;
                        orientation.M42 = myInternalPosition.Y;
                        orientation.M43 = myInternalPosition.Z;
                        myInstance.Move(ref orientation);
                    }
                    
                }
                if (myAvatarInstance != null)
                {
                    Matrix orientation = Matrix.CreateRotationY(myAngle);
                    orientation.M41 = myInternalPosition.X;
                    // Avatar height eases a quarter of the way to the target per call, e.g. from 0
                    // toward 4 gives 1, smoothing steps on uneven ground.
                    orientation.M42 = MathHelper.Lerp(myAvatarInstance.GetOrientation().M42, myInternalPosition.Y, 0.25f);
                    orientation.M43 = myInternalPosition.Z;

                    myAvatarInstance.Move(orientation);
                }

                if (myMeshDataInstance != null)
                {
                    // Marked dynamic once it has moved through Resolve.
                    myMeshDataInstance.myIsDynamic = true;
                    if (!myIsControlled)
                    {
                        float oldY = myMeshDataInstance.myOrientation.M42;
                        Matrix orientation = myMeshDataInstance.myOrientation;
                        Vector3 oldTranslation = myMeshDataInstance.myOrientation.Translation;
                        orientation.M41 = myInternalPosition.X;
                        orientation.M42 = myInternalPosition.Y;
                        orientation.M43 = myInternalPosition.Z;
                        myMeshDataInstance.myOrientation = orientation;
                        Root.Instance.myMap.MoveGetY(myMeshDataInstance, oldTranslation);
                    }
                    else
                    {
                        Matrix orientation = Matrix.CreateRotationY(myAngle);
                        Vector3 oldTranslation = myMeshDataInstance.myOrientation.Translation;
                        orientation.M41 = myInternalPosition.X;
                        orientation.M42 = myInternalPosition.Y;
                        orientation.M43 = myInternalPosition.Z;
                        myMeshDataInstance.myOrientation = orientation;
                        Root.Instance.myMap.MoveGetY(myMeshDataInstance,oldTranslation);
                    }
                }

                
                
            }
            else
            {
                // Without movement the avatar still gets the current heading and continues easing
                // its height, and the mesh orientation is updated in place without calling
                // MoveGetY.
                if (myAvatarInstance != null)
                {
                    myAvatarInstance.SetOrientation(Matrix.CreateRotationY(myAngle));
                    myAvatarInstance.SetPosition(new Vector3(myInternalPosition.X, MathHelper.Lerp(myAvatarInstance.GetOrientation().M42, myInternalPosition.Y, 0.25f), myInternalPosition.Z));
                }
                if (myMeshDataInstance != null)
                {
                    if (myIsControlled)
                        myMeshDataInstance.myOrientation = Matrix.CreateRotationY(myAngle);
                    myMeshDataInstance.myOrientation.M41 = myInternalPosition.X;
                    myMeshDataInstance.myOrientation.M42 = myInternalPosition.Y;
                    myMeshDataInstance.myOrientation.M43 = myInternalPosition.Z;
                }
            }

            for (int ii = 0; ii < myAttachedObjects.Count; ++ii)
            {
                // Assigning through the setter flags each attached object as moved, and
                // registering it as dynamic ensures it is resolved too.
                myAttachedObjects[ii].myPosition = myPosition + myAttachedObjectsOffsets[ii];
                Root.Instance.myGameObjects.AddDynamic(myAttachedObjects[ii]);
            }

            for (int ii = 0; ii < myAttachedTriggers.Count; ++ii)
            {
                // Trigger spheres follow the object at their fixed offsets.
                myAttachedTriggers[ii].myBoundingSphere.Center = myPosition + myAttachedTriggerOffsets[ii];
            }

            return true;
        }

        /// <summary>
        /// Sets the avatar's rotation and eased position the same way Resolve's unmoved branch
        /// does, without checking the moved flag.
        /// </summary>
        public void ForceStart()
        {
            if (myAvatarInstance != null)
            {
                myAvatarInstance.SetOrientation(Matrix.CreateRotationY(myAngle));
                myAvatarInstance.SetPosition(new Vector3(myInternalPosition.X, MathHelper.Lerp(myAvatarInstance.GetOrientation().M42, myInternalPosition.Y, 0.25f), myInternalPosition.Z));
            }
        }

        /// <summary>
        /// Registers for animation updates unless the scene Instance has a light animation, starts
        /// both instances from time 0 and restarts the component sound from the beginning, stopping
        /// any sound still playing first.
        /// </summary>
        public void PlayAnimation()
        {
            if (myInstance != null && !myInstance.myHasLightAniamtion)
            {
                Root.Instance.myGameObjects.AddAnimated(this);
            }

            if (myInstance != null)
            {
                myInstance.PlayAnimation(0, 0.0f, 1.0f);
            }

            if (myMeshDataInstance != null)
            {
                myMeshDataInstance.PlayAnimation();
            }

            if (myAudioComponent != null)
            {
                if (myAudioInstance != null)
                {
                    if (myAudioInstance.IsPlaying())
                        myAudioInstance.Stop();
                    
                }
                myAudioInstance = Root.Instance.myAudioManager.PlaySound3D(myAudioComponent.GetSound(true, 0), myPosition);
            }
        }

        /// <summary>
        /// Same registration and instance calls as PlayAnimation but with a start time, parameter
        /// and direction; sound is not touched.
        /// </summary>
        public void PlayAnimation(float aStartTime, float aParameter, bool aIsReversedFlag)
        {
            if (myInstance != null &&!myInstance.myHasLightAniamtion)
            {
                Root.Instance.myGameObjects.AddAnimated(this);
            }

            if (myInstance != null)
            {
                myInstance.PlayAnimation(aStartTime, aIsReversedFlag, 0, aParameter, 1.0f);
            }

            if (myMeshDataInstance != null)
            {
                myMeshDataInstance.PlayAnimation(aStartTime, aIsReversedFlag);
            }
        }

        /// <summary>
        /// The scene Instance takes priority over the mesh instance; 0 when neither exists.
        /// </summary>
        public float GetAnimationTimeStamp()
        {
            if (myInstance != null)
            {
                return myInstance.GetAnimationTimeStamp();
            }
            else if (myMeshDataInstance != null)
            {
                return myMeshDataInstance.GetAnimationTimeStamp();
            }
            return 0.0f;
        }
        public float GetAnimationLength()
        {
            if (myInstance != null)
            {
                return myInstance.GetAnimationLength();
            }
            else if (myMeshDataInstance != null)
            {
                return myMeshDataInstance.GetAnimationLength();
            }
            return 0;
        }

        /// <summary>
        /// Only the scene Instance is consulted; mesh-only objects report false.
        /// </summary>
        public bool IsAnimated()
        {
            if (myInstance != null && myInstance.IsAnimated())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers for animation updates unconditionally, unlike PlayAnimation, reverses both
        /// instances and restarts the sound chosen for reverse playback.
        /// </summary>
        public void ReverseAnimation()
        {
            Root.Instance.myGameObjects.AddAnimated(this);

            if (myInstance != null)
            {
                myInstance.ReverseAnimation(0, 1.0f);
            }

            if (myMeshDataInstance != null)
            {
                myMeshDataInstance.ReverseAnimation();
            }

            if (myAudioComponent != null)
            {
                if (myAudioInstance != null)
                {
                    myAudioInstance.IsPlaying();
                    myAudioInstance.Stop();
                }
                // The sound is picked by current progress, timestamp divided by length, so the
                // reverse cue can match how far the animation had run.
                myAudioInstance = Root.Instance.myAudioManager.PlaySound3D(myAudioComponent.GetSound(false, GetAnimationTimeStamp() / GetAnimationLength()), myPosition);
            }
        }
    }
}
