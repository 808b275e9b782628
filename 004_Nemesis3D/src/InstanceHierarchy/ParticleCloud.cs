namespace Nemesis3D.InstanceHierarchy
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Nemesis3DCommon;

    /// <summary>
    /// The live particles of one emittor. The emittor simulates them, the renderer draws them as camera facing quads.
    /// </summary>
    public class ParticleCloud
    {
        public struct Particle
        {
            public Vector3 myPosition;
            public Vector3 myVelocity;
            public float myAge;
            public float myLifeTime;
            public float myStartSize;
            public float myEndSize;
            public float myRotation;
            public float myRotationSpeed;
            public Color myTint;
        }

        #region Data Members

        private static Effect ourEffect = null;

        public ParticleEmittorData myEmittorData;
        public Particle[] myParticles;
        public int myNrOfParticles;

        /// <summary>
        /// Transforms the particle positions to world space; the emittor's orientation when it simulates in object space.
        /// </summary>
        public Matrix myToWorld;

        private float myFarPlane;
        private Vector2 myHalfPixel;
        private VertexPositionColorTexture[] myVertices;

        #endregion

        public ParticleCloud(ParticleEmittorData aEmittorData, float aFarPlane, Vector2 aHalfPixel)
        {
            myEmittorData = aEmittorData;
            myFarPlane = aFarPlane;
            myHalfPixel = aHalfPixel;
            // Starts with room for 16 particles and doubles when full: 16, 32, 64.
            myParticles = new Particle[16];
            myNrOfParticles = 0;
            myToWorld = Matrix.Identity;
            myVertices = null;
        }

        public void AddParticle(Particle aParticle)
        {
            if (myNrOfParticles == myParticles.Length)
            {
                Array.Resize(ref myParticles, myParticles.Length * 2);
            }
            myParticles[myNrOfParticles] = aParticle;
            myNrOfParticles++;
        }

        /// <summary>
        /// Moves the last particle into the freed slot, so removal costs the same at any index but
        /// changes the order. A caller looping forward has to look at aIndex again after removing.
        /// aIndex must be below myNrOfParticles.
        /// </summary>
        public void RemoveParticle(int aIndex)
        {
            myNrOfParticles--;
            myParticles[aIndex] = myParticles[myNrOfParticles];
        }

        public void Clear()
        {
            myNrOfParticles = 0;
            // The particle array keeps its capacity. Only the vertex buffer is dropped, and Draw
            // rebuilds it.
            myVertices = null;
        }

        public void Draw(Texture2D aDepthBuffer, Matrix aViewTransform, Matrix aProjectionTransform)
        {
            if (myNrOfParticles == 0)
            {
                return;
            }

            ParticleData particleData = myEmittorData.myParticleData;
            if (particleData.myTexture == null && string.IsNullOrEmpty(particleData.myTextureName) == false)
            {
                // The texture is loaded on first draw and cached on the shared ParticleData, so
                // other clouds using the same data reuse it.
                particleData.myTexture = Core.Instance.myContent.Load<Texture2D>(particleData.myTextureName);
            }
            if (ourEffect == null)
            {
                // The effect is static and shared by every cloud. It is loaded once.
                ourEffect = Core.Instance.myContent.Load<Effect>("Shaders/ParticleShader");
            }

            // Six vertices per particle. The buffer is sized from the array capacity rather than
            // the count, so it only regrows after the particle array has grown.
            if (myVertices == null || myVertices.Length < myNrOfParticles * 6)
            {
                myVertices = new VertexPositionColorTexture[myParticles.Length * 6];
            }

            // The columns of the view rotation are the camera's right and up axes in world space.
            Vector3 cameraRight = new Vector3(aViewTransform.M11, aViewTransform.M21, aViewTransform.M31);
            Vector3 cameraUp = new Vector3(aViewTransform.M12, aViewTransform.M22, aViewTransform.M32);

            for (int i = 0; i < myNrOfParticles; i++)
            {
                // Requires a nonzero myLifeTime. For example, with age 1 and lifetime 4 the
                // fraction is 0.25. Start size 2 and end size 6 then give size 3, so halfSize is
                // 1.5.
                float lifeFraction = myParticles[i].myAge / myParticles[i].myLifeTime;
                float halfSize = MathHelper.Lerp(myParticles[i].myStartSize, myParticles[i].myEndSize, lifeFraction) * 0.5f;
                // cos and sin are pre-scaled by halfSize. This makes right and up the rotated half
                // extents of the quad in the camera plane.
                float cos = (float)Math.Cos(myParticles[i].myRotation) * halfSize;
                float sin = (float)Math.Sin(myParticles[i].myRotation) * halfSize;
                Vector3 right = cameraRight * cos + cameraUp * sin;
                Vector3 up = cameraUp * cos - cameraRight * sin;
                // Positions are stored in emittor space and moved to world space here.
                Vector3 center = Vector3.Transform(myParticles[i].myPosition, myToWorld);
                Color color = new Color(Color.Lerp(particleData.StartColor, particleData.EndColor, lifeFraction).ToVector4() * myParticles[i].myTint.ToVector4());

                int vertex = i * 6;
                myVertices[vertex] = new VertexPositionColorTexture(center - right + up, color, new Vector2(0, 0));
                myVertices[vertex + 1] = new VertexPositionColorTexture(center + right + up, color, new Vector2(1, 0));
                myVertices[vertex + 2] = new VertexPositionColorTexture(center - right - up, color, new Vector2(0, 1));
                // Two triangles per quad. The second one reuses vertices 2 and 1 of the first.
                myVertices[vertex + 3] = myVertices[vertex + 2];
                myVertices[vertex + 4] = myVertices[vertex + 1];
                myVertices[vertex + 5] = new VertexPositionColorTexture(center + right - up, color, new Vector2(1, 1));
            }

            ourEffect.Parameters["ViewTransform"].SetValue(aViewTransform);
            ourEffect.Parameters["ProjectionTransform"].SetValue(aProjectionTransform);
            ourEffect.Parameters["FarPlane"].SetValue(myFarPlane);
            ourEffect.Parameters["halfPixel"].SetValue(myHalfPixel);
            ourEffect.Parameters["depthTextureMap"].SetValue(aDepthBuffer);
            ourEffect.Parameters["ColorMap"].SetValue(particleData.myTexture);
            ourEffect.Parameters["HDRMultiplier"].SetValue(particleData.myHDRMultiplier);
            ourEffect.CurrentTechnique = ourEffect.Techniques["RenderParticle"];

            foreach (EffectPass pass in ourEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // The primitive count is two triangles per live particle. Vertices past that point
                // in the buffer are ignored.
                Core.Instance.myDevice.DrawUserPrimitives(PrimitiveType.TriangleList, myVertices, 0, myNrOfParticles * 2);
            }
        }
    }
}
