/*
 * Holds a player's gamepad index and death flag, and creates the in-game player for a level. Each
 * call builds a new one, and only the most recent is kept.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Common;

namespace EuphoriaGame.Player
{
    public class Player
    {
        public bool myHasDiedFlag;

        public PlayerIndex myPlayerIndex;
        
        InGamePlayer myIngamePlayer;


        public Player(PlayerIndex aPlayerIndex)
        {
            myPlayerIndex = aPlayerIndex;
            myHasDiedFlag = false;
        }

        public InGamePlayer CreateInGamePlayer(LevelWrapper aLevel)
        {
            myIngamePlayer = new InGamePlayer(myPlayerIndex, aLevel);
            return myIngamePlayer;
        }

    }

}
