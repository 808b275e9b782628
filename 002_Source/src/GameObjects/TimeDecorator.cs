namespace EuphoriaGame.GameObjects
{
    /// <summary>
    /// Uses an integer elapsed count, like MovementDecorators and TimedGameEffect.
    /// </summary>
    public interface TimeDecorator
    {
        /**
         * Increases the Decorators current count. (by adding the time to its counter)
         */
        bool Update(int aElapsedFrame);
    }
}
