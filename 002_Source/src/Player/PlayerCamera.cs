/*
 * A third-person camera that orbits a PlayerAvatar. Yaw and a clamped pitch give a view direction,
 * and the camera sits along it at a follow distance from a point 1.5 units above the ground under
 * the avatar. Each Update casts that ray against the map mesh, shortens the distance when geometry
 * is in the way, pulls closer near side walls and keeps the height above ground within limits. It
 * then eases the distance back toward 4.5 and feeds it to the depth-of-field settings. The
 * smoothed ground height, current distance and yaw carry over between frames.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using EuphoriaGame;
using Common;
#endregion

namespace EuphoriaGame.Player
{
    public class PlayerCamera
    {
        #region Fields

        /// <summary>
        /// Pitch limits in radians, -60° and 40°.
        /// </summary>
        private const float minXAngle = -1.0471976f;
        private const float maxXAngle = 0.69813174f;

        private const float IntersectionDistanceBuffer = 0.5f;
        private const float PushAwayDistance = 0.15f;
        private const float CollisionDistance = 4.5f;
        private const float PositionFollowFactor = 10.0f;
        private const float DirectionFollowFactor = 5.0f;

        private const float ObjectHeight = 1.5f;
        /// <summary>
        /// Rest distance that myCurrentFollowDist eases back to after collisions have shortened it.
        /// </summary>
        private const float myFollowDist = 4.5f;

        public CameraInstance myCameraInstance;

        PlayerAvatar myFollowObject;

        public float myOldGetY;

        private Vector3 myFollowAngle;
        public Vector3 myOldTargetPos;
        public Vector3 myOldFollowPos;
        /// <summary>
        /// Shrinks at once when the view is blocked and recovers slowly in Update, so it carries
        /// the collision state between frames.
        /// </summary>
        private float myCurrentFollowDist = myFollowDist;

        public float myRotation;
        public float myXAngle;
        public float myRotationChange;

        private float shouldTurn;

        private float lastFrameFollow = 3.6f;
        #endregion

        #region Methods

        /// <summary>
        /// Pitch builds up and is clamped; yaw is not wrapped here, but Update re-derives it from
        /// the placed camera each frame.
        /// </summary>
        public void Rotate(float aAngle, float aXAngle)
        {
            myRotationChange = aAngle;
            myXAngle += aXAngle;
            myXAngle = MathHelper.Clamp(myXAngle, minXAngle, maxXAngle);
            myRotation += aAngle;
        }

        public void SetAvatar(PlayerAvatar aFollowObject)
        {
            myFollowObject = aFollowObject;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Turns the camera to face along aStartDir, sampling the ground 0.5 above the avatar; it
        /// updates only myOldFollowPos, not the camera instance.
        /// </summary>
        public void SetDirection(Vector3 aStartDir)
        {
            myRotation = (float)(Math.Atan2(aStartDir.X, aStartDir.Z) - Math.PI);
            Vector3 followAngle = Vector3.TransformNormal(myFollowAngle, Matrix.CreateRotationY(myRotation));
            float posY = Root.Instance.myMap.myMeshData.GetYAtPosition(myFollowObject.myPosition + new Vector3(0.0f, 0.5f, 0.0f)).Distance;
            myOldFollowPos = new Vector3(myFollowObject.myPosition.X, posY, myFollowObject.myPosition.Z) + new Vector3(0.0f, ObjectHeight, 0.0f) + followAngle * myCurrentFollowDist;
        }

        /// <summary>
        /// The base direction (0, 0.225, 0.9) is normalized to a view about 14° above horizontal,
        /// behind the avatar on +Z before rotation.
        /// </summary>
        public PlayerCamera(PlayerAvatar aFollowObject)
        {
            myFollowAngle = new Vector3();
            myFollowAngle.X = 0.0f;
            myFollowAngle.Y = 0.225f;
            myFollowAngle.Z = 0.9f;
            myFollowAngle.Normalize();

            myRotation = 0.0f;
            myXAngle = 0.0f;
            myOldGetY = 0.0f;

            myFollowObject = aFollowObject;
            myOldTargetPos = aFollowObject.myPosition;
            myOldFollowPos = (aFollowObject.myPosition + new Vector3(0, ObjectHeight, 0) + myFollowAngle * myCurrentFollowDist);
            myCameraInstance = new CameraInstance(Camera.CreateLeftSideCamera(), Core.Instance.myDefaultViewPort);
            Core.Instance.myLogicRenderer.myScene.AddCameraInstance(myCameraInstance);
            Core.Instance.myLogicRenderer.myScene.SetActiveCamera(0);
            myCameraInstance.SetPosition(myOldFollowPos);
            myCameraInstance.LookAt(myOldTargetPos + new Vector3(0, ObjectHeight, 0));
            
            // Running 90 updates lets the smoothed ground height and follow distance settle, so
            // the first rendered frame does not show the camera easing in.
            for (int i = 0; i < 90; ++i)
                Update(Common.Root.Instance.myFrameTime);
        }

        #endregion

        #region Properties


        /// <summary>
        /// Both angles are wrapped to [-π, π] and the longer way round is replaced by the shorter;
        /// e.g. 3.0 and -3.0 differ by 6.0, giving 2π - 6.0 ≈ 0.283.
        /// </summary>
        public float AngleDist(float angle1, float angle2)
        {
            angle1 = MathHelper.WrapAngle(angle1);
            angle2 = MathHelper.WrapAngle(angle2);
            float angleDist = Math.Abs(angle1 - angle2);
            if (angleDist > Math.PI)
                return (float)(Math.PI*2 - angleDist);
            return angleDist;
        }

        /// <summary>
        /// The wrapped delta makes the lerp take the short way; e.g. start 3.0 and end -3.0 lerps
        /// toward 3.283, so the result can leave [-π, π].
        /// </summary>
        float LerpAngle(float start, float end, float scale)
        {
            float delta = MathHelper.WrapAngle(end - start);
            // Find the shortest distance (could be positive or negative)
            // Lerp along that shortest distance (will be continuous)
            return MathHelper.Lerp(start, start + delta, scale);
        }

        public bool Update(float aElapsedTime)
        {
            CollisionData coll = default(CollisionData);
            CollisionData sideColl = default(CollisionData);
            // Negative frame times are used by magnitude, so the smoothing below always moves
            // forward.
            aElapsedTime = (float)Math.Abs(aElapsedTime);
            Ray cameraRay;

            //Get our local watch angle
            Vector3 localFollowAngle = Vector3.TransformNormal(myFollowAngle, Matrix.CreateRotationX(myXAngle));
            localFollowAngle = Vector3.TransformNormal(localFollowAngle, Matrix.CreateRotationY(myRotation));
            Vector3 followPos = myFollowObject.myPosition;

            cameraRay.Direction = localFollowAngle;
            float rayY = Root.Instance.myMap.myMeshData.GetYAtPosition(followPos + new Vector3(0.0f, 0.5f, 0.0f)).Distance;
            // Ground height eases by the factor dt/0.5 (about 0.033 per frame at 60 fps) while
            // grounded, and is frozen in the air so the camera does not follow jumps.
            if (!myFollowObject.mysIsInAirFlag)
            {
                rayY = MathHelper.Lerp(myOldGetY, rayY, ((float)Math.Abs(aElapsedTime)) / 0.5f);
                myOldGetY = rayY;
            }
            else
            {
                rayY = myOldGetY;
            }
            cameraRay.Position = new Vector3(followPos.X, rayY, followPos.Z) + new Vector3(0, ObjectHeight, 0);
            Vector3 finalPos = new Vector3();
            Vector3 finalPosCollision = new Vector3();
            finalPos = new Vector3(followPos.X, rayY, followPos.Z) + new Vector3(0, ObjectHeight, 0);

            if (Root.Instance.myMap.myMeshData.RayIntersects(ref cameraRay, false, out coll))
            {
                // Keeps the camera 0.5 short of the hit surface; a hit closer than that is
                // replaced by a fixed 1/3 unit.
                coll.Distance = coll.Distance - IntersectionDistanceBuffer;
                if (coll.Distance < 0.0f)
                    coll.Distance = 0.33333334f;

                if (coll.Distance  < myCurrentFollowDist)
                {
                    finalPosCollision = cameraRay.Position + cameraRay.Direction * coll.Distance;

                    myCurrentFollowDist = Math.Min(myCurrentFollowDist, coll.Distance);

                    // Up to five passes probe along world +X and then -X. Each hit scales
                    // maxTryHard by 0.9, and a wall nearer than 0.15 multiplies the distance by
                    // it. If every pass hits, the distance ends near 0.9·0.81·0.729·0.656·0.590 ≈
                    // 0.21 of its start.
                    float maxTryHard = 1;
                    for (int j = 0; j < 5; j++)
                    {
                        Ray rayHitUp = new Ray();
                        rayHitUp.Position = finalPosCollision;
                        rayHitUp.Direction = Vector3.Right;
                        if (Root.Instance.myMap.myMeshData.RayIntersects(ref rayHitUp, false, out sideColl))
                        {
                            maxTryHard *= 0.9f;
                            if (sideColl.Distance < PushAwayDistance)
                            {
                                coll.Distance = coll.Distance * maxTryHard;
                                finalPosCollision = (cameraRay.Position + cameraRay.Direction * (coll.Distance));

                                myCurrentFollowDist = Math.Min(myCurrentFollowDist, coll.Distance);
                            }
                        }
                        else
                        {
                            Ray rayHitDown = new Ray();
                            rayHitDown.Position = finalPosCollision;
                            rayHitDown.Direction = Vector3.Left;
                            if (Root.Instance.myMap.myMeshData.RayIntersects(ref rayHitDown, false, out sideColl))
                            {
                                maxTryHard *= 0.9f;
                                if (sideColl.Distance < PushAwayDistance)
                                {
                                    coll.Distance = coll.Distance * maxTryHard;
                                    finalPosCollision = (cameraRay.Position + cameraRay.Direction * (coll.Distance));

                                    myCurrentFollowDist = Math.Min(myCurrentFollowDist, coll.Distance);
                                }
                            }
                        }
                    }
                }
                else
                {
                    finalPosCollision = new Vector3(followPos.X, rayY, followPos.Z) + new Vector3(0.0f, ObjectHeight, 0.0f) + localFollowAngle * myCurrentFollowDist;
                }
            }
            else
            {
                finalPosCollision = new Vector3(followPos.X, rayY, followPos.Z) + new Vector3(0.0f, ObjectHeight, 0.0f) + localFollowAngle * myCurrentFollowDist;
            }
            // Caps height above ground; e.g. a camera 4.5 above the ground has its distance scaled
            // by 3/4.5 = 2/3.
            if (finalPosCollision.Y - rayY > 3)
            {
                myCurrentFollowDist = myCurrentFollowDist / ((finalPosCollision.Y - rayY) / 3);
                finalPosCollision = new Vector3(followPos.X, rayY, followPos.Z) + new Vector3(0.0f, ObjectHeight, 0.0f) + localFollowAngle * myCurrentFollowDist;
            }

            // Shrinks the distance by 1% until the camera is at least 0.5 above the ground; this
            // ends because at zero distance the height is ObjectHeight, 1.5.
            while (finalPosCollision.Y - rayY < 0.5)
            {
                myCurrentFollowDist = myCurrentFollowDist * 0.99f;
                finalPosCollision = new Vector3(followPos.X, rayY, followPos.Z) + new Vector3(0.0f, ObjectHeight, 0.0f) + localFollowAngle * myCurrentFollowDist;
            }
            
            float followDist;

            followDist = myFollowDist;

            // Eases toward the rest distance by dt/3 per frame, after this frame's camera position
            // was fixed, so shortening takes effect at once and recovery shows up from the next
            // frame.
            myCurrentFollowDist = MathHelper.Lerp(myCurrentFollowDist, followDist, ((float)Math.Abs(aElapsedTime)) / 3.0f);
            // The eased distance drives the effect's focal planes; e.g. 4.5 gives FocalPlane 4.45
            // and NearFocalPlane 1.5.
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["FocalPlane"].SetValue(myCurrentFollowDist - 0.05f);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["NearFocalPlane"].SetValue(myCurrentFollowDist - 3.0f);
            
            Vector3 posDiff = (finalPos) - (finalPosCollision);

            myCameraInstance.SetPosition(finalPosCollision);
            myCameraInstance.LookAt(finalPos);

            // The placed camera differs from the target only by the rotated view direction, so
            // this keeps the same heading but puts yaw into (-2π, 0].
            myRotation = (float)(Math.Atan2(posDiff.X, posDiff.Z) - Math.PI);

            myOldFollowPos = finalPosCollision;
            myOldTargetPos = finalPos;
            myRotationChange = 0.0f;
            return true;
        }

        #endregion
    }
}
