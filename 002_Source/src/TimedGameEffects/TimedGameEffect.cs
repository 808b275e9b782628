namespace EuphoriaGame.TimedGameEffects
{
    /// <summary>
    /// Same continue-or-done contract as TimedEffect, but with an integer elapsed count.
    /// </summary>
    public interface TimedGameEffect
    {
        /**
         * Return true if the effect should be continuing. 
         * False if its done.
         */
        bool Update(int aElapsedframe);
    }
}
