/*
 * Traces a bouncing laser beam through the map and turns the traced path into lights, billboards,
 * a hit particle, hit audio and burn decals. Each Update call clears and rebuilds the segment list
 * by raycasting from the owner's position, and it reflects off surfaces flagged as reflective.
 * OutputForRender, both Intersects overloads and the decal logic read that list or the final hit
 * orientation, so they show the state left by the most recent Update. Decals live in a fixed ring
 * of scene instances. Forward time adds them as the hit point moves, and negative elapsed time
 * removes them newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EuphoriaGame.Effects;
using Microsoft.Xna.Framework;
using Nemesis3D;
using Nemesis3D.InstanceHierarchy;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;
using Common;
using EuphoriaGame.Audio;

namespace EuphoriaGame.Effects
{
    /// <summary>
    /// One straight leg of the beam. myEndPosition is fixed at construction as origin plus
    /// direction times length: origin (0,0,0), direction (1,0,0) and length 7 give (7,0,0).
    /// Changing a field afterwards does not update it.
    /// </summary>
    struct LaserSegment
    {
        public Vector3 myOrigin;
        public Vector3 myDirection;
        public Vector3 myEndPosition;
        public float myLength;

        public LaserSegment(Vector3 aOrigin, Vector3 aDirection, float aLength)
        {
            myOrigin = aOrigin;
            myDirection = aDirection;
            myLength = aLength;
            myEndPosition = aOrigin + aDirection * aLength;
        }
    }

    public class Laser
    {
        Vector3 myOrigin;
        /// <summary>
        /// Offset from the emitter. Update rotates it by the combined orientation before adding it
        /// to the beam start.
        /// </summary>
        Vector3 myOffset;
        Vector3 myDirection;

        Matrix myOrientation;


        float myMaxLength;


        /// <summary>
        /// Rebuilt from scratch on every Update. It runs from the emitter outward, with one entry
        /// per bounce.
        /// </summary>
        List<LaserSegment> mySegments = new List<LaserSegment>();


        Light myLaserLight = new Light();
        Light myMainLaserLight = new Light();
        /// <summary>
        /// Pool of 50 light instances that OutputForRender reuses every frame. They all share the
        /// two Light objects above, which are reconfigured before each use.
        /// </summary>
        List<LightInstance> myLights = new List<LightInstance>();

        Texture2D myMiddleImage;
        Texture2D myBackgroundImage;
        Texture2D myBackgroundImageOverlay;
        Texture2D myMiddleImageOverlay;

        ParticleSystemData myParticleData;
        ParticleSystemInstance myParticle;

        AudioInstance myAudioInstance;
        AudioInstance myHitAudioInstance;

        ModelNode_Wrapper myDecal;

        /// <summary>
        /// World position of the newest decal. Update measures the current hit point against it to
        /// decide when to add or pop decals.
        /// </summary>
        Vector3 myLastDecaledPosition = Vector3.Zero;

        const int maxDecals = 150;

        Instance[] myDecals = new Instance[maxDecals];

        /// <summary>
        /// Index of the newest decal in myDecals. A value of -1 means no decal has been placed yet,
        /// so the first AddDecal lands in slot 0.
        /// </summary>
        int myCurrentDecalCounter = -1;

        InstanceNode myInstanceNode;

        public GameObject myGameObject;

        public Laser(GameObject aGameObject, Vector3 aOrigin, Vector3 aDirection, Vector3 aOffset, float aMaxLength, Matrix aOrientation, InstanceNode aInstanceNode)
        {
            myGameObject = aGameObject;
            myOrigin = aOrigin;
            myDirection = aDirection;
            myMaxLength = aMaxLength;
            myMiddleImage = Root.Instance.myContentManager.Load<Texture2D>(@"Gfx\Effects\Laser\LaserMiddle");
            myMiddleImageOverlay = Root.Instance.myContentManager.Load<Texture2D>(@"Gfx\Effects\Laser\LaserMiddleOverlay");
            myBackgroundImage = Root.Instance.myContentManager.Load<Texture2D>(@"Gfx\Effects\Laser\LaserBackground");
            myBackgroundImageOverlay = Root.Instance.myContentManager.Load<Texture2D>(@"Gfx\Effects\Laser\LaserBackgroundoverLay");
            myParticleData = Root.Instance.myContentManager.Load<ParticleSystemData>(@"Gfx\ParticleEffects\LaserHit");

            myDecal = ModelFactory.LoadModel(@"Levels\Extra\Decal\burn\BoxDecal");

            Common.Root.Instance.AddTexture(myMiddleImage);
            Common.Root.Instance.AddTexture(myMiddleImageOverlay);
            Common.Root.Instance.AddTexture(myBackgroundImage);
            Common.Root.Instance.AddTexture(myBackgroundImageOverlay);
            
            for (int i = 0; i < maxDecals; i++)
            {
                myDecals[i] = null;
            }

            for (int i = 0; i < 50; i++)
            {
                myLights.Add(new LightInstance(myLaserLight, Matrix.Identity));
            }

            myOrientation = aOrientation;
            myOffset = aOffset;
            myInstanceNode = aInstanceNode;


            // Both sounds start at the initial orientation's position. Update later moves only the
            // hit sound, to the beam end.
            myAudioInstance = Root.Instance.myAudioManager.PlaySound3D("LaserSound", myOrientation.Translation);

            if (myHitAudioInstance == null)
            {
                myHitAudioInstance = Root.Instance.myAudioManager.PlaySound3D("LaserSound", myOrientation.Translation);
            }
        }

        /// <summary>
        /// Tests each segment in order and stops at the first one whose ray meets the box closer
        /// than that segment's length, so an earlier leg does not hit a box beyond its bounce
        /// point. The repulsion vector is the unit vector from the nearest point on that segment's
        /// line to the box centre. The projection scalar, |pos-origin| times dot(dir,
        /// unit(pos-origin)), equals dot(dir, pos-origin).
        /// </summary>
        public bool Intersects(BoundingBox aBox, out Vector3 aRepulsionVector)
        {
            for (int i = 0; i < mySegments.Count; i++)
            {
                // The ray distance is measured in multiples of the segment direction, the same
                // units used to build myEndPosition. Comparing it with myLength therefore keeps
                // the test inside the segment.
                float? f = aBox.Intersects(new Ray(mySegments[i].myOrigin, mySegments[i].myDirection));

                if (f != null && f < mySegments[i].myLength)
                {
                    Vector3 pos = (aBox.Min + aBox.Max) / 2;
                    aRepulsionVector = Vector3.Normalize(pos - (mySegments[i].myOrigin + mySegments[i].myDirection * ((pos - mySegments[i].myOrigin).Length() * Vector3.Dot(mySegments[i].myDirection, Vector3.Normalize(pos - mySegments[i].myOrigin)))));
                    return true;
                }
            }

            aRepulsionVector = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Uses the same per-segment test as the box overload, without the repulsion output.
        /// </summary>
        public bool Intersects(BoundingSphere aSphere)
        {
            for (int i = 0; i < mySegments.Count; i++)
            {
                float? f = aSphere.Intersects(new Ray(mySegments[i].myOrigin, mySegments[i].myDirection));

                if (f != null && f < mySegments[i].myLength)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Places a decal in the next ring slot, wrapping from 149 back to 0. An empty slot gets a
        /// new scene instance. An occupied slot, which holds the oldest decal once 150 exist, is
        /// moved to the new orientation instead of allocating another.
        /// </summary>
        public void AddDecal(Matrix aOri)
        {
            myCurrentDecalCounter++;

            if (myCurrentDecalCounter >= maxDecals)
            {
                myCurrentDecalCounter = 0;
            }

            if (myDecals[myCurrentDecalCounter] == null)
            {
                Instance instance = new Instance(myDecal.myModelNode, aOri, "Decal", null);
                Core.Instance.myLogicRenderer.myScene.AddInstance(instance, false);

                myDecals[myCurrentDecalCounter] = instance;
            }
            else
            {
                myDecals[myCurrentDecalCounter].myOrientation = aOri;
            }
        }

        /// <summary>
        /// Undoes the newest decal: it removes the instance from the scene, clears the slot and
        /// steps the index back, wrapping from 0 to 149 so that older decals pop in reverse order.
        /// It returns the removed decal's position so Update can measure the next pop from there.
        /// With nothing to pop it returns myLastDecaledPosition, which leaves that position
        /// unchanged.
        /// </summary>
        private Vector3 PopDecal()
        {
            if (myCurrentDecalCounter < 0 || myDecals[myCurrentDecalCounter] == null)
            {
                return myLastDecaledPosition;
            }

            Vector3 toReturn = myDecals[myCurrentDecalCounter].myOrientation.Translation;

            Core.Instance.myLogicRenderer.myScene.RemoveInstance(myDecals[myCurrentDecalCounter]);
            myDecals[myCurrentDecalCounter] = null;

            myCurrentDecalCounter--;

            if (myCurrentDecalCounter < 0)
            {
                myCurrentDecalCounter = maxDecals - 1;
            }

            return toReturn;
        }

        public void OutputForRender()
        {
            // Pulse factor. The value 1 - |sin(frame/2)| lies in [0,1]. Raising it to the eighth
            // power keeps it near 0 except close to sine zero crossings, so t sits near 0.65 most
            // of the time and flashes up to 1.0. For example, |sin| = 0.5 gives 0.5^8 ≈ 0.0039, so
            // t ≈ 0.651.
            float t = 1 - Math.Abs(((float)Math.Sin(Common.Root.Instance.myCurrentFrame / 2.0f)));
            t = 0.65f + t * t * t * t * t * t * t * t * 0.35f;

            int lights = 0;

            for (int i = 0; i < mySegments.Count; i++)
            {
                myLaserLight.myFallOffDistance = 4.5f;
                myLaserLight.myLightType = LightType.POINT_LIGHT;
                myLaserLight.myIntensity = 5 * t;
                myLaserLight.myFallOffType = 1;
                myLaserLight.myLength = myLaserLight.myFallOffDistance;
                myLaserLight.myColor = new Vector4(1, 0.3137255f, 0.078431375f, 1);
                myLaserLight.myScale = 1;
                // Places one light every 5 units along the segment, counting from its origin: a
                // length of 12 gives lights at 0, 5 and 10. Stopping one below the pool size keeps
                // the last slot free, so the end-light index below stays in range.
                for (int j = 0; j < mySegments[i].myLength; j += 5)
                {
                    if (lights < myLights.Count-1)
                    {
                        myLights[lights].UpdateLightInstance(myLaserLight, Matrix.CreateTranslation(mySegments[i].myOrigin + mySegments[i].myDirection * j));
                        Core.Instance.myLogicRenderer.myRenderProcessTarget.AddLight(myLights[lights]);
                        lights++;
                    }
                }

                myMainLaserLight.myLightType = LightType.POINT_LIGHT;
                myMainLaserLight.myColor = new Vector4(1, 0.3137255f, 0.078431375f, 1);
                myMainLaserLight.myScale = 1;
                myMainLaserLight.myIntensity = 4 * t;
                myMainLaserLight.myFallOffDistance = 4.5f;
                myMainLaserLight.myFallOffType = 1;
                myMainLaserLight.myLength = myMainLaserLight.myFallOffDistance;
                
                // The end light takes the current pool slot without advancing the counter. It sits
                // half a unit back from the segment end along myDirection.
                myLights[lights].UpdateLightInstance(myMainLaserLight, Matrix.CreateTranslation(mySegments[i].myEndPosition - myDirection * 0.5f));
      
                Core.Instance.myLogicRenderer.myRenderProcessTarget.AddLight(myLights[lights]);
                // Draws two billboards per segment: a 1.5-wide glow and a 0.07-wide core at twice
                // the brightness. Both are scaled by the pulse factor.
                Core.Instance.myLogicRenderer.AddBillBoardSegment(mySegments[i].myOrigin, mySegments[i].myEndPosition, 1.5f, myBackgroundImage, myBackgroundImageOverlay, Color.White.ToVector4() * t);
                Core.Instance.myLogicRenderer.AddBillBoardSegment(mySegments[i].myOrigin, mySegments[i].myEndPosition, 0.07f, myMiddleImage, myMiddleImageOverlay, Color.White.ToVector4() * 2 * t);
           }
        }
        
        public void Update(float aElapsedTime)
        {
            // Starts each call from an empty path, and everything downstream reads only what this
            // call builds.
            mySegments.Clear();

            myOrientation.Translation = myGameObject.myPosition;
            myOrigin = myOrientation.Translation;

            // The start position is the owner's position, plus the transformation node's
            // translation rotated by myOrientation, plus myOffset rotated by that orientation
            // combined with the node's override. The beam direction uses the same combined
            // rotation.
            Matrix combinedOri = myOrientation * myInstanceNode.myTransformationNodeInstance.myOverRide;
            Vector3 currentPos = myOrigin + Vector3.TransformNormal(myInstanceNode.myTransformationNodeInstance.myTransformationNode.myTransformation.Translation, myOrientation) + Vector3.TransformNormal(myOffset, combinedOri);
            Vector3 currentDir = Vector3.TransformNormal(myDirection, combinedOri);

            Matrix newOrientation = Matrix.Identity;
            // The hit particle is created on the first Update only, because it needs the scene
            // camera's far plane and the post-process half pixel.
            if (myParticle == null)
            { 
                newOrientation = Matrix.Invert(Matrix.CreateLookAt(myOrigin, myOrigin - myDirection, Vector3.Up));
                myParticle = new ParticleSystemInstance(myParticleData, Core.Instance.myLogicRenderer.myScene.GetCameraInstance().myCamera.myZFar, Core.Instance.myRenderer.myPostProcess.myFullScreenHelper.halfPixel, newOrientation, true);
                Core.Instance.myLogicRenderer.myScene.myParticles.Add(myParticle);
            }

            CollisionData cData;


            do
            {
                Ray r = new Ray(currentPos, currentDir);

                // Each leg may be up to myMaxLength long; earlier legs do not reduce that budget.
                bool doesCollide = Root.Instance.myMap.myMeshData.RayIntersectsReal(ref r, myMaxLength, out cData);

                if (doesCollide == false)
                {
                    cData.Distance = myMaxLength;
                }

                mySegments.Add(new LaserSegment(currentPos, currentDir, cData.Distance));

                // A miss, or a hit at exactly the maximum length, ends the path here. The end
                // orientation is computed and the loop exits without moving the particle or
                // checking reflectivity.
                if (cData.Distance == myMaxLength)
                {
                    newOrientation = Matrix.Invert(Matrix.CreateLookAt(mySegments[mySegments.Count - 1].myEndPosition, mySegments[mySegments.Count - 1].myOrigin, Vector3.Up));
                    break;
                }

                // The next ray starts 0.02 back along the incoming direction so it does not
                // immediately hit the surface it just left.
                currentPos = mySegments[mySegments.Count - 1].myEndPosition - Vector3.Normalize(currentDir) * 0.02f;


                // Inverting a look-at from the hit point toward the segment origin gives a world
                // matrix at the hit point whose Forward points back along the incoming beam. The
                // particle is placed with this matrix.
                newOrientation = Matrix.Invert(Matrix.CreateLookAt(mySegments[mySegments.Count - 1].myEndPosition, mySegments[mySegments.Count - 1].myOrigin, Vector3.Up));
                myParticle.SetOrientation(ref newOrientation);
                // Mirrors the direction about the surface normal. The loop repeats only while the
                // latest hit was reflective.
                currentDir = Vector3.Reflect(currentDir, Vector3.Normalize(cData.CollisionNormal));
            } while (cData.ReflectiveCollision == true);

            // Moves the final orientation 0.1 along Forward, back toward the segment origin, so
            // decals and the hit sound sit slightly off the surface.
            newOrientation.Translation += newOrientation.Forward * (0.1f);


            // Negative elapsed time runs backwards: once the end point is more than 0.35 from the
            // newest decal, that decal is popped and the next older one becomes the reference.
            // Forward time does the opposite: a decal is added whenever the end point has moved
            // more than 0.35, so decals are at least that far apart.
            if (aElapsedTime < 0)
            {
                Vector3 dir = myLastDecaledPosition - newOrientation.Translation;

                if (dir.Length() > 0.35f)
                {
                    myLastDecaledPosition = PopDecal();
                }
            }
            else
            {
                Vector3 dir = myLastDecaledPosition - newOrientation.Translation;

                if (dir.Length() > 0.35f)
                {
                    myLastDecaledPosition = newOrientation.Translation;
                    AddDecal(newOrientation);
                }
            }


            if (myHitAudioInstance != null)
            {
                myHitAudioInstance.myEmittor.Position = newOrientation.Translation;
            }
        }
    }
}
