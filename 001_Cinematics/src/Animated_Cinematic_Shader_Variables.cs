using Common.Animation;
using Nemesis3D;

namespace Cinematics
{
    public class AnimatedShaderVariable
    {
        private float myElapsedTime;
        /// <summary>
        /// Holds the parameter's value from before the first playback, so later rewinds can restore
        /// it.
        /// </summary>
        private float myStartValue;
        private string myVariableName;
        private AnimationCurve myAnimation;

        public AnimatedShaderVariable(AnimationCurve aAnimation, string aVariableName)
        {
            myAnimation = aAnimation;
            myElapsedTime = 0.0f;
            myVariableName = aVariableName;
        }

        public void Reset()
        {
            // While the elapsed time is still 0, Reset captures the effect parameter's current
            // value. Once time has advanced, Reset writes the captured value back.
            if (myElapsedTime == 0.0f)
                myStartValue = Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters[myVariableName].GetValueSingle();
            else
                Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters[myVariableName].SetValue(myStartValue);
            myElapsedTime = 0.0f;
        }

        /// <returns>True when cinematic is done</returns>
        public bool Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;
            float value = myAnimation.GetValueForTime(myElapsedTime);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters[myVariableName].SetValue(value);
            if (myElapsedTime >= myAnimation.myDuration)
                return true;

            return false;
        }
    }
}
