/*
 * Drives moving platforms and rotating parts of scene instances for a level. PlatformContainer
 * loads platform data and areas, builds one PlatformInstance per entry, and on each Update
 * advances every platform and every active RotationInstance. A PlatformInstance moves its game
 * object by adding its velocity as an input each frame while inside its area. At the area edge it
 * stops, reverses or warps back, and it keeps a looping 3D sound on the object. Rotations are
 * started and stopped by instance and child name and advance a current value between a minimum and
 * maximum. When a non-looping rotation reaches its limit, the stop is reported through the command
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using EuphoriaGame.GameObjects;
using Nemesis3D;
using Nemesis3D.Enviromental;
using Common;
using EuphoriaGame.Audio;


namespace EuphoriaGame
{
    /// <summary>
    /// Binds one PlatformData entry to its scene entity and moves it along one axis at a fixed
    /// speed while started.
    /// </summary>
    public class PlatformInstance
    {


        public PlatformData myPlatFormData;
        public GameObject_Entity myGameObject;

        /// <summary>
        /// Velocity in world units per second; Update predicts the next position as this times the
        /// elapsed seconds. Zero while stopped.
        /// </summary>
        Vector3 myMovementVector = Vector3.Zero;

        bool myIsMovingFlag;

        public Vector3 GetVelocity()
        {
            return myMovementVector;
        }

        AudioInstance myAudioInstance = null;

        /// <summary>
        /// Looks up the entity by platform ID, marks its render instance dynamic and re-adds it to
        /// the scene wrapped with its environment. It then links the attached objects and triggers,
        /// recording each one's offset from the platform position at load time.
        /// </summary>
        public PlatformInstance(PlatformData aPlatFormData)
        {
            myPlatFormData = aPlatFormData;

            myGameObject = Root.Instance.myEntities.GetEntity(myPlatFormData.myPlatformID);
            myGameObject.GetInstance().myIsDynamic = true;
            Nemesis3D.Core.Instance.myLogicRenderer.myScene.RemoveInstance(myGameObject.GetInstance());
            Nemesis3D.Core.Instance.myLogicRenderer.myScene.myInstanceList.Add(
                new EnvInstance(myGameObject.GetInstance(),
                Core.Instance.myCurrentScene.myEnviroments.GetEnv(myGameObject.GetInstance())));
            myGameObject.myMeshDataInstance.myName = myPlatFormData.myPlatformID;


            myMovementVector = Vector3.Zero;


            for (int i = 0; i < myPlatFormData.myAttachedObjects.Count; i++)
            {
                // Uses a direct cast, so an entity that is not a GameObject throws here.
                myGameObject.myAttachedObjects.Add((GameObject)Root.Instance.myEntities.GetEntity(myPlatFormData.myAttachedObjects[i]));


                // Index i refers to the object just added only when the entity's attached list
                // started empty; this keeps objects and offsets paired by position.
                myGameObject.myAttachedObjectsOffsets.Add(myGameObject.myAttachedObjects[i].myPosition - myGameObject.myPosition);

                myGameObject.myAttachedObjects[i].Attach();

            }

            for (int i = 0; i < myPlatFormData.myAttachedTriggers.Count; i++)
            {
                // Cast with as, so a trigger that is not an AreaTrigger is stored as null.
                myGameObject.myAttachedTriggers.Add(Common.Root.Instance.myTriggerDictionary.GetTrigger(myPlatFormData.myAttachedTriggers[i]) as Common.Triggers.AreaTrigger);


                // Trigger offsets are measured from the bounding sphere centre.
                myGameObject.myAttachedTriggerOffsets.Add(myGameObject.myAttachedTriggers[i].myBoundingSphere.Center - myGameObject.myPosition);

            }

        }

        /// <summary>
        /// Sets the direction from myDirection, marks the platform moving and starts the looped
        /// platform sound at its current position.
        /// </summary>
        public void Start()
        {
            myGameObject.myMeshDataInstance.myName = myPlatFormData.myPlatformID;
            myIsMovingFlag = true;
            SetMovementVector();

            myAudioInstance = Root.Instance.myAudioManager.PlaySound3D("Platform Looped", myGameObject.myPosition);


        }

        public bool IsMoving()
        {
            return myIsMovingFlag;
        }



        /// <summary>
        /// Zeroes the velocity and stops the looped sound; while the flag is false, Update sends a
        /// zero move each frame.
        /// </summary>
        public void Stop()
        {
            myMovementVector = Vector3.Zero;
            myIsMovingFlag = false;
            if (myAudioInstance != null) myAudioInstance.Stop();
            myAudioInstance = null;
        }
        /// <summary>
        /// Maps myDirection 0 to 23 in blocks of six per speed: 0-5 at 1.5, 6-11 at 1, 12-17 at
        /// 2.25 and 18-23 at 3.25 units per second. Each block is ordered -Z, +X, +Z, -X, +Y, -Y,
        /// so 14 is 12 + 2 and gives +Z at 2.25. Any other value leaves the current vector
        /// unchanged.
        /// </summary>
        private void SetMovementVector()
        {
            if (myPlatFormData.myDirection == 0)
            {
                myMovementVector = -Vector3.UnitZ * 1.5f;
            }


            if (myPlatFormData.myDirection == 1)
            {
                myMovementVector = Vector3.UnitX * 1.5f;
            }


            if (myPlatFormData.myDirection == 2)
            {
                myMovementVector = Vector3.UnitZ * 1.5f;
            }


            if (myPlatFormData.myDirection == 3)
            {
                myMovementVector = -Vector3.UnitX * 1.5f;
            }


            if (myPlatFormData.myDirection == 4)
            {
                myMovementVector = Vector3.UnitY * 1.5f;
            }


            if (myPlatFormData.myDirection == 5) myMovementVector = -Vector3.UnitY * 1.5f;






            if (myPlatFormData.myDirection == 6)
            {
                myMovementVector = -Vector3.UnitZ * 1f;
            }


            if (myPlatFormData.myDirection == 7)
            {
                myMovementVector = Vector3.UnitX * 1f;
            }


            if (myPlatFormData.myDirection == 8)
            {
                myMovementVector = Vector3.UnitZ * 1f;
            }


            if (myPlatFormData.myDirection == 9)
            {
                myMovementVector = -Vector3.UnitX * 1f;
            }


            if (myPlatFormData.myDirection == 10)
            {
                myMovementVector = Vector3.UnitY * 1f;
            }


            if (myPlatFormData.myDirection == 11) myMovementVector = -Vector3.UnitY * 1f;





            if (myPlatFormData.myDirection == 12)
            {
                myMovementVector = -Vector3.UnitZ * 2.25f;
            }


            if (myPlatFormData.myDirection == 13)
            {
                myMovementVector = Vector3.UnitX * 2.25f;
            }


            if (myPlatFormData.myDirection == 14)
            {
                myMovementVector = Vector3.UnitZ * 2.25f;
            }


            if (myPlatFormData.myDirection == 15)
            {
                myMovementVector = -Vector3.UnitX * 2.25f;
            }


            if (myPlatFormData.myDirection == 16)
            {
                myMovementVector = Vector3.UnitY * 2.25f;
            }


            if (myPlatFormData.myDirection == 17) myMovementVector = -Vector3.UnitY * 2.25f;




            if (myPlatFormData.myDirection == 18)
            {
                myMovementVector = -Vector3.UnitZ * 3.25f;
            }


            if (myPlatFormData.myDirection == 19)
            {
                myMovementVector = Vector3.UnitX * 3.25f;
            }


            if (myPlatFormData.myDirection == 20)
            {
                myMovementVector = Vector3.UnitZ * 3.25f;
            }


            if (myPlatFormData.myDirection == 21)
            {
                myMovementVector = -Vector3.UnitX * 3.25f;
            }


            if (myPlatFormData.myDirection == 22)
            {
                myMovementVector = Vector3.UnitY * 3.25f;
            }


            if (myPlatFormData.myDirection == 23) myMovementVector = -Vector3.UnitY * 3.25f;
        }


        /// <summary>
        /// With doMovement true, it moves a started platform. With doMovement false, it only keeps
        /// a looping direction in step without pushing the object. Either way, the step is checked
        /// by predicting the next position and asking the platform data whether it is still inside
        /// the area.
        /// </summary>
        public void Update(float aElapsedTime, bool doMovement)
        {


            if (doMovement)
            {


                // A stopped platform still sends a zero move each frame and returns before the
                // sound handling below.
                if (!myIsMovingFlag)
                {
                    Root.Instance.myCommandHandler.MoveGameObject(myPlatFormData.myPlatformID, Vector3.Zero, true, aElapsedTime);
                    return;
                }


                //Am I in my area?
                //Yes -> MoveFoward
                //No
                //  Am I loop
                //  Yes -> Move Back
                //

                Vector3 oldPos = myGameObject.myPosition;
                // This predicted position is used only for the area test; the actual motion comes
                // from the input added at the end.
                Vector3 pos = oldPos + myMovementVector * aElapsedTime;

                if (!myPlatFormData.Inside(pos, myMovementVector))
                {

                    //Am I loop?
                    if (myPlatFormData.myIsLoopingFlag == false)
                    {
                        //I am not looping, so I stop moving

                        if (doMovement)
                        {
                            // Reaching the edge of a non-looping area clears the moving flag and
                            // reports the stop by event name, so nothing is pushed this frame.
                            myIsMovingFlag = false;

                            //Now I have to tell it to the CommandHandler!
                            Root.Instance.myCommandHandler.StopPlatformMovement(myPlatFormData.myPlatformEventName);
                            return;
                        }
                    }
                    else
                    {

                        // Warping snaps each moving axis back to the opposite end of the area: a
                        // positive velocity jumps to the minimum, a negative one to the maximum.
                        if (myPlatFormData.myIsWarpingFlag)
                        {
                            float speed = 0f;

                            if (myMovementVector.X > 0.0f)
                            {
                                pos.X = myPlatFormData.MinX();
                                speed = pos.X - oldPos.X;
                            }

                            if (myMovementVector.Y > 0.0f)
                            {
                                pos.Y = myPlatFormData.MinY();
                                speed = pos.Y - oldPos.Y;
                            }

                            if (myMovementVector.Z > 0.0f)
                            {
                                pos.Z = myPlatFormData.MinZ();
                                speed = pos.Z - oldPos.Z;
                            }

                            if (myMovementVector.X < 0.0f)
                            {
                                pos.X = myPlatFormData.MaxX();
                                speed = pos.X - oldPos.X;
                            }

                            if (myMovementVector.Y < 0.0f)
                            {
                                pos.Y = myPlatFormData.MaxY();
                                speed = pos.Y - oldPos.Y;
                            }

                            if (myMovementVector.Z < 0.0f)
                            {
                                pos.Z = myPlatFormData.MaxZ();
                                speed = pos.Z - oldPos.Z;
                            }

                            // Turns the jump distance into a speed that covers it in one frame.
                            // For example, heading +X from X 10 with MinX 0 and 0.02 seconds gives
                            // |0 - 10| / 0.02 = 500, pushed along -X.
                            speed = System.Math.Abs(speed) / aElapsedTime;

                            // The push goes against the normalised heading, and the method returns
                            // before the usual movement input and the sound update.
                            myGameObject.AddInput(new GameObjectInputForce(-Vector3.Normalize(myMovementVector) * speed, true, false, "ThePlatform"));
                            return;
                        }
                        else
                        {

                            // A looping, non-warping platform reverses; this frame adds no input,
                            // and the next frame moves the other way.
                            myMovementVector = -myMovementVector;
                            return;
                        }

                    }

                }
            }
            else
            {
                Vector3 oldPos = myGameObject.myPosition;
                Vector3 pos = oldPos + myMovementVector * aElapsedTime;

                if (!myPlatFormData.Inside(pos, myMovementVector))
                {

                    //Am I loop?
                    if (myPlatFormData.myIsLoopingFlag == true)
                    {
                        // Even without movement, the direction is reversed at the edge so looping
                        // platforms stay in step; non-looping ones keep their vector.
                        myMovementVector = -myMovementVector;
                        return;
                    }

                }
            }

            if (doMovement)
            {
                // The velocity is handed to the object as an input on every frame it stays inside
                // its area.
                myGameObject.AddInput(new GameObjectInputForce(myMovementVector, true, false, "ThePlatform"));
            }
            // Restarts the looped sound once it has finished and keeps its emitter at the platform
            // position, so the sound follows the platform.
            if (myAudioInstance != null)
            {
                if (!myAudioInstance.IsPlaying())
                {
                    myAudioInstance.Dispose();
                    myAudioInstance = Root.Instance.myAudioManager.PlaySound3D("Platform Looped", myGameObject.myPosition);
                }
                if (myAudioInstance != null)
                    myAudioInstance.myEmittor.Position = myGameObject.myPosition;
            }

        }
    }


    /// <summary>
    /// One active rotation of a named child part. It advances myRotTarget.myCurrentValue by the Y
    /// component of myRotation per second.
    /// </summary>
    public class RotationInstance
    {
        public Vector3 myRotation;
        public RotTarget myRotTarget;
        public AudioInstance myAudio;
        /// <summary>
        /// Returns true when a non-looping rotation reaches its limit while moving. On a looping
        /// target, overshooting a limit reflects the value back inside and flips the direction. On
        /// a non-looping target, the value clamps to the limit and the part rotates only the
        /// remainder.
        /// </summary>
        public bool Update(float aElapsedTime, bool doMovementFlag)
        {
            bool doStopFlag = false;
            float angleToRotate = aElapsedTime * myRotation.Y;

            // The previous value is clamped into the min to max range, so the angle sent below is
            // measured from a valid position.
            float oldValue = System.Math.Max(
                System.Math.Min(myRotTarget.myCurrentValue, myRotTarget.myMaxValue),
                myRotTarget.myMinValue);

            if (doMovementFlag)
            {
                myRotTarget.myCurrentValue += angleToRotate;
            }

            if (myRotTarget.myCurrentValue > myRotTarget.myMaxValue)
            {
                if (myRotTarget.myIsLooping)
                {
                    // Reflection example: with max 90, old 80 and a step of 15, the value reaches
                    // 95 and becomes 90 - 5 = 85. The part turns 85 - 80 = 5 this frame, and the
                    // next step goes the other way.
                    myRotTarget.myCurrentValue = myRotTarget.myMaxValue - (myRotTarget.myCurrentValue - myRotTarget.myMaxValue);
                    angleToRotate = myRotTarget.myCurrentValue - oldValue;

                    if (doMovementFlag)
                        myRotation = -myRotation;
                }
                else
                {
                    angleToRotate = myRotTarget.myCurrentValue - oldValue;

                    // Clamped remainder example: with max 90, old 85 and a step of 10, the part
                    // turns 5 and the value is pinned at 90.
                    angleToRotate = System.Math.Min(myRotTarget.myCurrentValue, myRotTarget.myMaxValue) - oldValue;
                    if (doMovementFlag)
                    {
                        doStopFlag = true;
                    }
                    myRotTarget.myCurrentValue = myRotTarget.myMaxValue;
                }
            }
            if (myRotTarget.myCurrentValue < myRotTarget.myMinValue)
            {
                if (myRotTarget.myIsLooping)
                {
                    // Mirror of the maximum case: overshooting below the minimum reflects upwards
                    // by the same amount.
                    myRotTarget.myCurrentValue = myRotTarget.myMinValue - (myRotTarget.myCurrentValue - myRotTarget.myMinValue);
                    angleToRotate = myRotTarget.myCurrentValue - oldValue;

                    if (doMovementFlag)
                        myRotation = -myRotation;
                }
                else
                {
                    angleToRotate = myRotTarget.myCurrentValue - oldValue;

                    angleToRotate = System.Math.Max(myRotTarget.myCurrentValue, myRotTarget.myMinValue) - oldValue;

                    if (doMovementFlag)
                    {
                        doStopFlag = true;
                    }
                    myRotTarget.myCurrentValue = myRotTarget.myMinValue;
                }
            }

            // Only the Y angle is sent, together with the target and current direction; without
            // movement nothing is rotated.
            if (doMovementFlag)
            {
                Root.Instance.myCommandHandler.RotateInstancePart(myRotTarget.myInstanceName, myRotTarget.myChildName, new Vector3(0.0f, angleToRotate, 0.0f), myRotTarget, myRotation);
            }
            return doStopFlag;
        }
    }

    /// <summary>
    /// Owns all platform and rotation instances of the loaded level and advances them together.
    /// </summary>
    public class PlatformContainer
    {
        /// <summary>
        /// Platforms keyed by event name for GetPlatform; Dictionary.Add throws if two entries
        /// share an event name.
        /// </summary>
        Dictionary<string, PlatformInstance> myPlatformInstances = new Dictionary<string, PlatformInstance>();

        /// <summary>
        /// The same platforms in load order, used for updating and debug drawing.
        /// </summary>
        List<PlatformInstance> myPlatformList = new List<PlatformInstance>();

        List<RotationInstance> myRotationInstances = new List<RotationInstance>();

        /// <summary>
        /// Refuses a second rotation for the same instance and child name and returns false.
        /// Otherwise it stores a new rotation and starts its rotate sound at aPosition when an
        /// audio manager exists.
        /// </summary>
        public bool StartRotation(RotTarget aRotTarget, Vector3 aRotation, Vector3 aPosition, bool aDelayFirstFrame = false)
        {

            for (int i = 0; i < myRotationInstances.Count; i++)
            {
                if (myRotationInstances[i].myRotTarget.myInstanceName == aRotTarget.myInstanceName && myRotationInstances[i].myRotTarget.myChildName == aRotTarget.myChildName)
                {
                    return false;
                }
            }
            RotationInstance rotInstance = new RotationInstance();
            rotInstance.myRotTarget = aRotTarget;
            rotInstance.myRotation = aRotation;
            if (Root.Instance.myAudioManager != null)
            {
                rotInstance.myAudio = Root.Instance.myAudioManager.PlaySound3D(aRotTarget.myRotateSound, aPosition);
            }
            else
            {
                rotInstance.myAudio = null;
            }

            myRotationInstances.Add(rotInstance);
            return true;

        }
        /// <summary>
        /// Stops the sound of the first rotation matching the instance and child name and removes
        /// it; returns false when none matches.
        /// </summary>
        public bool StopRotation(RotTarget aRotTarget)
        {

            for (int i = 0; i < myRotationInstances.Count; i++)
            {
                if (myRotationInstances[i].myRotTarget.myInstanceName == aRotTarget.myInstanceName && myRotationInstances[i].myRotTarget.myChildName == aRotTarget.myChildName)
                {
                    if (myRotationInstances[i].myAudio != null) myRotationInstances[i].myAudio.Stop();
                    myRotationInstances.RemoveAt(i);

                    return true;

                }
            }


            return false;
        }

        /// <summary>
        /// Returns null when no rotation for that instance and child is active.
        /// </summary>
        public RotationInstance GetRotInstance(RotTarget aRotTarget)
        {
            for (int i = 0; i < myRotationInstances.Count; i++)
            {
                if (myRotationInstances[i].myRotTarget.myInstanceName == aRotTarget.myInstanceName && myRotationInstances[i].myRotTarget.myChildName == aRotTarget.myChildName)
                {
                    return myRotationInstances[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up by event name; TryGetValue leaves null when the name is absent.
        /// </summary>
        public PlatformInstance GetPlatform(string aName)
        {


            PlatformInstance rtn = null;
            myPlatformInstances.TryGetValue(aName, out rtn);



            return rtn;
        }


        /// <summary>
        /// Matches by platform ID rather than event name and sums the velocities of all matching
        /// platforms, giving zero when none match.
        /// </summary>
        public Vector3 GetPlatformVector(string aName)
        {

            Vector3 rtn = Vector3.Zero;





            foreach (var value in myPlatformInstances.Values)
            {

                if (value.myPlatFormData.myPlatformID == aName)
                {
                    rtn += value.GetVelocity();
                }
            }



            return rtn;

        }

        public bool myIsRenderingDebug = false;

        public PlatformContainer()
        {
        }

        public void Update(float aElapsedTime, bool aDoMovementFlag)
        {



            for (int i = 0; i < myPlatformList.Count; i++)
            {

                myPlatformList[i].Update(aElapsedTime, aDoMovementFlag);

            }


            // Walks backwards so that entries removed while the loop runs do not shift the ones
            // still to visit.
            for (int i = myRotationInstances.Count - 1; i >= 0; i--)
            {

                if (myRotationInstances[i].Update(aElapsedTime, aDoMovementFlag))
                {


                    // A positive Y rotation ends with StopRotateCCW, otherwise with StopRotateCW,
                    // keyed by instance name only.
                    if (myRotationInstances[i].myRotation.Y > 0.0f)
                    {
                        Root.Instance.myCommandHandler.StopRotateCCW(myRotationInstances[i].myRotTarget.myInstanceName);
                    }
                    else
                    {
                        Root.Instance.myCommandHandler.StopRotateCW(myRotationInstances[i].myRotTarget.myInstanceName);
                    }
                }
            }

            // When enabled, draws every area box of every platform in white.
            if (myIsRenderingDebug)
            {

                for (int i = 0; i < myPlatformList.Count; i++)
                {


                    for (int j = 0; j < myPlatformList[i].myPlatFormData.myArea.myAreas.Count; j++)
                    {



                        Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebug(new BoundingBox(
                            new Vector3(myPlatformList[i].myPlatFormData.myArea.myAreas[j].MinX,
                                myPlatformList[i].myPlatFormData.myArea.myAreas[j].MinY,
                                myPlatformList[i].myPlatFormData.myArea.myAreas[j].MinZ),
                                new Vector3(myPlatformList[i].myPlatFormData.myArea.myAreas[j].MaxX,
                                    myPlatformList[i].myPlatFormData.myArea.myAreas[j].MaxY,
                                myPlatformList[i].myPlatFormData.myArea.myAreas[j].MaxZ)), Matrix.Identity, Color.White.ToVector4());

                    }
                }

            }




        }

        /// <summary>
        /// Links each platform to its area by the myPlatformArea key and builds instances, adding
        /// to whatever is already loaded. A missing area key throws KeyNotFoundException, and areas
        /// are used as given without CorrectMinMax.
        /// </summary>
        public void LoadDatabase(PlatformDataList aDataBaseName, PlatformAreaDirctionary aAreaDataBaseName)
        {


            for (int i = 0; i < aAreaDataBaseName.myPlatforms.Count; i++)
            {
                PlatformArea area = aAreaDataBaseName.myPlatforms.Values.ElementAt(i);
            }


            for (int i = 0; i < aDataBaseName.myPlatforms.Count; i++)
            {
                aDataBaseName.myPlatforms[i].SetArea(aAreaDataBaseName.myPlatforms[aDataBaseName.myPlatforms[i].myPlatformArea]);



                PlatformInstance tempIns = new PlatformInstance(aDataBaseName.myPlatforms[i]);
                myPlatformInstances.Add(aDataBaseName.myPlatforms[i].myPlatformEventName, tempIns);
                myPlatformList.Add(tempIns);

            }

        }


        public void LoadDatabase(string aDataBaseName, string aAreaDataBaseName, Microsoft.Xna.Framework.Content.ContentManager aManager)
        {
            // Clears all platforms and rotations first, so an empty aDataBaseName leaves the
            // container empty.
            myPlatformInstances.Clear();
            myPlatformList.Clear();
            myRotationInstances.Clear();

            if (aDataBaseName.Length == 0)
                return;

            PlatformDataList loadedList = aManager.Load<PlatformDataList>(aDataBaseName);

            PlatformAreaDirctionary loadedAreaList = aManager.Load<PlatformAreaDirctionary>(aAreaDataBaseName);


            // CorrectMinMax is applied to every area before any platform is linked to it.
            for (int i = 0; i < loadedAreaList.myPlatforms.Count; i++)
            {

                PlatformArea area = loadedAreaList.myPlatforms.Values.ElementAt(i);

                area.CorrectMinMax();
            }
            for (int i = 0; i < loadedList.myPlatforms.Count; i++)
            {
                loadedList.myPlatforms[i].SetArea(loadedAreaList.myPlatforms[loadedList.myPlatforms[i].myPlatformArea]);

                PlatformInstance tempIns = new PlatformInstance(loadedList.myPlatforms[i]);
                myPlatformInstances.Add(loadedList.myPlatforms[i].myPlatformEventName, tempIns);
                myPlatformList.Add(tempIns);

            }

        }


    }
}
