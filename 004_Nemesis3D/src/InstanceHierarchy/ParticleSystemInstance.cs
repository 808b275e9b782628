/*
 * Builds one emittor instance per entry of a ParticleSystemData, keeps a bounding sphere around
 * them, and feeds their particle clouds to a RenderTargetCollector. The constructor needs the
 * orientation before any emittor is created. Update advances every emittor with the current
 * orientation and drops those that report false. The render methods cull first against the whole
 * sphere and then per emittor, while SetOrientation moves only the sphere's center and stamps the
 * current frame from Root.Instance.
 */
namespace Nemesis3D.InstanceHierarchy
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Content;
    using Nemesis3DCommon;

    #region Using Directives
    #endregion



    public class ParticleSystemInstance : IDisposable
    {
        #region Data Members

        private List<ParticleEmittorInstance> myEmittors = new List<ParticleEmittorInstance>();
        private Matrix myOrientation;
        private BoundingSphere myBoundingSphere;
        /// <summary>
        /// Frame number read from Root.Instance at the most recent SetOrientation call.
        /// </summary>
        private int myTransformationFrame;
        #endregion

        #region Constructors

        public ParticleSystemInstance(ParticleSystemData someParticleData, float aFarPlane, Vector2 aHalfPixel, Matrix aOrientation, bool aIsStaticFlag)
        {
            // Sets myOrientation first because each emittor below is created, and given its
            // initial zero-time update, with it.
            SetOrientation(ref aOrientation);

            if (someParticleData.myParticleEmittors.Count > 0)
            {
                for (int i = 0; i < someParticleData.myParticleEmittors.Count; ++i)
                {
                    myEmittors.Add(new ParticleEmittorInstance(someParticleData.myParticleEmittors[i].myEmittor, myOrientation, aFarPlane, aHalfPixel, aIsStaticFlag));
                    myEmittors[i].Update(0, myOrientation);
                }

                // Seeds the merge with the first emittor's sphere; with no emittors the sphere
                // keeps the center SetOrientation gave it and a zero radius.
                myBoundingSphere = myEmittors[0].myBoundingSphere;

                for (int i = 1; i < myEmittors.Count; i++)
                {
                    myBoundingSphere = BoundingSphere.CreateMerged(myBoundingSphere, myEmittors[i].myBoundingSphere);
                }
            }
            // Runs again so the merged sphere keeps its merged radius but is centered on the
            // orientation's translation, and the frame stamp is taken after construction.
            SetOrientation(ref aOrientation);
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            for (int i = 0; i < myEmittors.Count; ++i)
            {
                myEmittors[i].Dispose();
            }
        }

        public void SetOrientation(ref Matrix aOrientation)
        {
            myOrientation = aOrientation;
            myBoundingSphere.Center = myOrientation.Translation;
            myTransformationFrame = Root.Instance.myCurrentFrame;
        }

        public bool Update(float aElapsedTime)
        {
            // Walks backwards so RemoveAt(i) doesn't shift the entries still to be visited.
            for (int i = myEmittors.Count - 1; i >= 0; --i)
            {
                if (myEmittors[i].Update(aElapsedTime, myOrientation) == false)
                {
                    myEmittors.RemoveAt(i);
                }
            }

            // False tells the caller that every emittor has finished and been removed.
            if (myEmittors.Count <= 0)
            {
                return false;
            }
            return true;
        }

        public void RenderToProcessTarget(RenderTargetCollector aRenderProcessTarget, Frustum aBoundingVolume)
        {
            if (aBoundingVolume.Intersects(myBoundingSphere))
            {
                // With several emittors each one is tested against its own sphere; a single
                // emittor is added on the outer test alone.
                if (myEmittors.Count > 1)
                {
                    for (int i = 0; i < myEmittors.Count; ++i)
                    {
                        if (aBoundingVolume.Intersects(myEmittors[i].myBoundingSphere))
                        {
                            aRenderProcessTarget.AddParticleCloud(myEmittors[i].myParticleCloud);
                        }
                    }
                }
                else if (myEmittors.Count > 0)
                {
                    aRenderProcessTarget.AddParticleCloud(myEmittors[0].myParticleCloud);
                }
            }
        }

        /// <summary>
        /// Adds every emittor's cloud with no culling at all.
        /// </summary>
        public void AddToProcessTarget(RenderTargetCollector aRenderProcessTarget)
        {
            for (int i = 0; i < myEmittors.Count; ++i)
            {
                aRenderProcessTarget.AddParticleCloud(myEmittors[i].myParticleCloud);
            }
        }

        /// <summary>
        /// Same culling steps as the Frustum overload, tested against a general BoundingVolume
        /// instead.
        /// </summary>
        public void RenderToProcessTarget(RenderTargetCollector aRenderProcessTarget, BoundingVolume aBoundingVolume, Matrix aToWorld)
        {
            if (aBoundingVolume.Intersects(myBoundingSphere))
            {
                if (myEmittors.Count > 1)
                {
                    for (int i = 0; i < myEmittors.Count; ++i)
                    {
                        if (aBoundingVolume.Intersects(myEmittors[i].myBoundingSphere))
                        {
                            aRenderProcessTarget.AddParticleCloud(myEmittors[i].myParticleCloud);
                        }
                    }
                }
                else if (myEmittors.Count > 0)
                {
                    aRenderProcessTarget.AddParticleCloud(myEmittors[0].myParticleCloud);
                }
            }
        }
        #endregion
    }
}
