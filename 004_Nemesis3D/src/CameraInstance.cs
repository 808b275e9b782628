/*
 * Keeps a camera's position, forward and up vectors, and derives its view matrix
 * (myInverseOrientationMatrix) and camera-to-world matrix (myOrientationMatrix) from them. Every
 * setter, rotation and movement call changes the vectors or position and then runs UpdateMatrixes,
 * so the matrices always follow the latest state. Update is meant to run once per frame: it stores
 * the previous frame's matrices, recomputes the current ones, and rebuilds both frustums from view
 * times projection. Projection comes from the Camera settings or from a caller-supplied matrix.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class CameraInstance
    {
        //View + transformation
        public Camera myCamera { get; set; }
        public Matrix myProjectionMatrix { get; set; }
        public Matrix myOrientationMatrix { get; private set; }
        public Matrix myInverseOrientationMatrix { get; private set; }
        public Matrix myLastFrameProjectionMatrix { get; private set; }
        public Matrix myLastFrameOrientationMatrix { get; private set; }
        public Matrix myLastFrameInverseOrientationMatrix { get; private set; }
        public Vector3 myPosition { get; private set; }
        public Vector3 myForwardVector { get; private set; }
        public Vector3 myUpVector { get; private set; }
        public Frustum myFrustrum { get; private set; }
        public FixedPointFrustrum myFixedFrustrum { get; private set; }

        private Viewport myViewPort;
        
        public void Update(float aElapsedTime)
        {
            // The previous frame's matrices are copied before recomputing, so callers can still
            // read last frame's values after this call.
            myLastFrameProjectionMatrix = myProjectionMatrix;
            myLastFrameOrientationMatrix = myOrientationMatrix;
            myLastFrameInverseOrientationMatrix = myInverseOrientationMatrix;

            UpdateMatrixes();
            // XNA uses row vectors, so view * projection maps world space to clip space. The
            // fixed-point frustum is then copied from this result, so it must be set second.
            myFrustrum.SetFrustum(myInverseOrientationMatrix * myProjectionMatrix);
            myFixedFrustrum.Set(myFrustrum);
        }

        public void SetFov(float aFov)
        {
            // The angle passed to the projection is aFov divided by the aspect ratio, converted to
            // radians. For example, 90 at an aspect of 1.5 gives a 60 degree vertical field of
            // view.
            myProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(aFov / myCamera.myAspectRatio), myCamera.myAspectRatio, myCamera.myZNear, myCamera.myZFar);
        }

        public CameraInstance(Camera aCamera, Viewport aParentViewPort)
        {
            myCamera = aCamera;
            myOrientationMatrix = Matrix.Identity;
            myInverseOrientationMatrix = Matrix.Identity;
            myFrustrum = new Frustum(Matrix.Identity);
            myFixedFrustrum = new FixedPointFrustrum(myFrustrum);
            myForwardVector = Vector3.Forward;
            myUpVector = Vector3.Up;
            myPosition = Vector3.Zero;
            // myYFov is read in degrees. The frustum on the next line is rebuilt from this
            // projection alone, with no view applied until Update runs.
            myProjectionMatrix = Matrix.CreatePerspectiveFieldOfView((MathHelper.ToRadians(myCamera.myYFov)), myCamera.myAspectRatio, myCamera.myZNear, myCamera.myZFar);
            myFrustrum = new Frustum(myProjectionMatrix);
            myViewPort = aParentViewPort;
            UpdateMatrixes();
        }

        public CameraInstance(Camera aCamera, Viewport aParentViewPort, Matrix aProjection)
        {
            myCamera = aCamera;
            myOrientationMatrix = Matrix.Identity;
            myInverseOrientationMatrix = Matrix.Identity;
            myProjectionMatrix = aProjection;
            myFrustrum = new Frustum(myProjectionMatrix);
            myFixedFrustrum = new FixedPointFrustrum(myFrustrum);
            myForwardVector = Vector3.Forward;
            myUpVector = Vector3.Up;
            myPosition = Vector3.Zero;
            myViewPort = aParentViewPort;
            UpdateMatrixes();
        }

        public void SetTransformation(Matrix aOrientation)
        {
            SetOrientation(aOrientation);
            // The matrix's translation row becomes the camera position. SetOrientation reads only
            // its rotation part.
            SetPosition(aOrientation.Translation);
            UpdateMatrixes();
        }

        public void SetPosition(Vector3 aPosition)
        {
            myPosition = aPosition;
            UpdateMatrixes();
        }

        public void SetOrientation(Matrix aOrientation)
        {
            // Forward and up are rebuilt from the default axes on every call, so aOrientation is
            // an absolute orientation, not an added one. TransformNormal ignores translation.
            myForwardVector = Vector3.Forward;
            myUpVector = Vector3.Up;
            myUpVector = Vector3.TransformNormal(myUpVector, aOrientation);
            myForwardVector = Vector3.TransformNormal(myForwardVector, aOrientation);
            Vector3 temp = new Vector3(myUpVector.X, myUpVector.Y, myUpVector.Z);
            temp.Normalize();
            myForwardVector.Normalize();
            UpdateMatrixes();
        }

        public void PerformRotation(Matrix aOrientation)
        {
            // The translation row is cleared so only rotation is combined. Position stays in
            // myPosition.
            Matrix temp = new Matrix();
            temp = myOrientationMatrix;
            temp.M41 = 0;
            temp.M42 = 0;
            temp.M43 = 0;
            temp.M44 = 1;
            // With row vectors, aOrientation * current applies aOrientation first, so the rotation
            // happens about the camera's own axes.
            temp = aOrientation * temp;
            SetOrientation(temp);
        }

            public void PerformWorldRotation(Matrix aOrientation)
        {
            Matrix temp = new Matrix();
            temp = myOrientationMatrix;
            temp.M41 = 0;
            temp.M42 = 0;
            temp.M43 = 0;
            temp.M44 = 1;

            // Multiplying by aOrientation last rotates about the world axes instead of the
            // camera's local axes.
            temp = temp * aOrientation;
            SetOrientation(temp);
        }

        public void PerformTransformation(Matrix aOrientation)
        {
            Matrix temp = new Matrix();

            temp = myOrientationMatrix;
            // Translation is not cleared here. Because SetOrientation uses TransformNormal, any
            // translation in aOrientation does not move the camera.
            temp = aOrientation * temp;

            SetOrientation(temp);
        }

        public void LookAt(Vector3 aLookAtPosition)
        {
            myUpVector = Vector3.Up;
            // CreateLookAt cannot build a basis when up is parallel to the view direction. For
            // example, a camera at (0,5,0) looking at the origin gives exactly Vector3.Up here, so
            // up is swapped to Forward. Only exact equality is caught.
            if (Vector3.Normalize(myPosition - aLookAtPosition) == myUpVector)
            {
                myUpVector = Vector3.Forward;
            }
            if (Vector3.Normalize(aLookAtPosition - myPosition) == myUpVector)
            {
                myUpVector = Vector3.Forward;
            }

            // CreateLookAt gives a view matrix. Inverting it gives the camera's world orientation,
            // from which SetOrientation recovers forward and up.
            Matrix cameraOrientation = Matrix.Invert(Matrix.CreateLookAt(myPosition, aLookAtPosition, myUpVector));
            SetOrientation(cameraOrientation);
        }

        public void LookAt(Vector3 aLookAtPosition, Vector3 aLookFromPosition)
        {
            myUpVector = Vector3.Up;
            // Position is set before the up-vector checks, because both checks and CreateLookAt
            // measure from the new position.
            myPosition = aLookFromPosition;

            if (Vector3.Normalize(myPosition - aLookAtPosition) == myUpVector)
            {
                myUpVector = Vector3.Forward;
            }
            if (Vector3.Normalize(aLookAtPosition - myPosition) == myUpVector)
            {
                myUpVector = Vector3.Forward;
            }

            Matrix cameraOrientation = Matrix.Invert(Matrix.CreateLookAt(myPosition, aLookAtPosition, myUpVector));
            SetOrientation(cameraOrientation);
        }

        public void Forward(float aDistance)
        {
            Vector3 temp = new Vector3();
            temp = myPosition;
            temp += (myForwardVector * aDistance);
            myPosition = temp;
            UpdateMatrixes();
        }

        public void Backward(float aDistance)
        {
            Vector3 temp = new Vector3();
            temp = myPosition;
            temp -= (myForwardVector * aDistance);
            myPosition = temp;
            UpdateMatrixes();
        }

        public void Left(float aDistance)
        {
            // With the defaults, Cross((0,0,-1), (0,1,0)) = (1,0,0), the camera's right side. So
            // Left subtracts this vector and Right adds it.
            Vector3 leftVector = Vector3.Cross(myForwardVector, myUpVector);
            Vector3 temp = new Vector3();
            temp = myPosition;
            temp -= (leftVector * aDistance);
            myPosition = temp;
            UpdateMatrixes();
        }

        public void Right(float aDistance)
        {
            Vector3 leftVector = Vector3.Cross(myForwardVector, myUpVector);
            Vector3 temp = new Vector3();
            temp = myPosition;
            temp += (leftVector * aDistance);
            myPosition = temp;
            UpdateMatrixes();
        }

        public void Up(float aDistance)
        {
            Vector3 temp = new Vector3();
            temp = myPosition;
            // This moves along the camera's up vector, not world Y, so a tilted camera moves at an
            // angle.
            temp += (myUpVector * aDistance);
            myPosition = temp;
            UpdateMatrixes();
        }

        public void Down(float aDistance)
        {
            Vector3 temp = new Vector3();
            temp = myPosition;
            temp -= (myUpVector * aDistance);
            myPosition = temp;
            UpdateMatrixes();
        }

        private void UpdateMatrixes()
        {
            // The target is any point along forward, and only the direction matters. The 10 just
            // keeps the target distinct from the position. The result is the view matrix, and its
            // inverse is the camera-to-world matrix.
            myInverseOrientationMatrix = Matrix.CreateLookAt(myPosition, (myPosition + (myForwardVector * 10)), myUpVector);
            myOrientationMatrix = Matrix.Invert(myInverseOrientationMatrix);
        }
    }
}
