namespace EuphoriaGame.TimedEffects
{
    /// <summary>
    /// Takes float time, unlike TimedGameEffect, which takes an int.
    /// </summary>
    public interface TimedEffect
    {
        /**
         * Return true if the effect should be continuing. 
         * False if its done.
         */
        bool Update(float aElapsedTime);

        bool IsParalell();
        bool ShouldClear();
        void Clear();
    }
}
