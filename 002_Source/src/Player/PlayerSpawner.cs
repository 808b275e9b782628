/*
 * Lists spawn outcomes: success, no time points, or maximum reached.
 */
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Player
{
    public enum SpawnResposnes { SUCCESS, NO_TIMEPOINTS, MAX_REACHED }
}
