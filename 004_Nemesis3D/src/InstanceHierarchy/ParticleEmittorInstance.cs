namespace Nemesis3D.InstanceHierarchy
{
    using System;
    using Microsoft.Xna.Framework;
    using Nemesis3DCommon;

    /// <summary>
    /// Spawns, ages, moves and retires the particles of one emittor, and keeps them in a ParticleCloud for the renderer.
    /// </summary>
    public class ParticleEmittorInstance : IDisposable
    {
        #region Data Members

        private static Random ourRandom = new Random();

        public ParticleEmittorData myEmittorData;
        public ParticleCloud myParticleCloud;
        public BoundingSphere myBoundingSphere;

        private bool myIsStaticFlag;
        private float myTime;
        private float mySpawnCounter;
        private Vector3 myRotation;
        private Vector3 myLastPosition;

        #endregion

        #region Constructors

        /// <param name="aIsStaticFlag">A static emittor is part of the scene: it repeats its emission time forever and never dies.</param>
        public ParticleEmittorInstance(ParticleEmittorData aEmittorData, Matrix aOrientation, float aFarPlane, Vector2 aHalfPixel, bool aIsStaticFlag)
        {
            myEmittorData = aEmittorData;
            myParticleCloud = new ParticleCloud(aEmittorData, aFarPlane, aHalfPixel);
            myIsStaticFlag = aIsStaticFlag;
            myTime = 0;
            mySpawnCounter = 0;
            myRotation = Vector3.Zero;
            myLastPosition = aOrientation.Translation;
            UpdateBoundingSphere(ref aOrientation);
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            myParticleCloud.Clear();
        }

        /// <summary>
        /// Advances the emittor and its particles.
        /// </summary>
        /// <returns>False once the emittor has stopped emitting and its last particle has died.</returns>
        public bool Update(float aElapsedTime, Matrix aOrientation)
        {
            ParticleData particleData = myEmittorData.myParticleData;

            // Walks backwards so that RemoveParticle(i) can only disturb slots that were already
            // visited this frame.
            for (int i = myParticleCloud.myNrOfParticles - 1; i >= 0; --i)
            {
                ParticleCloud.Particle particle = myParticleCloud.myParticles[i];
                particle.myAge += aElapsedTime;
                if (particle.myAge >= particle.myLifeTime)
                {
                    myParticleCloud.RemoveParticle(i);
                    continue;
                }

                // Speed scales from 1 at birth to EndVelocity at death. With EndVelocity 0.5, a
                // particle halfway through its life moves at 0.75 of its spawn velocity.
                float speed = MathHelper.Lerp(1.0f, particleData.EndVelocity, particle.myAge / particle.myLifeTime);
                // Gravity is multiplied by age, so its pull grows the longer a particle lives. At
                // age 2 it adds 2 × Gravity per second.
                particle.myPosition += (particle.myVelocity * speed + particleData.Gravity * particle.myAge) * aElapsedTime;
                particle.myRotation += particle.myRotationSpeed * aElapsedTime;
                // The changes above were made to a local copy, and this write-back is what stores
                // them when Particle is a value type.
                myParticleCloud.myParticles[i] = particle;
            }

            // Particles live in world space, or in the emittor's space when they follow it.
            Matrix spawnTransform = Matrix.CreateFromYawPitchRoll(myRotation.Y, myRotation.X, myRotation.Z);
            Vector3 inheritedVelocity = Vector3.Zero;
            if (myEmittorData.myIsObjectSpaceFlag)
            {
                myParticleCloud.myToWorld = aOrientation;
            }
            else
            {
                myParticleCloud.myToWorld = Matrix.Identity;
                // In world space the emittor's pose is baked into each particle at spawn, so
                // particles already alive stay put when the emittor moves.
                spawnTransform *= aOrientation;
                // Zero elapsed time would divide by zero, so inherited velocity then stays zero.
                if (aElapsedTime > 0)
                {
                    // Moving 2 units in 0.5 s at a transfer rate of 0.5 adds 2 units per second to
                    // each new particle.
                    inheritedVelocity = (aOrientation.Translation - myLastPosition) / aElapsedTime * myEmittorData.myVelocityTransferRate;
                }
            }
            // Must stay after the velocity above, which needs last frame's position.
            myLastPosition = aOrientation.Translation;
            myRotation += myEmittorData.myRotationSpeed * aElapsedTime;

            myTime += aElapsedTime;
            float endTime = myEmittorData.myEmittorStartTime + myEmittorData.myEmittorLifeTime;
            if (myIsStaticFlag && myEmittorData.myEmittorLifeTime > 0)
            {
                // Wraps time back into the emission window, and the lifetime check above keeps
                // this from looping forever. With start 1 and lifetime 4, a time of 6.5 becomes
                // 2.5.
                while (myTime >= endTime)
                {
                    myTime -= myEmittorData.myEmittorLifeTime;
                }
            }
            // A lifetime of zero or less emits forever once the start time is reached.
            bool isEmittingFlag = myTime >= myEmittorData.myEmittorStartTime && (myEmittorData.myEmittorLifeTime <= 0 || myTime < endTime);

            if (isEmittingFlag)
            {
                // Fractions carry over between frames. At 30 per second and 0.016 s the counter
                // gains 0.48, so a particle appears every second or third frame. A long frame
                // spawns several at once, all with this frame's transform.
                mySpawnCounter += aElapsedTime * myEmittorData.myEmissionsPerSecond;
                while (mySpawnCounter >= 1.0f)
                {
                    Spawn(ref spawnTransform, ref inheritedVelocity);
                    mySpawnCounter -= 1.0f;
                }
            }

            UpdateBoundingSphere(ref aOrientation);

            if (myIsStaticFlag || myEmittorData.myEmittorLifeTime <= 0)
            {
                return true;
            }
            // Reports finished only once the emission window has passed and every particle has
            // died.
            return myTime < endTime || myParticleCloud.myNrOfParticles > 0;
        }

        #endregion

        #region Private Methods

        private static float RandomFloat()
        {
            return (float)ourRandom.NextDouble();
        }

        private static Vector3 RandomBetween(Vector3 aMin, Vector3 aMax)
        {
            return new Vector3(
                MathHelper.Lerp(aMin.X, aMax.X, RandomFloat()),
                MathHelper.Lerp(aMin.Y, aMax.Y, RandomFloat()),
                MathHelper.Lerp(aMin.Z, aMax.Z, RandomFloat()));
        }

        private void Spawn(ref Matrix aSpawnTransform, ref Vector3 aInheritedVelocity)
        {
            ParticleData particleData = myEmittorData.myParticleData;
            ParticleCloud.Particle particle = new ParticleCloud.Particle();

            particle.myPosition = Vector3.Transform(RandomBetween(myEmittorData.mySpawnMinCorner, myEmittorData.mySpawnMaxCorner), aSpawnTransform);
            particle.myVelocity = Vector3.TransformNormal(RandomBetween(myEmittorData.myMinVelocity, myEmittorData.myMaxVelocity), aSpawnTransform) + aInheritedVelocity;
            particle.myAge = 0;
            // Like LifeSpan's bounds in ParticleEmittorData, the variation only shortens a particle's life.
            particle.myLifeTime = particleData.LifeSpan / (1.0f + RandomFloat() * particleData.LifeSpanVariation);
            particle.myStartSize = MathHelper.Lerp(particleData.MinStartSize, particleData.MaxStartSize, RandomFloat());
            particle.myEndSize = MathHelper.Lerp(particleData.MinEndSize, particleData.MaxEndSize, RandomFloat());
            particle.myRotation = 0;
            particle.myRotationSpeed = MathHelper.Lerp(particleData.MinRotation, particleData.MaxRotation, RandomFloat());
            particle.myTint = Color.Lerp(particleData.MinColor, particleData.MaxColor, RandomFloat());

            myParticleCloud.AddParticle(particle);
        }

        /// <summary>
        /// Encloses the live particles; without any, the space the emittor's data says its particles can reach.
        /// </summary>
        private void UpdateBoundingSphere(ref Matrix aOrientation)
        {
            if (myParticleCloud.myNrOfParticles == 0)
            {
                BoundingSphere reach = myEmittorData.GetBoundingSphere();
                // Only the center is transformed, and the radius ignores any scale in the
                // orientation.
                myBoundingSphere = new BoundingSphere(Vector3.Transform(reach.Center, aOrientation), reach.Radius);
                return;
            }

            // Seeded with extremes so the first particle sets both, which only works because the
            // cloud is non-empty here.
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            float maxSize = 0;
            for (int i = 0; i < myParticleCloud.myNrOfParticles; i++)
            {
                Vector3 position = Vector3.Transform(myParticleCloud.myParticles[i].myPosition, myParticleCloud.myToWorld);
                min = Vector3.Min(min, position);
                max = Vector3.Max(max, position);
                maxSize = Math.Max(maxSize, Math.Max(myParticleCloud.myParticles[i].myStartSize, myParticleCloud.myParticles[i].myEndSize));
            }

            Vector3 center = (min + max) * 0.5f;
            // The radius is half the box diagonal plus half the largest particle size. A box from
            // (0,0,0) to (2,2,2) with size 1 gives √3 + 0.5 ≈ 2.23.
            myBoundingSphere = new BoundingSphere(center, Vector3.Distance(center, max) + maxSize * 0.5f);
        }

        #endregion
    }
}
