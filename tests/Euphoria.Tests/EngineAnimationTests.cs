using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Nemesis3D;
using Nemesis3D.InstanceHierarchy;
using Nemesis3DCommon;
using Xunit;

namespace Euphoria.Tests
{
    /// <summary>
    /// Each test builds its own animations and emittors, so no state is shared between tests.
    /// </summary>
    public class EngineAnimationTests
    {
        private static TimeSpan Ms(int aMilliseconds)
        {
            return new TimeSpan(0, 0, 0, 0, aMilliseconds);
        }

        /// <summary>
        /// One identity inverse bind pose per bone used (0 and 1), so the expected values are the
        /// keyframe translations themselves.
        /// </summary>
        private static AnimationInstance CreateAnimation(TimeSpan aLength, params SkinnedKeyFrame[] someKeyframes)
        {
            List<Matrix> inverseBindPose = new List<Matrix> { Matrix.Identity, Matrix.Identity };
            return new AnimationInstance("Clip", aLength, new List<SkinnedKeyFrame>(someKeyframes), inverseBindPose, true);
        }

        private static void AssertTranslation(Vector3 aExpected, Matrix aTransform)
        {
            // Blending and composing matrices leave float rounding, so translations are compared
            // within 0.001 rather than exactly.
            Assert.True(Vector3.Distance(aExpected, aTransform.Translation) < 0.001f, "expected " + aExpected + ", got " + aTransform.Translation);
        }

        [Fact]
        public void AnimationInstance_HoldsTheLatestKeyframeOfEveryBone_ClampingOrLoopingAtTheEnd()
        {
            // Bone 0 has keys at 0 and 500 ms and bone 1 at 0 and 1000 ms, so the two bones change
            // pose at different times.
            SkinnedKeyFrame[] keyframes =
            {
                new SkinnedKeyFrame(0, Ms(0), Matrix.CreateTranslation(0, 0, 0)),
                new SkinnedKeyFrame(1, Ms(0), Matrix.CreateTranslation(1, 0, 0)),
                new SkinnedKeyFrame(0, Ms(500), Matrix.CreateTranslation(0, 5, 0)),
                new SkinnedKeyFrame(1, Ms(1000), Matrix.CreateTranslation(2, 0, 0)),
            };
            AnimationInstance clamped = CreateAnimation(Ms(1000), keyframes);

            // Before any update, the 0 ms keys already apply.
            AssertTranslation(new Vector3(0, 0, 0), clamped.BoneTransforms[0]);
            AssertTranslation(new Vector3(1, 0, 0), clamped.BoneTransforms[1]);

            // At 600 ms bone 1 still shows its 0 ms key, (1,0,0), not a value between it and its
            // 1000 ms key (2,0,0).
            clamped.Update(Ms(600), 0, false);
            AssertTranslation(new Vector3(0, 5, 0), clamped.BoneTransforms[0]);
            AssertTranslation(new Vector3(1, 0, 0), clamped.BoneTransforms[1]);

            // A total of 1200 ms stops at the 1000 ms length, and a key lying exactly at the end
            // is still reached.
            clamped.Update(Ms(600), 0, false);
            Assert.Equal(Ms(1000), clamped.CurrentPosition);
            AssertTranslation(new Vector3(2, 0, 0), clamped.BoneTransforms[1]);

            AnimationInstance looped = CreateAnimation(Ms(1000), keyframes);
            // When looping, 1200 ms wraps to 200 ms, so bone 0 falls back before its 500 ms key.
            looped.Update(Ms(600), 0, true);
            looped.Update(Ms(600), 0, true);
            Assert.Equal(Ms(200), looped.CurrentPosition);
            AssertTranslation(new Vector3(0, 0, 0), looped.BoneTransforms[0]);
        }

        [Fact]
        public void AnimationBlender_CrossFadesToThePlayedAnimation_ThenPlaysItAlone()
        {
            AnimationInstance idle = CreateAnimation(Ms(1000), new SkinnedKeyFrame(0, Ms(0), Matrix.CreateTranslation(0, 0, 0)));
            AnimationInstance walk = CreateAnimation(Ms(1000), new SkinnedKeyFrame(0, Ms(0), Matrix.CreateRotationY(MathHelper.PiOver2) * Matrix.CreateTranslation(10, 0, 0)));
            AnimationBlender blender = new AnimationBlender(idle);

            // Before Play the blender shows only the animation it was made with.
            blender.Update(Ms(100), true);
            AssertTranslation(Vector3.Zero, blender.BoneTransforms[0]);

            // The cross fade lasts 300 ms: half way, both the translation and the rotation are half blended.
            blender.Play(walk, 1.0f, 0.0f, true);
            blender.Update(Ms(150), true);
            AssertTranslation(new Vector3(5, 0, 0), blender.BoneTransforms[0]);
            // The angle comes from the dot product with the untouched forward vector. An
            // element-wise lerp of the matrices would turn forward into (-0.5,0,-0.5) and give 60
            // degrees, not 45.
            Vector3 forward = Vector3.TransformNormal(Vector3.Forward, blender.BoneTransforms[0]);
            Assert.Equal(MathHelper.PiOver4, (float)Math.Acos(Vector3.Dot(forward, Vector3.Forward)), 3);

            // 150 + 200 = 350 ms is past the 300 ms fade, so only the walk pose remains.
            blender.Update(Ms(200), true);
            AssertTranslation(new Vector3(10, 0, 0), blender.BoneTransforms[0]);
        }

        /// <summary>
        /// Minimum and maximum values are equal and there is no life-span variation, so the count,
        /// age and position of every particle can be predicted exactly.
        /// </summary>
        private static ParticleEmittorData CreateEmittorData(float aEmittorLifeTime)
        {
            ParticleEmittorData data = new ParticleEmittorData();
            data.myEmissionsPerSecond = 8;
            data.myEmittorStartTime = 0;
            data.myEmittorLifeTime = aEmittorLifeTime;
            data.myMinVelocity = new Vector3(0, 2, 0);
            data.myMaxVelocity = new Vector3(0, 2, 0);
            data.myParticleData.LifeSpan = 0.6f;
            data.myParticleData.LifeSpanVariation = 0;
            data.myParticleData.EndVelocity = 1;
            data.myParticleData.MinStartSize = 1;
            data.myParticleData.MaxStartSize = 1;
            data.myParticleData.MinEndSize = 1;
            data.myParticleData.MaxEndSize = 1;
            return data;
        }

        /// <summary>
        /// The bounding sphere is in world space, so each particle is moved by the cloud's
        /// myToWorld before it is tested.
        /// </summary>
        private static void AssertSphereHoldsParticles(ParticleEmittorInstance aEmittor)
        {
            ParticleCloud cloud = aEmittor.myParticleCloud;
            for (int i = 0; i < cloud.myNrOfParticles; i++)
            {
                Vector3 position = Vector3.Transform(cloud.myParticles[i].myPosition, cloud.myToWorld);
                Assert.NotEqual(ContainmentType.Disjoint, aEmittor.myBoundingSphere.Contains(position));
            }
        }

        [Fact]
        public void ParticleEmittor_SpawnsAgesMovesAndRetiresParticles_ThenDies()
        {
            Matrix orientation = Matrix.CreateTranslation(100, 0, 0);
            ParticleEmittorInstance emittor = new ParticleEmittorInstance(CreateEmittorData(1.0f), orientation, 150.0f, Vector2.Zero, false);
            ParticleCloud cloud = emittor.myParticleCloud;
            // At 8 a second, each 0.25 s frame emits 2 particles while the emittor lives. With a
            // 0.6 s life span the count climbs to 6, then falls by 2 a frame once emission stops
            // after 1 s.
            int[] expectedCounts = { 2, 4, 6, 4, 2, 0 };
            // Starting at float.MinValue lets the first comparison pass whatever the height.
            float lastCenterHeight = float.MinValue;

            // 8 particles a second, living 0.6 s, emitted during the first second.
            for (int frame = 0; frame < expectedCounts.Length; frame++)
            {
                bool isAliveFlag = emittor.Update(0.25f, orientation);

                Assert.Equal(expectedCounts[frame], cloud.myNrOfParticles);
                // Update reports the emittor alive on every frame but the last, when both its life
                // time and all of its particles are gone.
                Assert.Equal(frame < expectedCounts.Length - 1, isAliveFlag);
                for (int i = 0; i < cloud.myNrOfParticles; i++)
                {
                    Assert.InRange(cloud.myParticles[i].myAge, 0.0f, 0.6f);
                    Assert.Equal(100.0f, cloud.myParticles[i].myPosition.X, 3);
                    // Particles start at height 0 and keep the constant (0,2,0) velocity, so
                    // height = age * 2.
                    Assert.Equal(cloud.myParticles[i].myAge * 2.0f, cloud.myParticles[i].myPosition.Y, 3);
                }
                AssertSphereHoldsParticles(emittor);
                if (cloud.myNrOfParticles > 0)
                {
                    // All particles only move upwards, so the sphere's centre never drops between
                    // frames.
                    Assert.True(emittor.myBoundingSphere.Center.Y >= lastCenterHeight);
                    lastCenterHeight = emittor.myBoundingSphere.Center.Y;
                }
            }
        }

        [Fact]
        public void ParticleEmittor_StaticOneRepeatsItsEmission_AndObjectSpaceParticlesFollowIt()
        {
            // The last argument, true, makes the emittor repeat its emission. It stays alive
            // through 12 frames (3 s), well past its 1 s life time, and settles at 6 particles.
            ParticleEmittorInstance staticEmittor = new ParticleEmittorInstance(CreateEmittorData(1.0f), Matrix.Identity, 150.0f, Vector2.Zero, true);
            for (int frame = 0; frame < 12; frame++)
            {
                Assert.True(staticEmittor.Update(0.25f, Matrix.Identity));
            }
            Assert.Equal(6, staticEmittor.myParticleCloud.myNrOfParticles);

            ParticleEmittorData data = CreateEmittorData(0.0f);
            data.myIsObjectSpaceFlag = true;
            ParticleEmittorInstance follower = new ParticleEmittorInstance(data, Matrix.Identity, 150.0f, Vector2.Zero, false);
            follower.Update(0.25f, Matrix.Identity);
            Vector3 centerBefore = follower.myBoundingSphere.Center;

            // Zero elapsed time means no particle ages or moves, so only the 50-unit shift of the
            // orientation can move the sphere.
            follower.Update(0.0f, Matrix.CreateTranslation(0, 0, 50));
            Assert.Equal(centerBefore.Z + 50.0f, follower.myBoundingSphere.Center.Z, 3);
            AssertSphereHoldsParticles(follower);
        }
    }
}
