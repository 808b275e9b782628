/*
 * Pairs an AnimationCurve with a shader variable name. The parameterless constructor leaves both
 * null, and the other constructor sets both from its arguments.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Common.Animation
{
    public class AnimatedShaderVariableData
    {
        public string myVariableName;
        public AnimationCurve myAnimation;


        public AnimatedShaderVariableData()
        {
        }

        public AnimatedShaderVariableData(AnimationCurve aAnimation, string aVariableName)
        {
            myAnimation = aAnimation;
            myVariableName = aVariableName;
        }
    }
}
